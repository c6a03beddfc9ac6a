/*
 * Gathers the tenant, device, extension, CPU usage and folder rule settings and answers lookups
 * over them. ParseDeviceSettings turns the device's raw settings string into ParsedSettings, which
 * is null until that call and non-null right after it returns. The two extension checks build
 * lookup sets from Extensions on their first call and then reuse them, so later changes to
 * Extensions are not seen by those checks.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Entities
{
	public class AgentSettings
	{
		public AgentSettings()
		{
		    Tenant = new AgentTenantSettings();
		    Device = new AgentDeviceSettings();
			Extensions = new List<AgentFileExtension>();
		    CPUUsage = new AgentCPUUsage();
			FolderRules = new List<AgentFolderRule>();
            ParsedSettings = null;
            withParseTypeExtensions = null;
            withExtractedTextSizeExtensions = null;
        }

	    public void ParseDeviceSettings()
	    {
	        // A null or empty string skips parsing, and deserializing the JSON literal null also
	        // yields null; the check below gives both cases a default object.
	        if (!string.IsNullOrEmpty(Device.DeviceSettings))
	        {
	            // The JSON may arrive HTML-escaped, so &quot; is turned back into quotes before
	            // parsing; malformed JSON throws here.
	            ParsedSettings = JsonConvert.DeserializeObject<AgentParsedSettings>(Device.DeviceSettings.Replace("&quot;", "\""));
	        }
	        else
	        {
	            ParsedSettings = null;
	        }

	        if (ParsedSettings == null)
	        {
	            ParsedSettings = new AgentParsedSettings();
	        }
	    }

	    public bool IsOneTimeScanLicense()
	    {
	        return Tenant.SubscriptionType == ESubscriptionType.OneTimeScan;
	    }

		public bool IsTextDocument(string extension)
		{
			if (withParseTypeExtensions == null)
			{
				// This set is built once, on first use, and holds the lowercased extensions whose
				// ParseType is non-null.
				withParseTypeExtensions = new HashSet<string>(from e in Extensions where e.ParseType != null select e.Extension.ToLower());
			}

			// Normalizes the input so that " .DOCX " becomes "docx". Only one leading dot is
			// removed, and a null argument throws on Trim.
			extension = extension.Trim().ToLower();
			if ((extension.Length > 0) && (extension[0] == '.'))
			{
				extension = extension.Substring(1);
			}

            // An extension counts as text if it is on the fixed built-in list or has a configured
            // parse type.
            return fileTypes.Contains(extension) || withParseTypeExtensions.Contains(extension);
		}

		public bool IsExtractedTextSizeExtension(string extension)
		{
			if (withExtractedTextSizeExtensions == null)
			{
				// This set is built lazily in the same way, from the extensions flagged with
				// CollectExtractedTextSize.
				withExtractedTextSizeExtensions = new HashSet<string>(from e in Extensions where e.CollectExtractedTextSize select e.Extension.ToLower());
			}

			extension = extension.Trim().ToLower();
			if ((extension.Length > 0) && (extension[0] == '.'))
			{
				extension = extension.Substring(1);
			}

			return withExtractedTextSizeExtensions.Contains(extension);
		}

		public AgentTenantSettings Tenant { get; set; }
		public AgentDeviceSettings Device { get; set; }
		public List<AgentFileExtension> Extensions { get; set; }
		public AgentCPUUsage CPUUsage { get; set; }
		public List<AgentFolderRule> FolderRules { get; set; }
		public AgentParsedSettings ParsedSettings { get; set; }

		/// <summary>
		/// The set is static, so every instance shares this fixed list. Entries are lowercase
		/// without dots to match the normalized input.
		/// </summary>
		private static HashSet<string> fileTypes = new HashSet<string>(new string[] { "doc", "dot", "dotm", "docx", "docm", "dotx", "txt", "xls", "xlt", "xlsx", "xlsm", "xltx", "xltm", "ppt", "pps", 
            "pot", "pptx", "ppsx", "potx", "pptm", "potm", "ppsm", "odt", "fodt", "ods", "fods", "odp", "fodp", "odf", "fodf", "csv", 
            "pdf", "wpd", "wsd", "xy", "zip" });

		private HashSet<string> withParseTypeExtensions;
		private HashSet<string> withExtractedTextSizeExtensions;
	}
}
