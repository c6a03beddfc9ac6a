/*
 * Token reply holding access tokens, install and uninstall keys, a device-added string, device id,
 * resync key, and backend version and URL.
 */
using System;

namespace Entities
{
    public class AgentTokenResponse
    {
        public AgentTokenResponse() { 
            // access_token, AccessToken and Token are three separate properties; each starts empty
            // and none is copied from another.
            this.access_token = String.Empty;
            this.installKey = String.Empty;
            this.uninstallKey = String.Empty;
            this.deviceAdded = String.Empty;
            // deviceId starts at -1, while every string starts empty.
            this.deviceId = -1;
            this.resyncKey = String.Empty;
            this.backendVersion = String.Empty;
            this.backendV2Url = String.Empty;
            this.Token = String.Empty;
            this.AccessToken = String.Empty;
        }
        public String access_token { get; set; }
        public String installKey { get; set; }
        public String uninstallKey { get; set; }
        public String deviceAdded { get; set; }
        public int deviceId { get; set; }
        public string resyncKey { get; set; }        
        public string backendVersion { get; set; }
        public string backendV2Url { get; set; }
        public String Token { get; set; }
        public String AccessToken { get; set; }
    }
}
