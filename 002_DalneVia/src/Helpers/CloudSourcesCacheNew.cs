using DalneVia.Common;
using Entities;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DalneVia.Helpers
{
	/// <summary>
	/// The registry branch (or file, for Dropbox) a sync engine's folders were read from.
	/// </summary>
	public enum SyncEngineRegistryBranch
	{
		OneDriveEngineProvider,
		OneDriveAccount,
		DropBox
	}

	/// <summary>
	/// A folder a sync engine keeps on this machine; ScopeIdToMountPoint marks a OneDrive library
	/// mounted beside the account's main folder.
	/// </summary>
	[DebuggerDisplay("FolderName={FolderName}, FolderExists={FolderExists}")]
	public class SyncEngineFolder
	{
		public string FolderName { get; set; }
		public bool ScopeIdToMountPoint { get; set; }
		public bool FolderExists { get; set; }
	}

	/// <summary>
	/// A user profile from the registry's ProfileList: the user's SID key name and profile folder.
	/// </summary>
	[DebuggerDisplay("KeyName={KeyName}, ProfilePath={ProfilePath}")]
	public class RegistryUserProfile
	{
		public string KeyName { get; set; }
		public string ProfilePath { get; set; }
	}

	[DebuggerDisplay("RegistryBranch={RegistryBranch}")]
	public class SyncEngineScope
	{
		public SyncEngineScope()
		{
			Folders = new List<SyncEngineFolder>();
			Attributes = new Dictionary<string, string>();
		}

		public SyncEngineRegistryBranch RegistryBranch { get; set; }
		public List<SyncEngineFolder> Folders { get; private set; }
		public Dictionary<string, string> Attributes { get; private set; }
	}

	[DebuggerDisplay("Path={Path}")]
	public class DropboxAccount
	{
		[JsonProperty("path")]
		public string Path { get; set; }
		[JsonProperty("host")]
		public long? Host { get; set; }
	}

	public class CloudSourcesCacheNew
	{
		// HKEY_USERS
		private static readonly UIntPtr HKEY_USERS = (UIntPtr)0x80000003L;
		private static readonly string TempHivePrefix = "welravex_";

		private bool privilegesEnabled = false;

		public CloudSourcesCacheNew()
		{
			Folders = new Dictionary<EFileSourceType, List<FileSourceFolderDeviceInfo>>();
			EnablePrivileges();
		}

		// Loading temp user hives requires the backup and restore privileges - this works for admin or system processes
		private void EnablePrivileges()
		{
			try
			{
				PrivilegeHelper.EnablePrivilege("SeBackupPrivilege");
				PrivilegeHelper.EnablePrivilege("SeRestorePrivilege");
				privilegesEnabled = true;
			}
			catch (Exception ex)
			{
				privilegesEnabled = false;
				AgentGlobal.Log?.PublishErrorMessage(string.Format("EnablePrivilege failed: {0}", ex.Message), true);
			}
		}

		//
		// Registry read
		//
		private RegistryKey OpenRootKey(RegistryHive hKey)
		{
			// On 64-bit Windows the 64-bit view is opened even from a 32-bit process, so the
			// ProfileList and user keys read are the native ones.
			var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
			return RegistryKey.OpenBaseKey(hKey, view);
		}

		/// <summary>
		/// Returns "" for null, blank, or a "%UserProfile%" path when no profile path is known;
		/// callers treat "" as "skip". Otherwise the result uses "\" separators and ends with "\",
		/// e.g. "%UserProfile%/OneDrive" with "C:\Users\a" gives "C:\Users\a\OneDrive\".
		/// </summary>
		private string NormalizeFolderName(string folderName, string profilePath)
		{
			// Add a "\" at the end and expand variables
			if (folderName == null)
				return "";
			
			folderName = folderName.Trim();
			if (string.IsNullOrEmpty(folderName))
				return "";

			// Replaced by hand because ExpandEnvironmentVariables would use this process's own
			// profile, not the scanned user's. The match is case-sensitive.
			if (!string.IsNullOrEmpty(profilePath))
				folderName = folderName.Replace("%UserProfile%", profilePath);
			else
			if (folderName.Contains("%UserProfile%"))
				return "";

			folderName = folderName.Replace('/', '\\');
			if (!folderName.EndsWith(@"\"))
				folderName += @"\";
		
			// Expanded after the profile swap, so only system-wide variables such as %SystemDrive%
			// are left to expand.
			folderName = Environment.ExpandEnvironmentVariables(folderName);

			return folderName;
		}

		public bool FolderExists(string folderName)
		{
			try
			{
				return Directory.Exists(folderName);
			}
			catch
			{
				return false;
			}
		}

		public List<RegistryUserProfile> GetUserProfiles(RegistryKey localMachineKey)
		{
			var list = new List<RegistryUserProfile>();
			using (var profileListKey = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
			{
				if (profileListKey != null)
				{
					foreach (var sid in profileListKey.GetSubKeyNames())
					{
						// Filter out fake entries (just a precaution for weird bugs)
						if (IsRealUserKeyName(sid))
						{
							using (var profileKey = profileListKey.OpenSubKey(sid))
							{
								if (profileKey != null)
								{
									var path = (string)profileKey.GetValue("ProfileImagePath");
									if (!string.IsNullOrEmpty(path))
									{
										// Expand the %var% format to be able to use environment variables like %SystemDrive%
										string expandedPath = Environment.ExpandEnvironmentVariables(path);

										var item = new RegistryUserProfile()
										{
											KeyName = sid,
											ProfilePath = expandedPath
										};
										list.Add(item);
									}
								}
							}
						}
					}
				}
			}
			return list;
		}

		private SyncEngineFolder CreateFolder(string folderName, bool scopeIdToMountPoint)
		{
			return new SyncEngineFolder()
			{
				FolderName = folderName,
				ScopeIdToMountPoint = scopeIdToMountPoint,
				FolderExists = this.FolderExists(folderName)
			};
		}

		private void AddScopeAttribute(SyncEngineScope scope, string name, string value)
		{
			if (!string.IsNullOrEmpty(value))
				scope.Attributes[name] = value;
		}

		private void AddOneDriveProviderScopes(List<SyncEngineScope> scopes, RegistryKey usersKey, string userKeyName, string profilePath)
		{
			using (var providersKey = usersKey.OpenSubKey(userKeyName + @"\Software\SyncEngines\Providers\OneDrive", false))
			{
				if (providersKey != null)
				{
					var arrOneDriveFolders = providersKey.GetSubKeyNames();
					foreach (var guidKeyName in arrOneDriveFolders)
					{
						using (var folderKey = providersKey.OpenSubKey(guidKeyName, false))
						{
							if (folderKey != null)
							{
								var folderName = (string)folderKey.GetValue("MountPoint");							
								folderName = NormalizeFolderName(folderName, profilePath);

								// We do not add network paths that are a result of bad registry settings
								if (!string.IsNullOrEmpty(folderName) && !folderName.StartsWith(@"\\"))
								{
									var scope = new SyncEngineScope() { RegistryBranch = SyncEngineRegistryBranch.OneDriveEngineProvider };
									// If building the folder throws, the scope is still added,
									// possibly with no folders or attributes.
									try
									{
										scope.Folders.Add(CreateFolder(folderName, false));
										AddScopeAttribute(scope, "LibraryType", (string)folderKey.GetValue("LibraryType"));
										AddScopeAttribute(scope, "UrlNamespace", (string)folderKey.GetValue("UrlNamespace"));
									}
									catch
									{
									}

									scopes.Add(scope);
								}
							}
						}
					}
				}
			}
		}

		private void AddOneDriveScopeIdToMountPoint(List<SyncEngineFolder> folders, RegistryKey accountKey, string profilePath, string mainFolderName)
		{
			using (var scopeIdCacheKey = accountKey.OpenSubKey("ScopeIdToMountPointPathCache", false))
			{
				if (scopeIdCacheKey != null)
				{
					foreach (var valueName in scopeIdCacheKey.GetValueNames().Where(v => !string.IsNullOrEmpty(v)))
					{
						var folderName = (string)scopeIdCacheKey.GetValue(valueName);
						folderName = NormalizeFolderName(folderName, profilePath);

						// We do not add network paths that are a result of bad registry settings
						if (string.IsNullOrEmpty(folderName) || folderName.StartsWith(@"\\"))
							continue;

						// We do not add folders that are already in the main account folder
						if (folderName.ToLowerInvariant() == mainFolderName)
							continue;

						// Add the folder
						folders.Add(CreateFolder(folderName, true));
					}
				}
			}
		}

		private void AddOneDriveAccountScopes(List<SyncEngineScope> scopes, RegistryKey usersKey, string userKeyName, string profilePath)
		{
			using (var accountsKey = usersKey.OpenSubKey(userKeyName + @"\Software\Microsoft\OneDrive\Accounts", false))
			{
				if (accountsKey != null)
				{
					var arrOneDriveAccounts = accountsKey.GetSubKeyNames();
					foreach (var guidKeyName in arrOneDriveAccounts)
					{
						using (var accountKey = accountsKey.OpenSubKey(guidKeyName, false))
						{
							if (accountKey != null)
							{
								var folderName = (string)accountKey.GetValue("UserFolder");								
								folderName = NormalizeFolderName(folderName, profilePath);

								// We do not add network paths that are a result of bad registry settings
								if (!string.IsNullOrEmpty(folderName) && !folderName.StartsWith(@"\\"))
								{
									var scope = new SyncEngineScope() { RegistryBranch = SyncEngineRegistryBranch.OneDriveAccount };

									try
									{
										// Add the main folder
										scope.Folders.Add(CreateFolder(folderName, false));

										// Add mount points
										AddOneDriveScopeIdToMountPoint(scope.Folders, accountKey, profilePath, folderName.ToLowerInvariant());
									}
									catch
									{
									}

									scopes.Add(scope);
								}
							}
						}
					}
				}
			}
		}

		private void AddDropBoxInfoFileScopes(List<SyncEngineScope> scopes, string profilePath, string json)
		{
			// info.json maps account names to objects with a "path"; a null account or path is
			// skipped by NormalizeFolderName.
			var accounts = JsonConvert.DeserializeObject<Dictionary<string, DropboxAccount>>(json);
			if (accounts == null)
				return;

			foreach (var account in accounts.Values)
			{
				var folderName = account?.Path;
				folderName = NormalizeFolderName(folderName, profilePath);

				// We do not add network paths
				if (!string.IsNullOrEmpty(folderName) && !folderName.StartsWith(@"\\"))
				{
					var scope = new SyncEngineScope() { RegistryBranch = SyncEngineRegistryBranch.DropBox };
					try
					{
						scope.Folders.Add(CreateFolder(folderName, false));
					}
					catch
					{
					}

					scopes.Add(scope);
				}
			}
		}

		private void AddDropBoxScopes(List<SyncEngineScope> scopes, string profilePath)
		{
			if (!string.IsNullOrEmpty(profilePath))
			{
				// https://www.dropboxforum.com/t5/Installation-and-desktop-app/How-to-find-local-Dropbox-folder-path-Windows-version/td-p/540731
				var filePath = Path.Combine(profilePath, @"AppData\Local\Dropbox\info.json");
				if (File.Exists(filePath))
				{
					var json = File.ReadAllText(filePath);
					if (!string.IsNullOrEmpty(json))
						AddDropBoxInfoFileScopes(scopes, profilePath, json);
				}
			}
		}

		/// <summary>
		/// Keeps only "S-1-" keys, leaving out the "_Classes" hives and the system accounts listed
		/// below.
		/// </summary>
		private bool IsRealUserKeyName(string sid)
		{
			// Examples of fake user SIDs: S-1-5-18, S-1-5-19, S-1-5-20, .DEFAULT
			if (!sid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
				return false;

			// Hive SIDs end with _Classes
			if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
				return false;

			// Fake users too
			if (sid == "S-1-5-18" || sid == "S-1-5-19" || sid == "S-1-5-20" || sid == ".DEFAULT")
				return false;

			return true;
		}

		/// <summary>
		/// Load the user's NTUSER.DAT hive into HKEY_USERS under a temp key.
		/// Returns true on success.
		/// </summary>
		private bool LoadTempUserHive(string userKeyName, string profilePath)
		{
			// Reject UNC paths to prevent NTLM credential leaks
			if (profilePath.StartsWith(@"\\"))
				return false;

			var filePath = Path.Combine(profilePath, "NTUSER.DAT");
			if (File.Exists(filePath))
			{
				int res = TaldaLin.WinImport.RegLoadKey(HKEY_USERS, userKeyName, filePath);
				if (res == 0) // ERROR_SUCCESS
					return true;

				AgentGlobal.Log.PublishErrorMessage("RegLoadKey failed: " + new Win32Exception(res).Message, true);
			}

			return false;
		}

		/// <summary>
		/// Force remove temp keys, in case the process was killed between RegLoadKey and RegUnLoadKey
		/// </summary>
		private void UnloadAllTempUserHives()
		{
			string[] userKeyNames;
			using (var usersKey = OpenRootKey(RegistryHive.Users))
			{
				userKeyNames = usersKey.GetSubKeyNames();
			}

			// Remove the hives about the unloaded users
			foreach (var userKeyName in userKeyNames)
			{
				if (userKeyName.StartsWith(TempHivePrefix))
				{
					int res = TaldaLin.WinImport.RegUnLoadKey(HKEY_USERS, userKeyName);
					if (res != 0) // ERROR_SUCCESS
						AgentGlobal.Log.PublishErrorMessage("RegUnloadKey failed: " + new Win32Exception(res).Message, true);
				}
			}
		}

		/// <summary>
		///  Add scope for regular user hives that have a registered profile
		/// </summary>
		private void AddScopesFromRealProfiles(List<SyncEngineScope> scopes, RegistryKey usersKey, List<RegistryUserProfile> userProfiles, string[] userKeyNames)
		{
			foreach (var userProfile in userProfiles)
			{
				var userKeyName = userProfile.KeyName;
				var profilePath = userProfile.ProfilePath;

				// Make sure the user hive is loaded
				// Otherwise load it from the user's profile file
				bool unloadUserHive = false;
				// A profile whose SID is not under HKEY_USERS has no active session; its
				// NTUSER.DAT is loaded under a prefixed name so it never clashes with a real SID
				// key, and UnloadAllTempUserHives can find it by that prefix.
				if (!userKeyNames.Contains(userKeyName, StringComparer.OrdinalIgnoreCase))
				{
					userKeyName = TempHivePrefix + userKeyName;
					// Without the backup and restore privileges RegLoadKey fails, so inactive
					// users are skipped instead of producing a logged error each.
					if (!privilegesEnabled || !LoadTempUserHive(userKeyName, profilePath))
						continue;

					unloadUserHive = true;
				}

				try
				{
					this.AddOneDriveProviderScopes(scopes, usersKey, userKeyName, profilePath);
					this.AddOneDriveAccountScopes(scopes, usersKey, userKeyName, profilePath);
					AddDropBoxScopes(scopes, profilePath);
				}
				catch (Exception ex)
				{
					// One user's unreadable settings skip that user alone; the scan goes on.
					AgentGlobal.Log.PublishErrorMessage(string.Format("Error getting Cloud scopes: {0}", ex), false);
				}
				finally
				{
					// Only hives loaded here are unloaded; unloading a logged-on user's own hive
					// must never happen.
					if (unloadUserHive)
					{
						int res = TaldaLin.WinImport.RegUnLoadKey(HKEY_USERS, userKeyName);
						if (res != 0) // ERROR_SUCCESS
							AgentGlobal.Log.PublishErrorMessage("RegUnloadKey failed: " + new Win32Exception(res).Message, true);
					}
				}
			}
		}

		/// <summary>
		///  Add scope for weird user hives that have no registered profile
		/// </summary>
		private void AddScopesFromOtherUsersKeys(List<SyncEngineScope> scopes, RegistryKey usersKey, List<RegistryUserProfile> userProfiles, string[] userKeyNames)
		{
			// Covers user hives loaded without a ProfileList entry; with no profile path,
			// "%UserProfile%" folders and Dropbox are skipped.
			foreach (var userKeyName in userKeyNames.Where(k => this.IsRealUserKeyName(k)))
			{
				// Skip if there is a profile
				if (userProfiles.Any(p => p.KeyName.ToLowerInvariant() == userKeyName.ToLowerInvariant()))
					continue;

				// An empty profile path makes NormalizeFolderName drop any path that uses
				// "%UserProfile%".
				try
				{
					this.AddOneDriveProviderScopes(scopes, usersKey, userKeyName, "");
					this.AddOneDriveAccountScopes(scopes, usersKey, userKeyName, "");
				}
				catch (Exception ex)
				{
					AgentGlobal.Log.PublishErrorMessage(string.Format("Error getting Cloud scopes: {0}", ex), false);
				}
			}
		}

		private List<SyncEngineScope> ReadScopes()
		{
			var scopes = new List<SyncEngineScope>();

			// Clears temp hives left loaded by an earlier run that was killed, so a stale
			// "welravex_" key cannot block RegLoadKey for the same user this time.
			UnloadAllTempUserHives();
			try
			{
				using (var usersKey = OpenRootKey(RegistryHive.Users))
				using (var localMachineKey = OpenRootKey(RegistryHive.LocalMachine))
				{
					// Get known user profiles
					var userProfiles = GetUserProfiles(localMachineKey);

					// Get folders per key name
					var userKeyNames = usersKey.GetSubKeyNames();

					// User hives
					AddScopesFromRealProfiles(scopes, usersKey, userProfiles, userKeyNames);

					// In case there are not health profile entries
					AddScopesFromOtherUsersKeys(scopes, usersKey, userProfiles, userKeyNames);
				}
			}
			catch (Exception ex)
			{
				AgentGlobal.Log.PublishErrorMessage(string.Format("Error getting Cloud scopes: {0}", ex), false);
			}
			finally
			{
				// Runs even when reading fails, so no hive this run loaded stays mounted under
				// HKEY_USERS.
				UnloadAllTempUserHives();
			}

			return scopes;
		}

		//
		// Database read/write
		//
		private EFileSourceType GetFileSourceType(SyncEngineScope scope, SyncEngineFolder folder)
		{
			switch (scope.RegistryBranch)
			{
				case SyncEngineRegistryBranch.OneDriveEngineProvider:
				{
					string urlNamespace;
					// UrlNamespace is tried first, then LibraryType, then the folder name, and the
					// first match decides; with no match the result is OneDriveConsumer.
					if (scope.Attributes.TryGetValue("UrlNamespace", out urlNamespace))
					{
						urlNamespace = urlNamespace.ToLowerInvariant();

						if (urlNamespace.Contains("/personal/"))
							return EFileSourceType.OneDriveConsumer;

						if (urlNamespace.Contains("/sites/") || urlNamespace.Contains("/teams/"))
							return EFileSourceType.OneDriveTeams;
					}

					string libraryType;
					if (scope.Attributes.TryGetValue("LibraryType", out libraryType))
					{						
						libraryType = libraryType.ToLowerInvariant();

						// TeamSite is used for "Document Library" (without this - "Documents"). Sync's "Document Library" in Download\Sync\Document
						if (libraryType == "documentlibrary" || libraryType == "teamsite")
							return EFileSourceType.OneDriveTeams;

						// Personal and Business (could be a legacy Business)
						if (libraryType == "personal" || libraryType == "business")
							return EFileSourceType.OneDriveConsumer;
					}

					// The folder name should be ignored for OneDrive Personal, but used for OneDrive Business
					if (folder.FolderName.ToLowerInvariant().Contains(" - documents"))
						return EFileSourceType.OneDriveTeams;
				
					// At this stage there's no way to know if this is OneDrive Personal or OneDrive Business
					return EFileSourceType.OneDriveConsumer;
				}
				case SyncEngineRegistryBranch.OneDriveAccount:
				{
					// In this branch, we have:
					// 1) The main OneDrive folder for OneDrive Personal or "local/private folders" of teams that the user is part of in OD Business
					// 2) The cloud folders of Document libraries in teams of a OneDrive Business account
					if (folder.ScopeIdToMountPoint)
					{
						// This is OneDrive Team/Business/Cloud folder
						var name = folder.FolderName.ToLowerInvariant();
						
						// OD Personal: "OneDrive - ";
						bool isPrivate = name.Contains(@"\onedrive - ");

						// OD Personal: "OneDrive - Documents"
						bool isCloudLibrary = name.Contains(" - documents");

						// If not a private OD Personal
						if (!isPrivate || isCloudLibrary)
							return EFileSourceType.OneDriveTeams;
					}

					// Private OneDrive Personal
					return EFileSourceType.OneDriveConsumer;
				}
				case SyncEngineRegistryBranch.DropBox:
				{
					return EFileSourceType.DropBox;
				}
				default:
				{
					// Not expected
					return EFileSourceType.OneDriveConsumer;
				}
			}
		}

		private List<FileSourceFolderDeviceInfo> GetFoldersFromScopes(List<SyncEngineScope> scopes)
		{
			// Add all folders from collected Cloud scopes
			var foldersTmp = new List<FileSourceFolderDeviceInfo>();
			var foldersToReturn = new List<FileSourceFolderDeviceInfo>();

			foreach (var scope in scopes)
			{
				foreach (var folder in scope.Folders)
				{
					// Define source type
					EFileSourceType sourceType = GetFileSourceType(scope, folder);

					// Make sure if exists
					if (!folder.FolderExists)
						continue;

					// Skip the OneDriveTemp
					if (folder.FolderName.ToLowerInvariant().Contains("OneDriveCloudTemp".ToLowerInvariant()))
						continue;
		
					var folderName = folder.FolderName;
					// Every stored folder ends with "\", which the prefix checks here and in
					// IsCloudFile rely on.
					if (!folderName.EndsWith(@"\"))
						folderName = folderName + @"\";

					foldersTmp.Add(new FileSourceFolderDeviceInfo() {
						FileSourceType = sourceType,
						FolderName = folderName
					});
				}
			}

			// Sort the list and remove sub-folders already represented
			foreach (var folder in foldersTmp.OrderBy(f => f.FileSourceType).ThenBy(f => f.FolderName, StringComparer.OrdinalIgnoreCase))
			{
				// The sort puts a parent before its children, e.g. "C:\Users\a\OneDrive\" comes
				// before "C:\Users\a\OneDrive\Docs\", so the child is dropped as already covered.
				// The trailing "\" keeps "C:\X\" from matching "C:\XY\".
				if (foldersToReturn.Any(f => f.FileSourceType == folder.FileSourceType && folder.FolderName.StartsWith(f.FolderName, StringComparison.OrdinalIgnoreCase)))
					continue;

				foldersToReturn.Add(folder);
			}
			
			return foldersToReturn;
		}

		public void BuildFoldersDictionary(List<FileSourceFolderDeviceInfo> folders)
		{
			// Prepare a structured dictionary for the cached copy of the folders
			Folders.Clear();

			// Add all folders from the database
			foreach (var folder in folders)
			{
				if (!Folders.ContainsKey(folder.FileSourceType))
					Folders.Add(folder.FileSourceType, new List<FileSourceFolderDeviceInfo>());

				Folders[folder.FileSourceType].Add(folder);
			}
		}

		private List<FileSourceFolderDeviceInfo> ReadFoldersFromDatabase()
		{
			// Read folders from the database into a list of one object representation
			var data = new List<FileSourceFolderDeviceInfo>();

			var connection = SqlCePool.GetConnection();
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				using (var sqlString = new SqlCePooledCommand("select SourceType, FolderPath from CloudSources", connection, transaction))
				using (var sqlQueryResults = sqlString.ExecuteReader())
				{
					while (sqlQueryResults.Read())
					{
						var folder = new FileSourceFolderDeviceInfo();

						folder.FileSourceType = (EFileSourceType)sqlQueryResults["SourceType"];
						folder.FolderName = (string)sqlQueryResults["FolderPath"];
				
						data.Add(folder);
					}
				}

				transaction.Commit();
			}

			return data;
		}

		/// <summary>
		/// Order-independent and case-insensitive: two lists are equal when, after sorting by type
		/// and lowercased name, each pair matches. Different counts are unequal at once.
		/// </summary>
		private bool CompareFolders(List<FileSourceFolderDeviceInfo> folders1, List<FileSourceFolderDeviceInfo> folders2)
		{
			if (folders1.Count != folders2.Count)
				return false;

			var list1 = folders1.OrderBy(f => f.FileSourceType).ThenBy(f => f.FolderName.ToLowerInvariant()).ToList();
			var list2 = folders2.OrderBy(f => f.FileSourceType).ThenBy(f => f.FolderName.ToLowerInvariant()).ToList();

			for (int i = 0; i < list1.Count; i++)
				if (list1[i].FileSourceType != list2[i].FileSourceType || list1[i].FolderName.ToLowerInvariant() != list2[i].FolderName.ToLowerInvariant())
					return false;

			return true;
		}

		private void SetNeedToSend(SqlCePooledConnection connection, SqlCePooledTransaction transaction, bool value)
		{
			using (SqlCePooledCommand sqlCommand = new SqlCePooledCommand("update CurrentState set CloudFoldersNeedToSend=@Value", connection, transaction))
			{
				sqlCommand.SetParamValue("@Value", value ? 1 : 0); 
				sqlCommand.ExecuteNonQuery();
			}
		}

		private void UpdateDatabaseFolders(List<FileSourceFolderDeviceInfo> folders)
		{
			var connection = SqlCePool.GetConnection();
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				// Remove all records from the database
				using (SqlCePooledCommand sqlCommand = new SqlCePooledCommand("delete from CloudSources", connection, transaction))
				{
					sqlCommand.ExecuteNonQuery();
				}
				// Add all records to the database
				using (SqlCePooledCommand sqlCommand = new SqlCePooledCommand("insert into CloudSources(SourceType, FolderPath) values (@SourceType, @FolderPath)", connection, transaction))
				{
					foreach (var data in folders)
					{
						sqlCommand.SetParamValue("@SourceType", (int)data.FileSourceType); 
						sqlCommand.SetParamValue("@FolderPath", data.FolderName); 
						sqlCommand.ExecuteNonQuery();
					}
				}
		
				// Setting the flag here means SendCloudSources reports the new set on its next
				// call, even if the agent restarts first.
				SetNeedToSend(connection, transaction, true);
				transaction.Commit();
			}
		}

		private void LogFolders(List<FileSourceFolderDeviceInfo> folders)
		{
			foreach (var folder in folders)
			{
				AgentGlobal.Log.AddLine(string.Format("SourceType: {0}, Name: {1}", folder.FileSourceType, folder.FolderName));
			}
		}

		//
		// Public functions
		//

		/// <summary>
		/// Gets the cached folders
		/// </summary>
		public Dictionary<EFileSourceType, List<FileSourceFolderDeviceInfo>> Folders { get; private set; }

		/// <summary>
		///	Called per device to build a list of folders
		/// </summary>
		public void ApplyCloudSources(bool first)
		{
			// First get the current cloud folders from the database
			var folders1 = this.ReadFoldersFromDatabase();

			// Identify the scopes
			var scopes = ReadScopes();

			// Convert scopes to a flat folder list
			var folders2 = GetFoldersFromScopes(scopes);

			// Compare the registry folders vs. the database folders
			if (!CompareFolders(folders2, folders1))
			{
				AgentGlobal.Log.AddLine("Cloud folders set was changed");

				// Print it to the log
				LogFolders(folders2);

				// Update the database
				UpdateDatabaseFolders(folders2);

				// Use the new folders
				folders1 = folders2;
			}
			else if (first)
			{
				AgentGlobal.Log.AddLine("Cloud folders set was defined first time (no changes)");

				// Print it to the log
				LogFolders(folders2);
			}

			// Now build the dictionary
			BuildFoldersDictionary(folders1);
		}

		private bool NeedToSend()
		{
			bool needToSend = false;
			var connection = SqlCePool.GetConnection();
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				using (var sqlString = new SqlCePooledCommand("select CloudFoldersNeedToSend from CurrentState", connection, transaction))
				using (var sqlQueryResults = sqlString.ExecuteReader())
				{
					// With no CurrentState row, nothing is sent.
					if (sqlQueryResults.Read())
						needToSend = (bool)sqlQueryResults["CloudFoldersNeedToSend"];
				}

				transaction.Commit();
			}

			return needToSend;
		}

		private void ResetNeedToSend()
		{
			// Try to reset the flag in the database
			var connection = SqlCePool.GetConnection();
			using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				SetNeedToSend(connection, transaction, false);
				transaction.Commit();
			}
		}

		/// <summary>
		///	Sends cloud sources to the server - should only be called when internet is available and sending mode is normal
		/// </summary>
		public void SendCloudSources()
		{
			// Skip if offline
			if (AgentGlobal.OfflineMode)
				return;

			// Send if needed only
			if (!NeedToSend())
				return;

			AgentGlobal.Log.AddLine("Sending cloud folders to server");

			// Send cloud folders to the server
			var folders = this.ReadFoldersFromDatabase();
			ServerApi.UpdateSourceTypesFolders(new AgentUpdateSourceTypesFoldersRequest()
				{
					DeviceId = ServerApi.DeviceId,
					FileSourceFolders = folders
				});

			// Reset flag only on success
			ResetNeedToSend();
		}

		/// <summary>
		///	Get folders of certain type
		/// </summary>
		public List<string> GetFoldersByType(EFileSourceType sourceType)
		{
			if (Folders.ContainsKey(sourceType))
			{
				return Folders[sourceType].Select(f => f.FolderName).ToList();
			}
			else
			{
				return new List<string>();
			}
		}

		/// <summary>
		///	Get folders of a cloud source type; none for a null type
		/// </summary>
		public string[] GetCloudFolders(EFileSourceType? sourceType)
		{
			return sourceType == null ? new string[0] : GetFoldersByType(sourceType.Value).ToArray();
		}

		/// <summary>
		///	Get folders of both OneDrive types
		/// </summary>
		public string[] GetOneDriveFolders()
		{
			return GetFoldersByType(EFileSourceType.OneDriveConsumer).Concat(GetFoldersByType(EFileSourceType.OneDriveTeams)).ToArray();
		}

		/// <summary>
		///	Get the cached folders of all types
		/// </summary>
		public List<FileSourceFolderDeviceInfo> GetCloudSources()
		{
			return Folders.Values.SelectMany(f => f).ToList();
		}

		/// <summary>
		///	Rereads the cloud folders; when they differ from the stored set, stores them, marks them
		///	to be sent, uses them and returns true
		/// </summary>
		public bool HasChangedSources()
		{
			var folders = GetFoldersFromScopes(ReadScopes());
			if (CompareFolders(folders, this.ReadFoldersFromDatabase()))
				return false;

			AgentGlobal.Log.AddLine("Cloud folders set was changed");
			UpdateDatabaseFolders(folders);
			BuildFoldersDictionary(folders);
			return true;
		}

		/// <summary>
		///	Print the cached folders to the log
		/// </summary>
		public void PrintSharedServiceFolders()
		{
			LogFolders(GetCloudSources());
		}

		/// <summary>
		///	Check that a file belongs to a cloud folder
		/// </summary>
		public bool IsCloudFile(string fileName, EFileSourceType sourceType)
		{
			// Matches by prefix against folders ending in "\", so a file directly in or under a
			// cloud folder counts. A type with no folders returns false.
			return Folders.ContainsKey(sourceType) && Folders[sourceType].Any(f => fileName.StartsWith(f.FolderName, StringComparison.OrdinalIgnoreCase));
		}
	}
}
