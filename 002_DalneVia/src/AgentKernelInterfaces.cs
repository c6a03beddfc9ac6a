using AFAgentServiceCommon.Exchange;

namespace DalneVia
{
    /// <summary>
    /// The owner of an AgentEngine, told when the server rejects the agent's credentials.
    /// </summary>
    public interface IAgentEngineQwner
    {
        void EngineCredentialsError();
    }

    /// <summary>
    /// The service kernel behind the agent's IPC control API.
    /// </summary>
    public interface IAgentKernelContext
    {
        EngineState OnGetEngineState(string systemUserName);
        void OnSilentStop();
        void OnUrlHistoryUpdate(string browser, uint sessionId, long time, string url);
    }
}
