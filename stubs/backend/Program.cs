// Stand-in for the Security HTTP backend, a server that commands other machines and is not
// rebuilt here. It listens on 127.0.0.1 at the port given on its command line, answers the
// endpoints the programs call from the data file beside it (backend.json), and appends every
// body posted to it to posted/<endpoint>.jsonl so a run can be read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: mono Backend.exe <port> [data file] [posted folder]");
                return;
            }
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend.json");
            string postedFolder = args.Length > 2 ? args[2] : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "posted");
            new BackendServer(JObject.Parse(File.ReadAllText(dataFile)), postedFolder).Run(int.Parse(args[0]));
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EndpointAttribute : Attribute
    {
        public EndpointAttribute(string path) { Path = path; }
        public string Path { get; }
    }

    /// <summary>
    /// The endpoints are the methods marked [Endpoint], each job's in its own file of this partial class.
    /// </summary>
    public partial class BackendServer
    {
        protected readonly JObject data;

        public JObject Data { get { return data; } }

        public string PostedFolder { get { return postedFolder; } }
        private readonly string postedFolder;
        private readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Func<JObject, JObject, object>> handlers;

        public class ValidationException : Exception
        {
            public ValidationException(string message) : base(message) { }
        }

        public BackendServer(JObject data, string postedFolder)
        {
            this.data = data;
            this.postedFolder = postedFolder;
            Directory.CreateDirectory(postedFolder);
            // Each endpoint method gets the posted body and the tenant of the Bearer token (null when none).
            handlers = new Dictionary<string, Func<JObject, JObject, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                foreach (EndpointAttribute endpoint in method.GetCustomAttributes(typeof(EndpointAttribute), false))
                    handlers[endpoint.Path] = (Func<JObject, JObject, object>)Delegate.CreateDelegate(typeof(Func<JObject, JObject, object>), this, method);
        }

        [Endpoint("api/Login/token/byAgentKey")]
        private object TokenByAgentKey(JObject body, JObject tenant)
        {
            return Token(Tenants.FirstOrDefault(t => SameKey(t["AgentKey"], body["AgentKey"])));
        }

        [Endpoint("api/Login/token/byTempKey")]
        private object TokenByTempKey(JObject body, JObject tenant)
        {
            var tempKey = ((JArray)data["TempKeys"]).FirstOrDefault(k => SameKey(k["TempKey"], body["TempKey"]));
            return Token(tempKey == null ? null : Tenants.FirstOrDefault(t => (int)t["Id"] == (int)tempKey["TenantId"]));
        }

        private IEnumerable<JObject> Tenants
        {
            get { return ((JArray)data["Tenants"]).Cast<JObject>(); }
        }

        private static bool SameKey(JToken a, JToken b)
        {
            return a != null && b != null && string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
        }

        private object Token(JObject tenant)
        {
            if (tenant == null)
                return new { Token = "", AccessToken = "" };
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = tenant;
            return new { Token = token, AccessToken = token };
        }

        [Endpoint("api/Agent/setupCustomerWhileAgentInstallation")]
        private object SetupCustomer(JObject body, JObject caller)
        {
            if (!((JArray)data["PartnerKeys"]).Any(k => SameKey(k, body["PartnerKey"])))
                throw new ValidationException("Partner key is not valid");
            string name = (string)body["Name"];
            if (string.IsNullOrWhiteSpace(name))
                throw new ValidationException("Customer name is empty");
            var tenant = Tenants.FirstOrDefault(t => string.Equals((string)t["Name"], name, StringComparison.OrdinalIgnoreCase));
            if (tenant == null)
            {
                tenant = new JObject
                {
                    ["Id"] = Tenants.Max(t => (int)t["Id"]) + 1,
                    ["Name"] = name,
                    ["EncryptionKey"] = Guid.NewGuid().ToString("N"),
                    ["AgentKey"] = Guid.NewGuid().ToString("D").ToUpper(),
                    ["UninstallKey"] = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(),
                    ["SubscriptionType"] = body["SubscriptionType"]
                };
                ((JArray)data["Tenants"]).Add(tenant);
            }
            return new { AgentKey = (string)tenant["AgentKey"] };
        }

        public void Run(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"backend stand-in listening on http://127.0.0.1:{port}/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            string text;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            int status = 200;
            string answer;
            byte[] file = null;
            Action<HttpListenerContext> reply = null;
            lock (data)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} POST {path}");
                File.AppendAllText(Path.Combine(postedFolder, path.Replace('/', '_') + ".jsonl"),
                    text.Replace("\r", "").Replace("\n", " ") + Environment.NewLine);
                try
                {
                    Func<JObject, JObject, object> handler;
                    if (!handlers.TryGetValue(path, out handler))
                    {
                        status = 404;
                        answer = JsonConvert.SerializeObject(new { Message = "No endpoint " + path });
                    }
                    else
                    {
                        JObject tenant = null;
                        string auth = context.Request.Headers["Authorization"];
                        if (auth != null && auth.StartsWith("Bearer "))
                            tokens.TryGetValue(auth.Substring(7), out tenant);
                        JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                        foreach (string key in context.Request.QueryString.AllKeys)
                            body[key] = context.Request.QueryString[key];
                        object result = handler(body, tenant);
                        file = result as byte[];
                        reply = result as Action<HttpListenerContext>;
                        answer = file != null || reply != null ? null : JsonConvert.SerializeObject(result);
                    }
                }
                catch (ValidationException ex)
                {
                    status = 400;
                    answer = JsonConvert.SerializeObject(new { validationErrors = new[] { ex.Message } });
                }
                catch (Exception ex)
                {
                    status = 500;
                    answer = JsonConvert.SerializeObject(new { Message = ex.Message });
                }
            }
            if (reply != null)
            {
                reply(context);
                return;
            }
            byte[] bytes = file ?? Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            // Mono's listener drops a kept-alive connection idle for 15 s, the period of the agent's upload timer.
            context.Response.KeepAlive = false;
            context.Response.ContentType = file != null ? "application/octet-stream" : "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
