using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AFAgentServiceCommon.Exchange;
using Entities;
using Xunit;

namespace Security.Tests
{
    public class ServerExchangeTests
    {
        /// <summary>
        /// Answers one request on a free local port with the given status, headers and body, and
        /// hands back the request's Authorization header and body.
        /// </summary>
        private static Task<string[]> AnswerOnce(out string url, int status, string body, string retryAfter = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return Task.Run(() =>
            {
                var context = listener.GetContext();
                string requestBody = new StreamReader(context.Request.InputStream).ReadToEnd();
                string auth = context.Request.Headers["Authorization"];
                context.Response.StatusCode = status;
                context.Response.KeepAlive = false;
                if (retryAfter != null)
                    context.Response.AddHeader("Retry-After", retryAfter);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.KeepAlive = false;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                listener.Stop();
                return new[] { auth, requestBody };
            });
        }

        [Fact]
        public void JsonAnswerIsParsedAndTokenSent()
        {
            var served = AnswerOnce(out string url, 200, "{\"Token\":\"t-1\",\"AccessToken\":\"a-1\"}");
            var exchange = new ServerExchange(url) { AuthToken = "secret" };

            var answer = exchange.SendJsonRequest<AgentV2TokenResponse>("api/Login/token/byAgentKey",
                new AgentTokenByKeyRequest { AgentKey = "K-1" });

            Assert.Equal("t-1", answer.Token);
            Assert.Equal("Bearer secret", served.Result[0]);
            Assert.Contains("\"AgentKey\":\"K-1\"", served.Result[1]);
        }

        [Fact]
        public void QueueDeclineCarriesStatusAndRetryAfter()
        {
            var served = AnswerOnce(out string url, 429, "busy", "37");
            var exchange = new ServerExchange(url);

            var ex = Assert.Throws<WebException>(() => exchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/ping", null));

            var response = Assert.IsType<AgentWebResponse>(ex.Response);
            Assert.Equal((HttpStatusCode)429, response.StatusCode);
            Assert.Equal(37, response.RetryAfter);
            Assert.Contains("busy", ex.Message);
            Assert.Equal("{}", served.Result[1]);
        }
    }
}
