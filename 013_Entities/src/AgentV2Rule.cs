/*
 * Defines a rule that ties a classifier, by ClassifierId, to triggers and optional encryption
 * settings. Each trigger names a user action, the actions to take, and optional process and device
 * lists with include selections. Whether a rule encrypts, and how long it waits, follow only from
 * EncryptionSettings being present and from its DelayDays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Entities
{
    [DebuggerDisplay("Trigger={Trigger}, Prevent={Prevent}, UploadFileProcessesSelection={UploadFileProcessesSelection}, Active={Active}")]
    public class AgentV2RuleTrigger
    {
        public AgentV2RuleTrigger()
        {
            Id = -1;
            Trigger = EUserActionType.ChangeExtension;
            UploadFileProcessesSelection = null;
            Actions = new List<ERuleTriggerAction>();
            UploadFileProcesses = new List<string>();
            DevicesSelection = null;
            Devices = new List<int>();
            Active = false;
        }
        public int Id { get; set; }
        public EUserActionType Trigger { get; set; }
        public EIncludeType? UploadFileProcessesSelection { get; set; }
        public List<ERuleTriggerAction> Actions { get; set; }
        public List<string> UploadFileProcesses { get; set; }
        public EIncludeType? DevicesSelection { get; set; }
        public List<int> Devices { get; set; }
        public bool Active { get; set; }

        /// <summary>
        /// True when Actions holds Prevent; a null Actions list throws.
        /// </summary>
        public bool Prevent
        {
            get { return Actions.Contains(ERuleTriggerAction.Prevent); }
        }
    }


    [DebuggerDisplay("DelayDays={DelayDays}")]
    public class AgentV2RuleEncryptionSettings
    {
        public AgentV2RuleEncryptionSettings ()
        {
            DelayDays = 0;
            DecryptProcesses = new List<string>();

            decryptProcessSet = null;
        }

        public int DelayDays { get; set; }
        public List<string> DecryptProcesses { get; set; }

        /// <summary>
        /// Lazy lowercased copy of DecryptProcesses. It is built on the first
        /// ContainsDecryptProcess call and never rebuilt afterwards.
        /// </summary>
        private HashSet<string> decryptProcessSet;
        /// <summary>
        /// Matches case-insensitively: with DecryptProcesses ["App.EXE"], both "app.exe" and
        /// "APP.EXE" return true. A null entry or a null value throws.
        /// </summary>
        public bool ContainsDecryptProcess(string value)
        {
            if (decryptProcessSet == null)
            {
                decryptProcessSet = new HashSet<string>();
                foreach (string s in DecryptProcesses)
                {
                    decryptProcessSet.Add(s.ToLower());
                }
            }
            return decryptProcessSet.Contains(value.ToLower());
        }
    }

    [DebuggerDisplay("Name={Name}, ClassifierId={ClassifierId}, IsEncrypted={IsEncrypted}")]
    public class AgentV2Rule
    {
        public AgentV2Rule()
        {
            Name = "";
            ClassifierId = -1;
            OverrideOtherEncryptionRules = false;
            Triggers = new List<AgentV2RuleTrigger>();
            EncryptionSettings = null;
        }

        public string Name { get; set; }
        public int ClassifierId { get; set; }

        public bool OverrideOtherEncryptionRules { get; set; }
        public List<AgentV2RuleTrigger> Triggers { get; set; }

        public AgentV2RuleEncryptionSettings EncryptionSettings { get; set; }

        /// <summary>
        /// The presence of EncryptionSettings alone makes the rule encrypting; its field values are
        /// not checked.
        /// </summary>
        public bool IsEncrypted
        {
            get { return EncryptionSettings != null; }
        }

        /// <summary>
        /// Zero when there are no encryption settings, otherwise whole days: DelayDays 3 gives
        /// three days, and a negative DelayDays gives a negative span.
        /// </summary>
        public TimeSpan EncryptDelay
        {
            get
            {
                if (EncryptionSettings == null) return new TimeSpan();
                return new TimeSpan(EncryptionSettings.DelayDays, 0, 0, 0);
            }
        }
    }
}
