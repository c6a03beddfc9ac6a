/*
 * Gathers device facts and reports them to the server only when they change. The facts are the
 * filter table printed by running "fltmc filters", the system and user names, the agent assembly
 * version and a .NET 4.5 flag. CheckAndSend drives the process. It loads the fltmc data once per
 * instance, refreshes the other fields, folds everything into an XOR checksum and compares that
 * with the value stored in UserSettings. A differing checksum, or the server's ResyncKey flag,
 * triggers a send, and the new checksum is stored only when it differed. In offline mode all of
 * this is skipped.
 */
using DalneVia.Common;
using Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DalneVia.Helpers
{
	public class DeviceInfoSender
	{
		public string FltmcText { get; private set; }
		public List<AgentFltmcItem> FltmcItems { get; private set; }
		public string SystemName { get; private set; }
		public string SystemUserName { get; private set; }
		public string AgentVersion { get; private set; }
		public bool IsNet45 { get; private set; }

		public DeviceInfoSender()
		{
			FltmcText = "";
			FltmcItems = new List<AgentFltmcItem>();
			SystemName = "";
			SystemUserName = "";
			AgentVersion = "";
			IsNet45 = false;
		}

		void ExecuteFltmc()
		{
			ProcessStartInfo pci = new ProcessStartInfo();
			pci.CreateNoWindow = false;
			pci.UseShellExecute = false;
			pci.FileName = "fltmc";
			pci.Arguments = "filters";
			pci.WindowStyle = ProcessWindowStyle.Hidden;
			pci.RedirectStandardOutput = true;
			using (Process p = Process.Start(pci))
			{
				// Output is read to the end before WaitForExit, so the child cannot stall on a
				// full output pipe while the parent waits.
				FltmcText = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
			}
		}

		void ParseText()
		{
			List<string> lines = FltmcText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
			if (lines.Count >= 2)
			{
				// The first two non-empty lines are dropped as the table header; with fewer than
				// two lines nothing is removed and each line is parsed.
				lines.RemoveRange(0, 2);
			}
			foreach (string lin in lines)
			{
				List<string> item = lin.Split(new[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries).ToList();
				// Check item
				if (item.Count >= 4)
				{
					AgentFltmcItem fltmc = new AgentFltmcItem();
					fltmc.DriverName = item[0];
					if (int.TryParse(item[1], out int num1))
					{
						fltmc.NumInstances = num1;
					}
					var nfi = new NumberFormatInfo();
					nfi.NumberDecimalSeparator = ".";
					// A comma is turned into a dot and parsed with a dot separator, so "385,100"
					// and "385.100" both give 385.1 whatever the current culture.
					if (double.TryParse(item[2].Replace(',', '.'), NumberStyles.Any, nfi, out double num2))
					{
						fltmc.Altitude = num2;
					}
					if (int.TryParse(item[3], out int num3))
					{
						fltmc.Frame = num3;
					}
					FltmcItems.Add(fltmc);
				}
			}
		}



		public void LoadFltmcData()
		{
			// Clearing first keeps a repeated load from appending duplicate rows; a failure is
			// logged and not rethrown.
			FltmcItems.Clear();
			try
			{
				ExecuteFltmc();
				ParseText();
			}
			catch (Exception ex)
			{
				AgentGlobal.Log.PublishError(ex, true, "main");
			}
		}

		void LoadOtherData()
		{
			SystemName = OtherFunc.GetSystemName();
			SystemUserName = AgentGlobal.SystemUserName;
			AgentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			IsNet45 = OtherFunc.IsNet45();
		}

		int CalculateCheckSumm()
		{
			// Device fltmc info
			int result = SystemName.GetHashCode() ^ (SystemUserName ?? "").GetHashCode() ^ AgentVersion.GetHashCode() ^ IsNet45.GetHashCode() ^ FltmcItems.Count.GetHashCode();
			foreach (AgentFltmcItem item in FltmcItems)
			{
				result ^= item.GetHashCode();
			}
			return result;
		}

		int? LoadDatabaseCheckSumm(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
		{
			using (SqlCePooledCommand cmd = new SqlCePooledCommand("select DeviceInfoCheckSumm from UserSettings", connection, transaction))
			{
				using (SQLiteDataReader dr = cmd.ExecuteReader())
				{
					if (dr.Read())
					{
						return SQLLiteHelper.GetFieldNullableValue<int>(dr["DeviceInfoCheckSumm"]);
					}
					else
					{
						// A missing UserSettings row yields null, which never equals the computed
						// int, so a send follows.
						return null;
					}
				}
			}
		}

		void SaveDatabaseCheckSumm(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int checkSumm)
		{
			using (SqlCePooledCommand cmd = new SqlCePooledCommand("update UserSettings set   DeviceInfoCheckSumm=@CheckSumm", connection, transaction))
			{
				cmd.SetParamValue("@CheckSumm", checkSumm);
				cmd.ExecuteNonQuery();
			}
		}

		void SendData()
		{
			object tag = new object();
			AgentGlobal.Log.AddIterationOperLine(tag, false, "Sending device information ....", "cntn");
			ServerApi.SendDeviceInfo(new AgentSendDeviceInfoRequest
			{
				DeviceId = ServerApi.DeviceId,
				SystemName = SystemName,
				SystemUserName = SystemUserName,
				AgentVersion = AgentVersion,
				IsNet45 = IsNet45,
				DeviceFilterDrivers = FltmcItems,
				ResetResyncKey = ServerApi.ResyncKey
			});
			AgentGlobal.Log.AddIterationOperLine(tag, true, "Sending device information Ok", "cntn");
		}



		public void CheckAndSend()
		{
			if (AgentGlobal.OfflineMode)
			{
				return;
			}
			if (string.IsNullOrEmpty(FltmcText))
			{
				// The output is cached in FltmcText, so the external command runs again only while
				// earlier output was empty.
				LoadFltmcData();
			}
			LoadOtherData();
			int checkSumm = CalculateCheckSumm();
			// Load from db
			int? currentChkSumm;
			// The same pooled connection serves the read and the later write, each in its own
			// short transaction.
			SqlCePooledConnection connection = SqlCePool.GetConnection();
			using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				currentChkSumm = LoadDatabaseCheckSumm(connection, transaction);
				transaction.Commit();
			}
			// ResyncKey forces a send even when nothing changed; in that case the stored checksum
			// is left as it is.
			if (checkSumm != currentChkSumm || ServerApi.ResyncKey)
			{
				// Send info
				SendData();
				if (checkSumm != currentChkSumm)
				{
					using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
					{
						SaveDatabaseCheckSumm(connection, transaction, checkSumm);
						transaction.Commit();
					}
				}
			}
		}

	}
}
