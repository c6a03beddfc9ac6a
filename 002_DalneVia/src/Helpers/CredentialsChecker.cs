/*
 * Ties the local database to the current tenant and device by comparing them with the tenant id,
 * device name and label read from the Labels table. On a mismatch, a missing label or a hard
 * reset, CheckLabels wipes the local tables and then writes a new random label with the current
 * tenant and device. The check, the wipe and the relabel all run in one ReadCommitted transaction
 * on a pooled connection and are committed once. IsLabelsInvalid runs only the comparison and
 * writes nothing.
 */
using DalneVia.Common;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;

namespace DalneVia.Helpers
{
    public class CredentialsChecker
    {
        /// <summary>
        /// Reads at most one Labels row because of SingleRow, and returns the tenant id and device
        /// name through out parameters. When the table has no row, both stay null and an empty
        /// label comes back, which DoIsLabelsInvalid treats as invalid.
        /// </summary>
        private static string GetDatabaseLabel(SqlCePooledConnection connection, SqlCePooledTransaction transaction, out int? tenantId, out string deviceName)
        {
            // Out parameters must be assigned before any return, so they are set to null first and
            // stay null when no row is read.
            tenantId = null;
            deviceName = null;
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select ContentFileLabel,ContentFileTenantId,ContentFileDeviceName from Labels", connection, transaction))
            using (SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
            {
                if (reader.Read())
                {
                    // The tenant and device columns go through GetFieldNullableValue before the
                    // cast, while the label column is cast directly.
                    tenantId = (int?)SQLLiteHelper.GetFieldNullableValue(reader["ContentFileTenantId"]);
                    deviceName = (string)SQLLiteHelper.GetFieldNullableValue(reader["ContentFileDeviceName"]);
                    return (string)reader["ContentFileLabel"];
                }
            }
            return "";
        }

        /// <summary>
        /// Every delete runs in the caller's transaction, so the whole wipe is committed or dropped
        /// together with the caller's other work; nothing is committed here.
        /// </summary>
        public static void ClearDatabase(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from OnFlyEntries", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from ContentUploadQueue", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from ContentSearchQueue", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from ContentEntries", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from UploadQueue", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from EncryptionQueue", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from FailedCommitUploadQueue", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from DeviceFiles", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from ContentFilters", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from StatisticChannels", connection, transaction))
                command.ExecuteNonQuery();            
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from Rules", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from Folders", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from CloudSources", connection, transaction))
                command.ExecuteNonQuery();
            // CurrentState is emptied and then given one new row with a null LastScannedFile, so
            // after the wipe it holds exactly one row.
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from CurrentState", connection, transaction))
                command.ExecuteNonQuery();            
            using (SqlCePooledCommand command = new SqlCePooledCommand("INSERT INTO CurrentState(LastScannedFile) VALUES (null)", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from FolderRules", connection, transaction))
                command.ExecuteNonQuery();
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from EncryptionParams", connection, transaction))
                command.ExecuteNonQuery();            
        }

        /// <summary>
        /// Example: the stored tenant is 5 and the device is "12", and the current values are 5 and
        /// 12. Then 12.ToString() gives "12", both match, and a non-empty label returns false. A
        /// stored null tenant never equals an int, so an unlabelled database counts as invalid.
        /// </summary>
        private static bool DoIsLabelsInvalid(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int tenantId, int deviceId)
        {
            int? labytTenantId;
            string labytDeviceName;
            string label = GetDatabaseLabel(connection, transaction, out labytTenantId, out labytDeviceName);
            if ((labytTenantId != tenantId) || (labytDeviceName != deviceId.ToString()))
                return true;
            if (String.IsNullOrEmpty(label))
                return true;
            return false;
        }

        /// <summary>
        /// A hard reset skips the comparison entirely and forces the wipe.
        /// </summary>
        private static void DoCheckLabels(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int tenantId, int deviceId, bool hardReset)
        {
            bool invalid = hardReset;
            if (!invalid)
                invalid = DoIsLabelsInvalid(connection, transaction, tenantId, deviceId);
            if (invalid)
            {
                object Caller = new object();
                AgentGlobal.Log.AddIterationOperLine(Caller, false, "Clear local database...", "main");
                ClearDatabase(connection, transaction);
                AgentGlobal.Log.AddIterationOperLine(Caller, true, "Clear local database finished", "main");
            }
        }

        /// <summary>
        /// The update sets every Labels row to a new GUID plus the current tenant and device id (as
        /// text); it inserts nothing, so an empty Labels table stays empty. CheckLabels calls this
        /// after every check, so the label changes on each run even when no wipe happened.
        /// </summary>
        private static void DoCreateLabels(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int tenantId, int deviceId)
        {
            Guid guid = Guid.NewGuid();
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "update Labels set ContentFileLabel=@Label, ContentFileTenantId=@TenantId, ContentFileDeviceName=@DeviceName", connection, transaction))
            {
                command.Parameters.AddWithValue("@Label", guid.ToString());
                command.Parameters.AddWithValue("@TenantId", tenantId);
                command.Parameters.AddWithValue("@DeviceName", deviceId.ToString());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The Lucene folder under the application base directory is deleted on every call,
        /// whatever hardReset is, before the database is touched.
        /// </summary>
        public static void CheckLabels(bool hardReset)
        {
            if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Lucene"))
                Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "Lucene", true);
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                int tenantId = ServerApi.Settings.Tenant.Id;
                int deviceId = ServerApi.DeviceId;
                DoCheckLabels(connection, transaction, tenantId, deviceId, hardReset);
                DoCreateLabels(connection, transaction, tenantId, deviceId);
                // The commit comes only after both the optional wipe and the relabel, so both
                // become visible together. An exception before this point leaves the transaction
                // uncommitted.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs the same comparison as CheckLabels but only reads, so the transaction is never
        /// committed. It returns true on a tenant or device mismatch or a missing label.
        /// </summary>
        public static bool IsLabelsInvalid()
        {
            bool result = false;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                int tenantId = ServerApi.Settings.Tenant.Id;
                int deviceId = ServerApi.DeviceId;
                result = DoIsLabelsInvalid(connection, transaction, tenantId, deviceId);
            }
            return result;
        }
    }
}
