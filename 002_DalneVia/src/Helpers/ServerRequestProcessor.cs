/*
 * Fetches pending requests from the server, runs each through an executor chosen by its request
 * type, and sends the collected results back. All executors share one pooled connection and one
 * ReadCommitted transaction, which is committed once after the loop. Before sending, each result's
 * text is replaced by a zip archive of that text.
 */
using DalneVia.Common;
using TaldaLin;
using Entities;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace DalneVia.Helpers
{
    ///<summary>Класс отрабатывает запросы к агенту с сервера</summary> 
    public class ServerRequestProcessor
    {
        /// <summary>
        /// Returns null for any request type not listed, and Execute then skips that request. The
        /// request is attached to the executor before it is returned.
        /// </summary>
        private BaseServerRequestExecutor CreateExecutor(AgentServerRequest request)
        {
            BaseServerRequestExecutor executor = null;
            switch (request.RequestType)
            {
                case EServerRequestType.SQL: executor = new SQLRequestExecutor(); break;
                case EServerRequestType.LocalFile: executor = new FileInfoRequestExecutor(); break;
                case EServerRequestType.EncryptionState: executor = new EncryptionStateRequestExecutor(); break;
                case EServerRequestType.Registry: executor = new RegistryRequestExecutor(); break;
                case EServerRequestType.ActiveDirectory: executor = new ActiveDirectoryRequestExecutor(); break;
            }
            if (executor != null)
                executor.Request = request;
            return executor;
        }

        /// <summary>
        /// Builds an in-memory zip archive with a single entry named "body" and Zip64 turned off.
        /// The writer is flushed first so all the text reaches the entry, and Finish writes the
        /// archive's closing records before the bytes are copied out.
        /// </summary>
        private byte [] ZipResultText(string text)
        {
            byte[] buffer;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (ZipOutputStream zipStream = new ZipOutputStream(memoryStream))
                {
                    zipStream.UseZip64 = UseZip64.Off;
                    zipStream.PutNextEntry(new ZipEntry("body"));
                    using (StreamWriter sw = new StreamWriter(zipStream))
                    {
                        sw.Write(text);
                        sw.Flush();
                        zipStream.Finish();
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        buffer = memoryStream.ToArray();
                    }
                }
            }
            return buffer;
        }

        /// <summary>
        /// Changes the given result objects in place: Text is compressed into Data and then
        /// cleared, so only the compressed form is sent.
        /// </summary>
        private void SendResults(List<AgentServerRequestResult> results)
        {
            AgentServerRequestResultRequest request = new AgentServerRequestResultRequest() { Results = results };
            foreach (AgentServerRequestResult result in request.Results)
            {
                result.Data = ZipResultText(result.Text);
                result.Text = null;
            }
            ServerApi.SendServerRequestsResult(request);
        }

        /// <summary>Заправшивает у сервера запросы и исполняет их</summary>
        public void Execute()
        {
            // In offline mode the server is not contacted at all.
            if (AgentGlobal.OfflineMode)
                return;
            List<AgentServerRequestResult> results = new List<AgentServerRequestResult>();
            List<AgentServerRequest> requests = ServerApi.GetServerRequests();
            // An empty request list returns before logging or opening a transaction.
            if (requests.Count == 0)
                return;
            AgentGlobal.Log.AddIterationOperLine(this, false, "Executing server requests...", "main");
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentServerRequest request in requests)
                {
                    BaseServerRequestExecutor executor = CreateExecutor(request);
                    if (executor != null)
                    {
                        executor.Connection = connection;
                        executor.Transaction = transaction;
                        executor.Execute();
                        // Executors that leave Result null add nothing, and results are sent only
                        // when at least one exists, after the transaction has been committed.
                        if (executor.Result != null)
                            results.Add(executor.Result);
                    }
                }
                transaction.Commit();
            }
            if (results.Count > 0)
                SendResults(results);
            AgentGlobal.Log.AddIterationOperLine(this, true, "Executing server requests Ok", "main");
        }
    }
}
