/*
 * Request and response classes for the agent API, built as two inheritance chains. Requests start
 * from SimpleAgentRequest, which holds a Device. CredentialsAgentRequest adds Email and AgentKey,
 * and the log-file and authentication requests build on that. Responses start from
 * SimpleAgentResponse, which holds Success and Error, and three responses extend it with their own
 * results. The classes hold no logic. Each constructor only sets defaults, and every string starts
 * empty rather than null.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    // ==========================================
    // Base Class For API Requests
    // ==========================================
    [DebuggerDisplay("Device={Device}")]
    public class SimpleAgentRequest
    {
        /// <summary>
        /// Device starts as an empty string rather than null. Every string member in these classes
        /// follows this pattern, so a fresh instance has no null strings.
        /// </summary>
        public SimpleAgentRequest() { Device = ""; }

        public string Device { get; set; }
    }

    /// <summary>
    /// Both StoreLogFileAgentRequest and AuthentificateAgentRequest derive from this class, so each
    /// carries Device, Email and AgentKey in addition to its own fields.
    /// </summary>
    [DebuggerDisplay("Device={Device}, Email={Email}, AgentKey={AgentKey}")]
    public class CredentialsAgentRequest : SimpleAgentRequest
    {
        public CredentialsAgentRequest() { Email = ""; AgentKey = ""; }

        public string Email { get; set; }
        public string AgentKey { get; set; }
    }

    [DebuggerDisplay("Device={Device}, Email={Email}, AgentKey={AgentKey}, FileName={FileName}")]
    public class StoreLogFileAgentRequest : CredentialsAgentRequest
    {
        /// <summary>
        /// Content is the one member here left null by default, unlike the strings. A request built
        /// without setting it carries no byte array at all.
        /// </summary>
        public StoreLogFileAgentRequest() { FileName = ""; Content = null; }

        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }

    // ==========================================
    // /AuthentificateAgent
    // ==========================================
    [DebuggerDisplay("Device={Device}, Email={Email}, AgentKey={AgentKey}, AgentKeyLogin={AgentKeyLogin}, Password={Password}")]
    public class AuthentificateAgentRequest : CredentialsAgentRequest
    {
        public AuthentificateAgentRequest() { AgentKeyLogin = false; Password = ""; }

        public bool AgentKeyLogin { get; set; }
        public string Password { get; set; }
    }

    // ==========================================
    // Base Class For API Responses
    // ==========================================
    [DebuggerDisplay("Success={Success}")]
    public class SimpleAgentResponse
    {
        /// <summary>
        /// Success starts false, so a response counts as failed until code sets it to true. Error
        /// starts empty.
        /// </summary>
        public SimpleAgentResponse() { Success = false; Error = ""; }

        public bool Success { get; set; }
        public string Error { get; set; }
    }

    [DebuggerDisplay("Success={Success}, Value={Value}")]
    public class BoolAgentResponse : SimpleAgentResponse
    {
        public BoolAgentResponse() { Value = false; }

        public bool Value { get; set; }
    }

    [DebuggerDisplay("Success={Success}, InvalidCredentials={InvalidCredentials}, UninstallKey={UninstallKey}")]
    public class AuthentificateAgentResponse : SimpleAgentResponse
    {
        public AuthentificateAgentResponse() { InvalidCredentials = false; UninstallKey = ""; }

        public bool InvalidCredentials { get; set; }
        public string UninstallKey { get; set; }
    }

    [DebuggerDisplay("Success={Success}, SubscriptionType={SubscriptionType}, StatisticEnabled={StatisticEnabled}, BackupEnabled={BackupEnabled}, Extensions={Extensions}, DisableStandartBackup={DisableStandartBackup}")]
    public class DeviceSettingsAgentResponse : SimpleAgentResponse
    {
        /// <summary>
        /// Every setting starts at its off or empty value. The subscription is Personal, the key
        /// and token strings are empty, AWSTokenDate is DateTime.MinValue, all flags are false and
        /// PstFilesTime is zero. An unfilled response therefore turns on no feature.
        /// </summary>
        public DeviceSettingsAgentResponse()
        {
            SubscriptionType = ESubscriptionType.Personal;
            AWSAccessKeyId = "";
            AWSSecretAccessKey = "";
            AWSSessionToken = "";
            AWSTokenDate = DateTime.MinValue;
            StatisticEnabled = false;
            BackupEnabled = false;
            Extensions = "";
            DisableStandartBackup = false;
            IconHidden = false;
            EaseLicenseKey = "";
            PstFilesEnabled = false;
            PstFilesTime = TimeSpan.Zero;
        }

        public ESubscriptionType SubscriptionType { get; set; }
        public string AWSAccessKeyId { get; set; }
        public string AWSSecretAccessKey { get; set; }
        public string AWSSessionToken { get; set; }
        public DateTime AWSTokenDate { get; set; }
        public bool StatisticEnabled { get; set; }
        public bool BackupEnabled { get; set; }
        public string Extensions { get; set; }
        public bool DisableStandartBackup { get; set; }
        public bool IconHidden { get; set; }
        public string EaseLicenseKey { get; set; }
        public bool PstFilesEnabled { get; set; }
        public TimeSpan PstFilesTime { get; set; }
    }
}
