using System;
using AFAgentServiceCommon.Classes;

namespace AFAgentServiceCommon.Exchange
{
    /// <summary>
    /// The agent service's side of ServiceExchange: it answers each request object.
    /// </summary>
    public interface IServiceExchangeHandler
    {
        object ProcessRequest(object request);
    }

    /// <summary>
    /// The sign-in manager's IPC client to the agent service, served beside the agent's IPC API.
    /// </summary>
    public class ServiceExchange
    {
        public const string Url = "ipc://local:9190/ServiceExchange";

        public ServiceExchange()
        {
            new IPCServiceClient();
        }

        public object ClientRequest(object request)
        {
            var handler = (IServiceExchangeHandler)Activator.GetObject(typeof(IServiceExchangeHandler), Url);
            return handler.ProcessRequest(request);
        }
    }

    [Serializable]
    public class ConfigRequest
    {
    }

    [Serializable]
    public class ConfigAnswer
    {
        public ConfigFile ConfigFile { get; set; }
    }

    [Serializable]
    public class LogInRequest
    {
        public ConfigFile ConfigFile { get; set; }
    }
}
