namespace DalneVia.Queues
{
    /// <summary>
    /// Base of the queues; PendingCount caches the pending row count, valid while pendingActual is set.
    /// </summary>
    public abstract class BaseQueue
    {
        protected bool pendingActual;

        public int PendingCount { get; protected set; }

        public virtual void Prepare()
        {
            pendingActual = false;
            PendingCount = 0;
        }
    }
}
