using System;
using System.IO;
using System.Net;
using System.Text;
using Entities;
using Newtonsoft.Json;

namespace AFAgentServiceCommon.Exchange
{
    /// <summary>
    /// The web response attached to the WebException that a failed request throws: the status
    /// code and the Retry-After seconds (0 when the server sent none).
    /// </summary>
    public class AgentWebResponse : WebResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public int RetryAfter { get; set; }
    }

    /// <summary>
    /// The backend's HTTP JSON client: every request is a POST of the JSON body, with the Bearer
    /// token and the device id when known, and the JSON answer is parsed into the result type.
    /// </summary>
    public class ServerExchange
    {
        private string baseUrl;

        public ServerExchange(string baseUrl)
        {
            this.baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        public string AuthToken { get; set; }
        public int DeviceId { get; set; }
        public string AgentVersion { get; set; }
        public bool LogHttp { get; set; }
        public Action<string> OnAddLogLine { get; set; }

        public T SendJsonRequest<T>(string relativeUrl, object body)
        {
            string url = baseUrl + relativeUrl;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.Timeout = 120000;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            if (!String.IsNullOrEmpty(AuthToken))
                request.Headers.Add("Authorization", "Bearer " + AuthToken);
            if (DeviceId > 0)
                request.Headers.Add("X-DeviceId", DeviceId.ToString());
            if (!String.IsNullOrEmpty(AgentVersion))
                request.Headers.Add("X-AgentVersion", AgentVersion);

            string requestText = JsonConvert.SerializeObject(body ?? new AgentEmptyEntity());
            byte[] bytes = Encoding.UTF8.GetBytes(requestText);
            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(bytes, 0, bytes.Length);

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string responseText = ReadText(response);
                    Log(url, requestText, responseText);
                    return JsonConvert.DeserializeObject<T>(responseText);
                }
            }
            catch (WebException exception)
            {
                HttpWebResponse response = exception.Response as HttpWebResponse;
                string responseText = response != null ? ReadText(response) : "";
                if (String.IsNullOrEmpty(responseText))
                    responseText = exception.Message ?? "";
                // Server error text is cut to 150 characters so an error page does not flood the
                // message.
                if (responseText.Length > 150)
                    responseText = responseText.Substring(0, 150);
                Log(url, requestText, responseText);

                var agentResponse = new AgentWebResponse { StatusCode = response != null ? response.StatusCode : 0 };
                int retryAfter;
                if (response != null && Int32.TryParse(response.Headers["Retry-After"], out retryAfter))
                    agentResponse.RetryAfter = retryAfter;
                throw new WebException($"WebException. Status: {agentResponse.StatusCode}, Message: {responseText}", null,
                    exception.Status, agentResponse);
            }
        }

        private static string ReadText(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private void Log(string url, string requestText, string responseText)
        {
            if (!LogHttp || OnAddLogLine == null)
                return;
            // Login bodies hold credentials and tokens: they are masked.
            if (url.Contains("api/Login/"))
            {
                requestText = "***";
                responseText = "***";
            }
            string msg = $"DEBUG. Request to {url}\r\nBody:\r\n{requestText}\r\nResponse:\r\n{responseText}";
            OnAddLogLine(msg.Length > 10000 ? msg.Substring(0, 10000) : msg);
        }
    }
}
