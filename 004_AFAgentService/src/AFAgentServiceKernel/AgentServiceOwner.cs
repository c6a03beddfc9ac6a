namespace AFAgentServiceKernel
{
    /// <summary>
    /// The service that hosts the kernel; the kernel asks it to stop.
    /// </summary>
    public interface AgentServiceOwner
    {
        void StopApplication();
    }
}
