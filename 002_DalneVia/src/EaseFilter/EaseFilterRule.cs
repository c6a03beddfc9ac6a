/*
 * Holds one filter rule's settings. These are file masks to include, exclude or hide; process
 * names, process ids and user names to include or exclude; an access flag and an event type; and
 * an encryption pass phrase kept in converted form. The constructor gives every list an empty
 * instance so callers can add to them without null checks. It sets AccessFlag to
 * EXCLUDE_FILTER_RULE and EventType to 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("Extension={Extension}, IncludeFileFilterMask={IncludeFileFilterMask}, AccessFlag={AccessFlag}, EventType={EventType}")]
    public class EaseFilterRule
    {
        public EaseFilterRule()
        {
            Extension = null;
            encryptionPassPhrase = "";
            IncludeFileFilterMask = "";
            ExcludeFileFilterMasks = new List<string>();
            IncludeProcessNames = new List<string>();
            ExcludeProcessNames = new List<string>();
            IncludeUserNames = new List<string>();
            ExcludeUserNames = new List<string>();
            IncludeProcessIds = new List<UInt32>();
            ExcludeProcessIds = new List<UInt32>();
            HiddenFileFilterMasks = new List<string>();
            AccessFlag = EaseFilterAccessFlag.EXCLUDE_FILTER_RULE;
            EventType = 0;
        }
        /// <summary>
        /// Holds either an empty string or the output of AESEncryptDecryptStr applied by the
        /// setter.
        /// </summary>
        private string encryptionPassPhrase;

        public string Extension { get; set; }

        public string IncludeFileFilterMask { get; set; }
        public List<string> ExcludeFileFilterMasks { get; set; }

        public List<string> IncludeProcessNames { get; set; }
        public List<string> ExcludeProcessNames { get; set; }

        public List<string> IncludeUserNames { get; set; }
        public List<string> ExcludeUserNames { get; set; }

        public List<UInt32> IncludeProcessIds { get; set; }
        public List<UInt32> ExcludeProcessIds { get; set; }

        public List<string> HiddenFileFilterMasks { get; set; }

        public string EncryptionPassPhrase
        {
            get
            {
                // A stored value that looks like base64 is passed through AESEncryptDecryptStr
                // with true; anything else, including an empty string, is returned as stored.
                if (EaseFilterUtils.IsBase64String(encryptionPassPhrase))
                {
                    return EaseFilterUtils.AESEncryptDecryptStr(encryptionPassPhrase, true);
                }
                else
                {
                    return encryptionPassPhrase;
                }
            }
            set
            {
                // Trimmed first, so a whitespace-only value is stored as empty and not converted;
                // a null value throws here.
                string pass = value.Trim();
                if (pass.Length > 0)
                {
                    // Only non-empty values are passed through AESEncryptDecryptStr with false
                    // before being stored.
                    pass = EaseFilterUtils.AESEncryptDecryptStr(pass, false);
                }
                encryptionPassPhrase = pass;
            }
        }

        public EaseFilterAccessFlag AccessFlag { get; set; }
        public EaseFilterEventType EventType { get; set; }
    }
}
