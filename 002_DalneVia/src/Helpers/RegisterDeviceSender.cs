using System;
using AFAgentServiceCommon.Classes;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Sends the device's data to the backend when the agent registers.
    /// </summary>
    public class RegisterDeviceSender
    {
        public void SetConfigFile(ConfigFile configFile)
        {
            throw new NotImplementedException("see issue 10");
        }

        public void ExecuteFltmc()
        {
            throw new NotImplementedException("see issue 10");
        }

        public void Send()
        {
            throw new NotImplementedException("see issue 10");
        }
    }
}
