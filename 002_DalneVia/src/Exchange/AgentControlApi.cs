using AFAgentServiceCommon.Exchange;
using Entities;
using Entities.Encryption;
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Helpers;
using DalneVia.Queues;
using TaldaLin;
using System;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Xml.Serialization;
using System.IO;
using System.Data;

namespace DalneVia.Exchange
{
	public class AgentDataApi : MarshalByRefObject, IAgentShellApi, IAgentControlApi, IAgentContentApi
	{
		private IAgentKernelContext kernelContext;
		public AgentDataApi(IAgentKernelContext kernelContext)
		{
			this.kernelContext = kernelContext;
		}
		public override Object InitializeLifetimeService()
		{
			return null;
		}

		EngineState IAgentControlApi.GetEngineState(string systemUserName)
		{
			return kernelContext.OnGetEngineState(systemUserName);
		}

		void IAgentControlApi.SilentStopService()
		{
			kernelContext.OnSilentStop();
		}

		void IAgentControlApi.UrlHistoryUpdate(string browser, uint sessionId, long time, string url) {
			kernelContext.OnUrlHistoryUpdate(browser, sessionId, time, url);
		}


		List<AgentClassifier> IAgentContentApi.GetFilters()
		{
			return AgentGlobal.ContentFilters.Values.Where(f => f.Type == EMonitorFilterType.ByContent || f.Type == EMonitorFilterType.Compound).ToList<AgentClassifier>();
		}
		
		List<AgentFileContentEntry> IAgentContentApi.ScanFile(string fileName, List<AgentClassifier> filters, bool allResults, out EFileParseResult parseResult, out string brokenDescription, out long extractDuration, out int extractedTextSize)
		{
			if (AgentGlobal.ContentSearchQueue == null)
				throw new Exception("AgentGlobal.ContentSearchQueue is null");
			DeviceFile file = new DeviceFile { Id = 1, FileName = fileName, Size = FileUtils.CreateFileInfo(fileName).Length };
			List<DeviceFile> files = new List<DeviceFile>();
			files.Add(file);
			Dictionary<int, FileParseResult> parseResults;
			List<AgentFileContentEntry> entries = AgentGlobal.ContentSearchQueue.ProcessFiles(files, filters, out parseResults, allResults);
			if (parseResults != null && parseResults.Count == 1)
			{
				var parseResultInstance = parseResults.First().Value;
				parseResult = parseResultInstance.ParseResult;
				brokenDescription = parseResultInstance.BrokenDescription; 
				extractDuration = parseResultInstance.ExtractDuration; 
				extractedTextSize = parseResultInstance.ExtractedTextSize.GetValueOrDefault(0);
				return entries;
			}
			else
			{
				parseResult = EFileParseResult.Unknown;
				brokenDescription = string.Empty;
				extractDuration = 0;
				extractedTextSize = 0;
				return entries;
			}
		}

		int IAgentShellApi.GetFileState(byte[] path, int sessionId) 
		{
			try
			{
				string fileName = Encoding.UTF8.GetString(path);
				if (AgentGlobal.EncryptionQueue.CheckIsFileEncryptedByFooter(fileName, sessionId))
				{
					return (int)EEncryptionStatus.IsAlreadyEncrypted;
				}
			}
			catch {}
			return (int)EEncryptionStatus.NotEncrypted;
		}
		int IAgentShellApi.GetAllowedDecryptCount() => AgentGlobal.EncryptionQueue.GetAllowedDecryptCount();

		List<string> IAgentShellApi.GetIgnoredPatterns()
		{
			List<string> ignored = new List<string>();
			EaseFilterSettings settings = new EaseFilterSettings();
			FolderRuleHelper.FillFolderSettings(settings);
			foreach(var folder in settings.FolderSettings.Where(f => f.FolderType == EaseFilterFolderType.Disabled).OrderBy(f => f.FolderType))
			{
				ignored.Add(folder.FolderName + "*");
			}
			foreach(var file in settings.IgnoredFiles)
			{
				ignored.Add(file);
			}
			return ignored;
		}

		void IAgentShellApi.DecryptForTime(string fileName, int seconds, int sessionId) 
		{
			try
			{
				AgentGlobal.EncryptionQueue.DecryptForTime(fileName, seconds, sessionId);
			} 
			catch (EEncrDyDiffCustomerException ex) {
				AgentGlobal.Log.AddLine($"ERROR: DecryptForTime fails: {ex.Message}", "main");
				throw new Exception(ex.Message);
			}
			catch (Exception ex)
			{
				AgentGlobal.Log.AddLine($"ERROR: DecryptForTime fails: {ex.ToString()}", "main");
			}
		}
		void IAgentShellApi.Ping()
		{
		}

		HashSet<string> IAgentShellApi.GetFileTypes()
		{
			if (ServerApi.Settings != null)
			{
				return new HashSet<string>(ServerApi.Settings.Extensions.Select(e => e.Extension.ToLower()));
			}
			else
			{
				return new HashSet<string>();
			}
		}

		private string SerializeObject<T>(T value) 
		{ 
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			using (StringWriter stringWriter = new StringWriter())
			{
				serializer.Serialize(stringWriter, value);
				return stringWriter.ToString();
			}
		}

		string IAgentShellApi.GetFileInfo(string fileName)
		{
			var res = SqlCePool.GetConnection();
			using (var tr = res.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				var info = ShellPropertyHelper.GetFileInfo(res, tr, fileName);
				tr.Commit();
				return SerializeObject(info);
			}
		}

		void IAgentShellApi.RescanFile(string fileName)
		{
			var fileInfo = new StandartWatcherEvent(fileName, false);
			AgentGlobal.PersistentQueue.EventUpdateFiles(new List<StandartWatcherEvent> { fileInfo }, resync:true);
		}
	}

	public class IPCServiceServer
	{
		private static string channelName = "WelravexIPCServer";

		public IPCServiceServer(IAgentKernelContext kernelContext) 
		{
			if (System.Runtime.Remoting.Channels.ChannelServices.GetChannel(channelName) == null)
			{
				int port = 9190;
				var channelProperties = new System.Collections.Generic.Dictionary<string, string>();
				var trustedSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
				string worldName = trustedSid.Translate(typeof(NTAccount)).ToString();
				channelProperties.Add("name", channelName);
				channelProperties.Add("authorizedGroup", worldName);
				channelProperties.Add("portName", "local:" + port.ToString());
				
				System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel
				(
					new System.Runtime.Remoting.Channels.Ipc.IpcServerChannel(
						channelProperties, 
						null), 
						false
				);
				
				RemotingServices.Marshal(new AgentDataApi(kernelContext), "AgentDataApi", typeof(AgentDataApi));
			}
		}
	}
}
