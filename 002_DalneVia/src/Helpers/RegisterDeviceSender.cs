using AFAgentServiceCommon.Classes;
using DalneVia.Common;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Registers the device with the backend at sign-in and sends its information (system, user,
    /// agent version, filter drivers) when it changed.
    /// </summary>
    public class RegisterDeviceSender
    {
        private ConfigFile configFile;
        private DeviceInfoSender deviceInfoSender = new DeviceInfoSender();

        public void SetConfigFile(ConfigFile configFile)
        {
            this.configFile = configFile;
        }

        public void ExecuteFltmc()
        {
            deviceInfoSender.LoadFltmcData();
        }

        public void Send()
        {
            ServerApi.RegisterDevice(new AgentRegisterDeviceRequest
            {
                Identifier = AgentGlobal.DeviceIdentifier,
                Name = configFile.DeviceName,
                DeviceType = OtherFunc.GetDeviceType(),
                MacAddress = configFile.MacAddress
            });
            deviceInfoSender.CheckAndSend();
        }
    }
}
