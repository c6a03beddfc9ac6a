/*
 * Keeps the companion updater current and running from one background thread. DoProcess polls
 * every 100 ms and exits the process when the uninstall signal appears. It also runs two timed
 * jobs. ProcessVersion repairs config files and compares the local updater version with the update
 * server's. If the server's version is newer, it stops the updater service, downloads a zip
 * packet, unpacks it over the install folder and reports the outcome. CheckRunning starts the
 * updater service when it is not running. Each job writes its own next-run time, so a failure only
 * shifts its schedule.
 */
using DalneVia.Common;
using AFAgentService.Properties;
using AFAgentServiceKernel;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UpdateKernel;

namespace AFAgentService
{
    public class AgentUpdaterControl
    {
        private const string UpdaterServiceName = "Welravex Updater";
        private const string UpdaterServiceProcessName = "SyneLix";
        private const string AgentUpdaterFileName = "SyneLix.exe";
        private const string AgentEngineFileName = "DalneVia.dll";

        private AgentServiceKernel serviceKernel;
        private Thread thread;
        /// <summary>
        /// Next time ProcessVersion may run. It starts at DateTime.MinValue, so the first loop pass
        /// runs the job at once.
        /// </summary>
        private DateTime processVersionTime;
        private DateTime checkRunningTime;
        private string agentKey;
        /// <summary>
        /// Last answer from GetUpdatesInfo. DownloadPacket reads its URL list, and the report step
        /// runs only when this is non-null.
        /// </summary>
        private GetUpdatesInfoAnswer updatesInfoAnswer;
        private ConfigFileChecker configFileChecker;
        /// <summary>
        /// Position in updatesInfoAnswer.UpdaterUrls. It moves forward after a failed download and
        /// wraps to 0 past the end, so repeated failures cycle through the URLs.
        /// </summary>
        private int downloadUrlIndex;

        public AgentUpdaterControl(AgentServiceKernel serviceKernel)
        {
            this.serviceKernel = serviceKernel;
            processVersionTime = new DateTime();
            checkRunningTime = new DateTime();
            agentKey = null;
            updatesInfoAnswer = null;
            // The default config from resources is what an unreadable config file is rebuilt from
            // when it has no backup.
            configFileChecker = new ConfigFileChecker(Resources.DefaultConfig);
            downloadUrlIndex = 0;

            thread = new Thread(DoProcess);
            // A background thread does not keep the process alive once the service host finishes.
            thread.IsBackground = true;
            thread.Start();
        }

        private void StopUpdaterService()
        {
            // Matches a case-insensitive name prefix. When no such process is running, there is
            // nothing to stop.
            if (Process.GetProcesses().Where(p => p.ProcessName.ToLower().StartsWith(UpdaterServiceProcessName.ToLower())).ToList().Count == 0)
            {
                return;
            }

            var stopFailed = false;

            AgentGlobal.Log?.AddLine("Stopping updater service", "main");
            try
            {
                UpdateUtils.StopService(UpdaterServiceName);
            }
            catch (Exception e)
            {
                AgentGlobal.Log?.AddLine("Agent updater can't be stopped correctly. " + e.Message, "main");
                stopFailed = true;
            }

            // Kills the process when the service stop threw or the process was still present after
            // the wait of about 10 s. The throw below aborts ProcessVersion before any file is
            // overwritten.
            if (stopFailed || !UpdateUtils.WaitProcessStop(UpdaterServiceProcessName))
            {
                UpdateUtils.KillProcess(UpdaterServiceProcessName);

                if (!UpdateUtils.WaitProcessStop(UpdaterServiceProcessName))
                {
                    throw new Exception("Proces SyneLix can't be killed");
                }
            }
            AgentGlobal.Log?.AddLine("Updater service is stopped", "main");
        }

