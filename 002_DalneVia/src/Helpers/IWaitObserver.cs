namespace DalneVia.Helpers
{
    /// <summary>
    /// Waits on behalf of a long operation, so the wait can end early when the agent stops.
    /// </summary>
    public interface IWaitObserver
    {
        void SmartSleep(int interval);
    }
}
