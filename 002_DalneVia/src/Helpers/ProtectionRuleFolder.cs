/*
 * A value pair of device id and folder name, equal and hashed by both fields so it can key sets
 * and dictionaries; it defaults to -1 and an empty name.
 */
using System.Diagnostics;

namespace DalneVia.Helpers
{
	[DebuggerDisplay("DeviceId={DeviceId}, FolderName={FolderName}")]
	public class ProtectionRuleFolder
	{
		public int DeviceId { get; set; }
		public string FolderName { get; set; }

		public ProtectionRuleFolder()
		{
			DeviceId = -1;
			FolderName = "";
		}

		public override bool Equals(object obj)
		{
			var other = (ProtectionRuleFolder)obj;
			return DeviceId == other.DeviceId && FolderName == other.FolderName;
		}

		public override int GetHashCode()
		{
			return DeviceId.GetHashCode() ^ FolderName.GetHashCode();
		}
	}
}
