/*
 * Holds the parsed command-line options and decides whether they are enough to run. The
 * constructor sets empty strings and defaults so IsValid can test for missing keys without null
 * checks.
 */
using Entities;

namespace BridaNo
{
    /// <summary>
    /// Unknown is the constructor default and marks that no command word was given.
    /// </summary>
    public enum RestoreType
    {
        Unknown,
        SetLogin,
        RestoreDatabase
    }

    [System.Diagnostics.DebuggerDisplay("RestoreType={RestoreType}, InstallKey={InstallKey}, PartnerKey={PartnerKey}, CustomerName={CustomerName}, SubscriptionType={SubscriptionType}")]
    public class RestoreParams
    {
        public RestoreParams()
        {
            RestoreType = RestoreType.Unknown;
            InstallKey = "";
            PartnerKey = "";
            CustomerName = "";
            SubscriptionType = ESubscriptionType.PreScan;
        }

        public bool IsValid()
        {
            switch (RestoreType)
            {
                case RestoreType.SetLogin:
                    // Either an install key alone suffices, or partner key and customer name
                    // together; subscription type is never required.
                    return !string.IsNullOrEmpty(InstallKey) || (!string.IsNullOrEmpty(PartnerKey) && !string.IsNullOrEmpty(CustomerName));
                case RestoreType.RestoreDatabase:
                    return true;
                default:
                    return false;
            }
        }

        public RestoreType RestoreType { get; set; }
        public string InstallKey { get; set; }
        public string PartnerKey { get; set; }
        public string CustomerName { get; set; }
        public ESubscriptionType SubscriptionType { get; set; }
    }
}
