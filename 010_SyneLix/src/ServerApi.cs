using AFAgentServiceCommon.Exchange;
using Entities;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace SyneLix
{
    /// <summary>
    /// The updater's backend client, api/ClientUpdate/ under the app setting ServerURL. Each call
    /// names the device by the agent's e-mail or agent key and its device identifier; JSON calls go
    /// through ServerExchange, update packets and files come back as raw bytes.
    /// </summary>
    public static class ServerApi
    {
        private const string Controller = "api/ClientUpdate/";

        public static UpdaterLog Log { get; set; }

        public static string GetServerURL()
        {
            string url = ConfigurationManager.AppSettings["ServerURL"] ?? "";
            return url.EndsWith("/") ? url : url + "/";
        }

        public static void InitForHttps()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public static ClientUpdateDeviceDataResult GetDeviceData(string email, string agentKey, string deviceIdentifier, int updaterId, string deviceName, string agentVersion, string updaterVersion)
        {
            return Check(Send<ClientUpdateDeviceDataResult>("GetDeviceData", new
            {
                Email = email,
                AgentKey = agentKey,
                DeviceIdentifier = deviceIdentifier,
                UpdaterId = updaterId,
                DeviceName = deviceName,
                AgentVersion = agentVersion,
                UpdaterVersion = updaterVersion
            }));
        }

        public static string GetSpecial(string email, string agentKey, string deviceIdentifier)
        {
            return Send<string>("GetSpecial", new { Email = email, AgentKey = agentKey, DeviceIdentifier = deviceIdentifier }) ?? "";
        }

        public static Stream GetUpdatePacket(string email, string agentKey, string deviceIdentifier, Action<long, long> progress)
        {
            Stream packet = Download(Controller + "GetUpdatePacket", new { Email = email, AgentKey = agentKey, DeviceIdentifier = deviceIdentifier }, new MemoryStream(), progress, 131072);
            packet.Seek(0, SeekOrigin.Begin);
            return packet;
        }

        public static Stream GetServerFile(Stream stream, string name, string email, string agentKey, string deviceIdentifier, bool fromDebug, Action<long, long> progress, int bufferSize)
        {
            string query = "?name=" + Uri.EscapeDataString(name) + "&debug=" + (fromDebug ? "1" : "0");
            if (email != null || agentKey != null || deviceIdentifier != null)
            {
                query += "&email=" + Uri.EscapeDataString(email ?? "") + "&agentKey=" + Uri.EscapeDataString(agentKey ?? "") + "&deviceIdentifier=" + Uri.EscapeDataString(deviceIdentifier ?? "");
            }
            return Download(Controller + "GetFileEx" + query, null, stream, progress, bufferSize);
        }

        public static void SendUninstalled(string email, string agentKey, string deviceName)
        {
            Check(Send<ClientUpdateRequestResult>("SendUninstalled", new { Email = email, AgentKey = agentKey, DeviceName = deviceName }));
        }

        public static void SendLogToServer(string email, string agentKey, string deviceIdentifier, string fileName, byte[] content)
        {
            Check(Send<ClientUpdateRequestResult>("SendLog", new { Email = email, AgentKey = agentKey, DeviceIdentifier = deviceIdentifier, FileName = fileName, Content = content }));
        }

        public static void RegisterDeviceException(string email, string agentKey, string deviceIdentifier, Exception exception)
        {
            Check(Send<ClientUpdateRequestResult>("RegisterDeviceException", new
            {
                Email = email,
                AgentKey = agentKey,
                DeviceIdentifier = deviceIdentifier,
                Message = exception.Message,
                StackTrace = exception.ToString()
            }));
        }

        private static T Send<T>(string method, object body)
        {
            return new ServerExchange(GetServerURL()).SendJsonRequest<T>(Controller + method, body);
        }

        private static T Check<T>(T result) where T : ClientUpdateRequestResult
        {
            if (result == null || !String.IsNullOrEmpty(result.ErrorMessage))
            {
                throw new Exception("Server error: " + (result == null ? "empty answer" : result.ErrorMessage));
            }
            return result;
        }

        private static Stream Download(string relativeUrl, object body, Stream destination, Action<long, long> progress, int bufferSize)
        {
            string url = GetServerURL() + relativeUrl;
            Log?.AddLine("Download " + url);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 120000;
            request.ReadWriteTimeout = 120000;
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (Stream source = response.GetResponseStream())
                {
                    byte[] buffer = new byte[bufferSize];
                    long current = 0;
                    int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destination.Write(buffer, 0, count);
                        current += count;
                        if (response.ContentLength > 0)
                        {
                            progress?.Invoke(current, response.ContentLength);
                        }
                    }
                }
            }
            return destination;
        }
    }
}
