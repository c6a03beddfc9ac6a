// Stand-in for the HTTP backend (see Program.cs): the decryptor's request for the key of the tenant
// it signed in for with a temporary key.
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        [Endpoint("api/WelsaTix/getData")]
        private object GetWelsaTixData(JObject body, JObject tenant)
        {
            Signed(tenant);
            return new { TenantId = (int)tenant["Id"], TenantName = (string)tenant["Name"], EncryptionKey = (string)tenant["EncryptionKey"] };
        }
    }
}