        /// <summary>
        /// Both names are relative to the base directory. File.Move does not overwrite, so an
        /// existing target is deleted first.
        /// </summary>
        private void MoveFile(string sorcFileName, string destFileName)
        {
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + destFileName))
            {
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + destFileName);
            }
            File.Move(AppDomain.CurrentDomain.BaseDirectory + sorcFileName, AppDomain.CurrentDomain.BaseDirectory + destFileName);
        }

        /// <summary>
        /// Resolves a zip entry name under the base directory and rejects any entry that leaves it.
        /// For example, "sub\a.dll" becomes base\sub\a.dll, while "..\a.dll" resolves outside and
        /// throws. The separator is appended so that a sibling folder sharing the prefix, such as
        /// C:\App2 against C:\App, fails the StartsWith test.
        /// </summary>
        private static string GetPacketEntryPath(string entryName)
        {
            var baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid entry path in update packet: " + entryName);
            }

            return fullPath;
        }

        private void CheckConfigFiles()
        {
            try
            {
                configFileChecker.Check(new List<string>()
                {
                    "PriviMex.exe.config",
                    "SyneLix.exe.config",
                    "FenvoRa.exe.config",
                    "WelsaTix.exe.config"
                });
            }
            catch (Exception e)
            {
                // Rethrows so that ProcessVersion records the error, skips the version check and
                // reports nothing.
                AgentGlobal.Log.AddLine("ERROR Checking config files: " + e.Message, "main");
                throw;
            }
        }

        private void GetAssemblyVersions(out string agentVersion, out string updaterVersion)
        {
            // Both stay empty on failure. ProcessVersion treats an empty updater version as "skip
            // this round".
            updaterVersion = "";
            agentVersion = "";

            try
            {
                agentVersion = UpdateUtils.GetAssemblyVersion(AgentEngineFileName);
                updaterVersion = UpdateUtils.GetAssemblyVersion(AgentUpdaterFileName);
            }
            catch (Exception e)
            {
                AgentGlobal.Log?.AddLine(string.Format("Warning. Can't get versions. {0}", e), "main");
            }
        }

        private void UpdateVersion(Stream stream)
        {
            // Sets the current updater executable aside first, so the packet can write a new one
            // and a failed unpack can put the old one back.
            MoveFile(AgentUpdaterFileName, AgentUpdaterFileName + ".old");

            try
            {
                // Rewinds, because the download and the SHA-256 hash have left the position at the
                // end.
                stream.Seek(0, SeekOrigin.Begin);
                AgentGlobal.Log?.AddLine("Applying update packet. Size: " + stream.Length.ToString(), "main");

                using (var z = new ZipInputStream(stream))
                {
                    // Leaves the MemoryStream open, since the caller's using block owns it.
                    z.IsStreamOwner = false;

                    for (;;)
                    {
                        var entry = z.GetNextEntry();
                        if (entry == null)
                        {
                            break;
                        }

                        // Directory entries are skipped because folders are created from each
                        // file's path. The updater's own .config is never overwritten, so local
                        // settings survive an update.
                        if (entry.IsDirectory || string.Compare(entry.Name, AgentUpdaterFileName + ".config", true) == 0)
                        {
                            continue;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(GetPacketEntryPath(entry.Name)));
                        using (var file = new FileStream(GetPacketEntryPath(entry.Name), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            // A negative size means the header does not give one. The copy then
                            // ends when the zip stream returns 0 at the end of the entry.
                            UpdateUtils.CopyStream(z, file, entry.Size < 0 ? long.MaxValue : entry.Size);
                        }
                    }
                }

                // The backup is dropped only after every entry has been written.
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + AgentUpdaterFileName + ".old");
            }
            catch
            {
                // On any failure the saved executable is moved back over whatever was written, and
                // the original exception is rethrown. A failing restore is ignored so that it does
                // not hide that exception.
                try
                {
                    MoveFile(AgentUpdaterFileName + ".old", AgentUpdaterFileName);
                }
                catch
                {
                }

                throw;
            }
        }

        private bool DownloadPacket(MemoryStream stream, out TimeSpan retryAfter, out string downloadUrl)
        {
            // Resets an index that is past the end, which also covers a newer answer with fewer
            // URLs.
            if (downloadUrlIndex >= updatesInfoAnswer.UpdaterUrls.Count)
            {
                downloadUrlIndex = 0;
            }

            try
            {
                downloadUrl = updatesInfoAnswer.UpdaterUrls[downloadUrlIndex];

                return UpdateServerApi.DownloadPacket(stream, downloadUrl, s => AgentGlobal.Log?.AddLine(s, "updt"), out retryAfter, true);
            }
            catch
            {
                // Any exception moves on to the next URL for the following attempt. A false
                // return, meaning the server asked to retry later, does not.
                downloadUrlIndex++;
                throw;
            }
        }

        private void ProcessVersion()
        {
            // Five minutes until the next check, both after success and after errors. Only a
            // postponed download replaces it.
            var retryAfter = TimeSpan.FromSeconds(300);

            var needToDownloadPacket = false;
            string errorText = null;
            int downloadRetCode = 0;
            string downloadHash = null;
            int downloadTimeSeconds = 0;
            string downloadUrl = "no download";

            try
            {
                // A missing identifier or key throws on purpose. The common catch then logs it and
                // the check is retried after the default delay.
                if (string.IsNullOrEmpty(AgentGlobal.DeviceIdentifier))
                {
                    throw new Exception("No device identifier. Postponed");
                }

                agentKey = serviceKernel.ConfigFile?.AgentKey;
                if (string.IsNullOrEmpty(agentKey))
                {
                    throw new Exception("No install key. Postponed");
                }

                CheckConfigFiles();

                GetAssemblyVersions(out var localAgentVersion, out var localUpdaterVersion);

                // An empty updater version means the versions could not be read. Nothing else
                // runs, and errorText stays null.
                if (!string.IsNullOrEmpty(localUpdaterVersion))
                {
                    AgentGlobal.Log?.AddLine("Local versions. Agent: " + localAgentVersion + ", Updater: " + localUpdaterVersion, "updt");

                    UpdateServerApi.AgentVersion = localAgentVersion;
                    UpdateServerApi.UpdaterVersion = localUpdaterVersion;

                    // Authenticates only when there is no token. The token is cleared at the end
                    // whenever errorText is set, which forces a fresh authentication next round.
                    if (string.IsNullOrEmpty(UpdateServerApi.AuthToken))
                    {
                        AgentGlobal.Log?.AddLine("Update thread authentification", "updt");
                        UpdateServerApi.Authentificate(agentKey);
                    }

                    AgentGlobal.Log?.AddLine("Getting updates info", "updt");
                    updatesInfoAnswer = UpdateServerApi.GetUpdatesInfo(AgentGlobal.DeviceIdentifier);

                    AgentGlobal.Log?.AddLine("Server versions. Agent: " + updatesInfoAnswer.AgentVersion + ", Updater: " + updatesInfoAnswer.UpdaterVersion, "updt");

                    if (UpdateUtils.CompareVersions(localUpdaterVersion, updatesInfoAnswer.UpdaterVersion) < 0)
                    {
                        AgentGlobal.Log?.AddLine("New updater version found", "main");
                        // Set before the checks below, so that a download that fails later is
                        // still reported to the server.
                        needToDownloadPacket = true;

                        if (updatesInfoAnswer.UpdaterUrls == null || updatesInfoAnswer.UpdaterUrls.Count == 0)
                        {
                            throw new Exception("No UpdaterUrls in server answer");
                        }

                        // The updater has to be stopped before its executable is replaced.
                        StopUpdaterService();

                        using (var stream = new MemoryStream())
                        {
                            var stopwatch = new Stopwatch();
                            stopwatch.Start();
                            if (DownloadPacket(stream, out var packetRetryAfter, out downloadUrl))
                            {
                                stopwatch.Stop();
                                downloadTimeSeconds = (int)(stopwatch.ElapsedMilliseconds / 1000);

                                // Carries the packet size in bytes, not a status code.
                                downloadRetCode = (int)stream.Length;
                                downloadHash = UpdateServerApi.CalculateSHA256Hash(stream);

                                UpdateVersion(stream);
                            }
                            else
                            {
                                // The server's requested delay replaces the five-minute default.
                                // Setting errorText also drops the token.
                                retryAfter = packetRetryAfter;
                                var datetime = DateTime.UtcNow + retryAfter;
                                errorText = string.Format("Download packet postponed to {0} {1}", datetime, datetime.Kind);

                                AgentGlobal.Log?.AddLine(errorText, "main");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorText = ex.ToString();
                // Cut to 1000 characters before it goes into the report.
                const int MaxErrorSize = 1000;
                if (errorText.Length > MaxErrorSize)
                {
                    errorText = errorText.Substring(0, MaxErrorSize);
                }

                AgentGlobal.Log?.PublishError(ex, true, "updt");
            }

            // Reports success (null errorText) or failure, but only when a newer version was seen
            // and an answer exists.
            if (needToDownloadPacket && updatesInfoAnswer != null)
            {
                try
                {
                    AgentGlobal.Log?.AddLine("Sending report to server", "updt");

                    UpdateServerApi.ReportDownloadResult(AgentGlobal.DeviceIdentifier,
                                            downloadTimeSeconds,
                                            downloadUrl,
                                            errorText,
                                            downloadRetCode,
                                            downloadHash);
                }
                catch (Exception ex)
                {
                    AgentGlobal.Log?.PublishError(ex, true, "updt");
                }
            }

            if (!string.IsNullOrEmpty(errorText))
            {
                UpdateServerApi.AuthToken = null;
            }

            // Local time, matching the DateTime.Now comparisons in DoProcess.
            processVersionTime = DateTime.Now + retryAfter;
        }

        private void CheckUpdaterService()
        {
            // True only when the service had to be started or resumed. Timeouts and a missing
            // service throw to CheckRunning.
            if (UpdateUtils.StartService(UpdaterServiceName) == true)
            {
                AgentGlobal.Log?.AddLine("Updater service was run", "updt");
            }
        }

        private void CheckRunning()
        {
            // Checks every 30 s, or every 60 s after a failure.
            var retryAfter = TimeSpan.FromSeconds(30);

            try
            {
                CheckUpdaterService();
            }
            catch (Exception ex)
            {
                AgentGlobal.Log?.PublishError(ex, true, "updt");
                retryAfter = TimeSpan.FromSeconds(60);
            }

            checkRunningTime = DateTime.Now + retryAfter;
        }

        private void DoProcess()
        {
            for (;;)
            {
                // Checked first, so an uninstall ends the whole process, not just this thread,
                // within about 100 ms.
                if (SignalFile.Check("uninstall.signal"))
                {
                    AgentGlobal.Log?.AddLine("Uninstall in process. Terminating...", "updt");
                    Environment.Exit(0);
                }

                if (DateTime.Now >= processVersionTime)
                {
                    ProcessVersion();
                }

                if (DateTime.Now >= checkRunningTime)
                {
                    CheckRunning();
                }

                Thread.Sleep(100);
            }
        }
    }
}
