/*
 * Defines two data holders for protection rules: one describes a sensitive-content filter with its
 * extensions and folder, and the other carries a rule id, name and reason. The second one can be
 * written to and read back from a binary stream.
 */
using Entities;
using System.Collections.Generic;
using DalneVia.EaseFilter;

namespace DalneVia.Helpers
{
    using System;
    using System.Diagnostics;

    [DebuggerDisplay("Id={Id}, Name={Name}, FilterType={FilterType}")]
    public class ProtectionRuleSensitiveFilter
    {
        /// <summary>
        /// A new filter starts with Id -1 and with Extensions and Folder set to null, so code that
        /// uses them must check for null first.
        /// </summary>
        public ProtectionRuleSensitiveFilter()
        {
            this.Id = -1;
            this.Name = "";
            this.FilterType = EMonitorFilterType.ByContent;
            this.Extensions = null;
            this.Folder = null;
        }

        public int Id { get; set; }
        public String Name { get; set; }
        public EMonitorFilterType FilterType { get; set; }
        public HashSet<String> Extensions { get; set; }
        public ProtectionRuleFolder Folder { get; set; }
    }

    [Serializable]
    public class ProtectionRuleInformation : IEaseFilterAdditionalInfo
    {
        public ProtectionRuleInformation()
        {
            this.RuleId = -1;
            this.RuleName = "";
            this.Reason = "";
        }

        /// <summary>
        /// Writes an Int32 and then two length-prefixed strings. RuleName and Reason must not be
        /// null, because BinaryWriter.Write(string) throws on null.
        /// </summary>
        public void WriteToStream(System.IO.BinaryWriter writer)
        {
            writer.Write(this.RuleId);
            writer.Write(this.RuleName);
            writer.Write(this.Reason);
        }

        /// <summary>
        /// Reads the fields back in the same order they were written, so any change to one method's
        /// order must be made in the other as well.
        /// </summary>
        public void ReadFromStream(System.IO.BinaryReader reader)
        {
            this.RuleId = reader.ReadInt32();
            this.RuleName = reader.ReadString();
            this.Reason = reader.ReadString();
        }

        public int RuleId { get; set; }
        public String RuleName { get; set; }
        public String Reason { get; set; }
    }
}
