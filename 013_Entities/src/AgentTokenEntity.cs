/*
 * Request body for obtaining an agent token, with lowercase property names: credentials, key-login
 * flags, a temporary decrypt key and device details.
 */
namespace Entities
{
    public class AgentTokenEntity
    {
        public AgentTokenEntity()
        {
            this.username = string.Empty;
            this.password = string.Empty;
            this.isKeyLogin = false;
	        // isKeyLogin and isTempKeyLogin both start false, and tempDecryptKey starts empty.
	        this.isTempKeyLogin = false;
	        this.tempDecryptKey = string.Empty;
            this.deviceName = string.Empty;
            this.deviceIdentifier = string.Empty;
            this.macAddress = string.Empty;
            this.systemUserName = string.Empty;
            // The device type defaults to Desktop; every string field starts empty, not null.
            this.deviceType = EDeviceType.Desktop;
        }

        public string username { get; set; }
        public string password { get; set; }
        public bool isKeyLogin { get; set; }
        public bool isTempKeyLogin { get; set; }
        public string tempDecryptKey { get; set; }
        public string deviceName { get; set; }
        public string deviceIdentifier { get; set; }
        public string macAddress { get; set; }
        public string systemUserName { get; set; }
        public EDeviceType deviceType { get; set; }
    }
}
