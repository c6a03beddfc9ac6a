/*
 * Reads app settings from two sources: the executable's own config file and a mapped file,
 * MySetting.xml, in the application base directory. A lookup tries the mapped file first and falls
 * back to the exe config when the value there is missing or empty. Problems found while opening
 * either file go into one message, where a later problem overwrites an earlier one. The message is
 * only logged when PrintloadErrorMessage is called.
 */
using System;
using System.Configuration;
using DalneVia.Common;

namespace DalneVia.Helpers
{
	public class AgentConfigurationManager
	{
		Configuration commonSettings;
		Configuration mySettings;
		string loadErrorMessage;

		public AgentConfigurationManager()
		{
			loadErrorMessage = "";
			commonSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			if (commonSettings == null)
			{
				loadErrorMessage = "Open CommonSettings returns null";
			}
			if (!commonSettings.HasFile)
			{
				loadErrorMessage = string.Format("File {0} dosn't exist", commonSettings.FilePath);
			}
			LoadMySettings();
		}

		private void LoadMySettings()
		{
			try
			{
				ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
				configFile.ExeConfigFilename = AppDomain.CurrentDomain.BaseDirectory + "MySetting.xml";
				mySettings = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
				if (mySettings == null)
				{
					loadErrorMessage = "Open MySettings returns null";
				}
				if (!mySettings.HasFile)
				{
					loadErrorMessage = string.Format("File {0} dosn't exist", mySettings.FilePath);
				}
			}
			catch(Exception ex)
			{
				loadErrorMessage = ex.Message;
				// With the field cleared, GetAppSetting skips the mapped file and reads only the
				// exe config.
				mySettings = null;
			}
		}

		string InternalGetAppSetting(Configuration config, string name)
		{
			// The null-conditional gives null for a key absent from appSettings instead of
			// throwing.
			return config.AppSettings.Settings[name]?.Value;
		}

		public string GetAppSetting(string name)
		{
			if (mySettings != null)
			{
				string resultValue = InternalGetAppSetting(mySettings, name);
				// An empty value counts as unset, so "" in MySetting.xml falls through to the exe
				// config.
				if (!string.IsNullOrEmpty(resultValue))
				{
					return resultValue;
				}
			}
			return InternalGetAppSetting(commonSettings, name);
		}

		/// <summary>
		/// The backend's address from the ServerURL setting, "" when it is not set.
		/// </summary>
		public string GetServerURL()
		{
			return GetAppSetting("ServerURL") ?? "";
		}


		public void PrintloadErrorMessage()
		{
			if (!string.IsNullOrEmpty(loadErrorMessage))
			{
				AgentGlobal.Log.PublishErrorMessage(loadErrorMessage, true, "main");
			}
		}

	}
}
