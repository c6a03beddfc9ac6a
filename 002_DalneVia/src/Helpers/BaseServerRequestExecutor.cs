using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Executes one backend request on the shared connection and transaction; the text that
    /// InternalExecute returns becomes the request's result (none when it returns null); a failure
    /// is answered as unsuccessful with its message.
    /// </summary>
    public abstract class BaseServerRequestExecutor
    {
        public AgentServerRequest Request { get; set; }

        public SqlCePooledConnection Connection { get; set; }

        public SqlCePooledTransaction Transaction { get; set; }

        public AgentServerRequestResult Result { get; private set; }

        protected abstract string InternalExecute();

        public void Execute()
        {
            string text;
            bool succesful = true;
            try
            {
                text = InternalExecute();
            }
            catch (System.Exception ex)
            {
                text = ex.Message;
                succesful = false;
            }
            Result = (text == null) ? null : new AgentServerRequestResult { RequestId = Request.Id, Succesful = succesful, Text = text };
        }
    }
}
