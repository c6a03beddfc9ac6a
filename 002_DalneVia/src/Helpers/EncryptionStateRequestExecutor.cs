/*
 * Answers a request that lists file paths, one per line, with a JSON array describing each file on
 * disk and in the DeviceFiles table. For each path it checks whether the file exists, asks the
 * encryption queue whether it is encrypted, then reads the matching row using the executor's
 * connection and transaction. Paths with no row keep the defaults.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using DalneVia.Common;
using Entities;

namespace DalneVia.Helpers
{
	public class EncryptionStateRequestExecutor : BaseServerRequestExecutor
	{

		/// <summary>
		/// Defaults mark missing data: a DatabaseId of -1 and a null DatabaseEncrypted mean no row
		/// was read, and RealEncrypted stays false when the file does not exist.
		/// </summary>
		[DebuggerDisplay("FileName={FileName}, RealExists={RealExists}, RealEncrypted={RealEncrypted}, DatabaseId={DatabaseId}, DatabaseEncrypted={DatabaseEncrypted}")]
		internal class EncryptionStateResult
		{
			public EncryptionStateResult()
			{
				this.FileName = "";
				this.RealExists = false;
				this.RealEncrypted = false;

				this.DatabaseId = -1;
				this.DatabaseEncrypted = null;
				this.Deleted = false;
				this.AmazonId = null;
				this.LastModified = DateTime.MinValue;
				this.ParseResult = EFileParseResult.Unknown;
				this.BrokenDescription = null;
			}

			public string FileName { get; set; }

			public bool RealExists { get; set; }

			public bool RealEncrypted { get; set; }

			public int DatabaseId { get; set; }

			public bool? DatabaseEncrypted { get; set; }

			public bool Deleted { get; set; }

			public string AmazonId { get; set; }

			public DateTime LastModified { get; set; }

			public EFileParseResult ParseResult { get; set; }

			public string BrokenDescription { get; set; }
		}

		private void ReadDatabase(String fileName, EncryptionStateResult result)
		{
			using (SqlCePooledCommand cmd = new SqlCePooledCommand(
				@"select Id, LastModified, AmazonId, Deleted, IsEncrypted, ParseResult, BrokenDescription 
				  from DeviceFiles 
				  where FileNameHash=@FileNameHash and FileName=@FileName", this.Connection, this.Transaction))
			{
				// The hash of the lowercased name narrows the search, and the exact FileName
				// comparison then requires the stored name to match case exactly.
				cmd.SetParamValue("@FileNameHash", fileName.ToLower().GetHashCode());
				cmd.SetParamValue("@FileName", fileName);

				using (SQLiteDataReader r = cmd.ExecuteReader())
				{
					// Only the first matching row is read; with no match, the result keeps its
					// constructor defaults.
					if (r.Read())
					{
						result.DatabaseId = (int)(long)r["Id"];
						result.DatabaseEncrypted = SQLLiteHelper.GetBoolFieldNullableValue(r["IsEncrypted"]);
						result.Deleted = (int)r["Deleted"] == 1;
						result.LastModified = (DateTime)r["LastModified"];
						result.AmazonId = (String)SQLLiteHelper.GetFieldNullableValue(r["AmazonId"]);
						result.ParseResult = (EFileParseResult)(int)r["ParseResult"];
						result.BrokenDescription = (String)SQLLiteHelper.GetFieldNullableValue(r["BrokenDescription"]);
					}
				}
			}
		}


		protected override string InternalExecute()
		{
			List<EncryptionStateResult> resultList = new List<EncryptionStateResult>();

			// Blank lines are dropped, but surrounding spaces are kept, and a repeated path yields
			// a repeated entry.
			foreach (string fileName in this.Request.Text.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				EncryptionStateResult result = new EncryptionStateResult();
				result.FileName = fileName;

				result.RealExists = FileUtils.Exists(fileName);
				if (result.RealExists)
				{
					List<int> x = new List<int>();
					result.RealEncrypted = AgentGlobal.EncryptionQueue.IsFileEncrypted(fileName, ref x);
				}
			
				ReadDatabase(fileName, result);

				resultList.Add(result);
			}
			

			// The output keeps request order, with one object per non-empty input line.
			return JsonConvert.SerializeObject(resultList, Newtonsoft.Json.Formatting.Indented);
		}

	}
}
