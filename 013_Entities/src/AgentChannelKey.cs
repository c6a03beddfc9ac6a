/*
 * A key made of a name and a sub-service flag, with value equality, hashing, ordering and a
 * comma-separated text form. ToString writes "name,1" or "name,0" and FromString reads that form
 * back. Equals and == compare both fields. CompareTo orders by ordinal name, then by flag.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("IsSubService={IsSubService}, Name={Name}")]
    public class AgentChannelKey : IComparable<AgentChannelKey>
    {
        public bool IsSubService { get; set; }
        public string Name { get; set; }

        public override bool Equals(object obj)
        {
            var key = obj as AgentChannelKey;
            return key != null && IsSubService == key.IsSubService && Name == key.Name;
        }

        public override int GetHashCode()
        {
            // Name must be non-null here, since its hash is taken directly.
            return IsSubService.GetHashCode() ^ Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name + "," + (IsSubService ? 1 : 0);
        }

        public static AgentChannelKey FromString(string value)
        {
            if (value == null)
                return null;
            var result = new AgentChannelKey();
            var splitValue = value.Split(',');
            if (splitValue.Length != 0)
            {
                result.Name = splitValue[0];
                // Only an exact "1" after the first comma sets the flag: "ops,1" gives true, while
                // "ops" or "ops,yes" give false.
                result.IsSubService = splitValue.Length > 1 ? splitValue[1] == "1" : false;
            }
            else
            {
                result.Name = value;
            }
            return result;
        }

        public int CompareTo(AgentChannelKey other)
        {
            if (other == null)
            {
                // Any instance sorts after null.
                return 1;
            }
            var result = string.Compare(Name, other.Name, StringComparison.Ordinal);
            if (result == 0)
            {
                // When names tie, false sorts before true.
                result = IsSubService.CompareTo(other.IsSubService);
            }
            return result;
        }

        public static bool operator ==(AgentChannelKey left, AgentChannelKey right)
        {
            if (ReferenceEquals(left, right))
                return true;
            // The casts to object keep this check from re-entering this operator.
            if (((object)left == null) || ((object)right == null))
                return false;
            return left.Equals(right);
        }

        public static bool operator !=(AgentChannelKey left, AgentChannelKey right)
        {
            return !(left == right);
        }
    }
}
