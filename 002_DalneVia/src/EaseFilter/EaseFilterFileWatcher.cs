using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// Orders driver messages as they happened: by transaction time, then by message id.
    /// </summary>
    public static class EaseFilterFileWatcher
    {
        public static int CompareMessages(MessageSendData message1, MessageSendData message2)
        {
            int result = message1.TransactionTime.CompareTo(message2.TransactionTime);
            if (result == 0)
            {
                result = message1.MessageId.CompareTo(message2.MessageId);
            }
            return result;
        }
    }
}
