// Stand-in for the HTTP backend (see Program.cs): the update server's versions for a signed-in
// agent, its updater packet and the agent's download report. "Updater" in the data file offers the
// versions and the packet's URLs (relative ones are on this server); the packet is the zip named by
// "UpdaterPacket" in the stand-in's folder (or a full path), served from the byte a Range header asks
// for; while "Busy" is above 0, a download answers 429 with Retry-After "RetryAfter" seconds instead
// and counts "Busy" down.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        private JObject Updater
        {
            get { return (JObject)data["Updater"]; }
        }

        private static Action<HttpListenerContext> Reply(int status, byte[] bytes, string contentType, Action<HttpListenerResponse> headers = null)
        {
            return context =>
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                headers?.Invoke(context.Response);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            };
        }

        [Endpoint("api/Updater/get-updates-info")]
        private object GetUpdatesInfo(JObject body, JObject tenant)
        {
            Signed(tenant);
            var updater = Updater;
            return (Action<HttpListenerContext>)(context =>
            {
                Func<string, JArray> urls = name => new JArray(updater[name].Select(u => new Uri(new Uri(context.Request.Url, "/"), (string)u).ToString()));
                var answer = new JObject
                {
                    ["AgentVersion"] = updater["AgentVersion"],
                    ["AgentUrls"] = urls("AgentUrls"),
                    ["UpdaterVersion"] = updater["UpdaterVersion"],
                    ["UpdaterUrls"] = urls("UpdaterUrls")
                };
                Reply(200, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)), "application/json; charset=utf-8")(context);
            });
        }

        [Endpoint("api/Updater/packet")]
        private object UpdaterPacket(JObject body, JObject tenant)
        {
            var updater = Updater;
            if ((int)updater["Busy"] > 0)
            {
                updater["Busy"] = (int)updater["Busy"] - 1;
                string retryAfter = (string)updater["RetryAfter"];
                return Reply(429, new byte[0], "application/octet-stream", response => response.AddHeader("Retry-After", retryAfter));
            }
            byte[] packet = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)updater["UpdaterPacket"]));
            return (Action<HttpListenerContext>)(context =>
            {
                string range = context.Request.Headers["Range"];
                if (range == null || !range.StartsWith("bytes="))
                {
                    Reply(200, packet, "application/zip")(context);
                    return;
                }
                int from = int.Parse(range.Substring("bytes=".Length).Split('-')[0]);
                Reply(206, packet.Skip(from).ToArray(), "application/zip",
                    response => response.AddHeader("Content-Range", $"bytes {from}-{packet.Length - 1}/{packet.Length}"))(context);
            });
        }

        [Endpoint("api/Updater/report-download-result")]
        private object ReportDownloadResult(JObject body, JObject tenant)
        {
            Signed(tenant);
            return new JObject();
        }
    }
}
