// Stand-in for the device registry server. It serves the two calls that SellOutManager.AddDevice
// makes, registration (POST /api/v1/device) and heartbeat (PUT /api/v1/device/heartbeat), checks
// their Authorization header and keeps its devices, heartbeats and one-use access tokens in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using TalroZa.SellOut;

namespace RegistryServer
{
    public class DeviceRegistryServer
    {
        // The server's own copy of the credentials that SellOutInfo holds.
        private const string ServerId = "YOUR_SERVER_ID";
        private const string ServerSecret = "YOUR_SERVER_SECRET";

        private readonly HttpListener listener = new HttpListener();
        private readonly string cycle, timeRangeFrom, timeRangeTo;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        /// <summary>Registered devices: uniqueNumber to the deviceVO they sent.</summary>
        public readonly Dictionary<string, XElement> Devices = new Dictionary<string, XElement>();
        /// <summary>uniqueNumber of each heartbeat received, in order.</summary>
        public readonly List<string> Heartbeats = new List<string>();
        /// <summary>One line per request: method, path, consumer_id and the answer's code.</summary>
        public readonly List<string> Lines = new List<string>();

        public string Prefix { get; }

        public DeviceRegistryServer(int port, string cycle, string timeRangeFrom, string timeRangeTo)
        {
            Prefix = "http://127.0.0.1:" + port + "/";
            this.cycle = cycle;
            this.timeRangeFrom = timeRangeFrom;
            this.timeRangeTo = timeRangeTo;
            listener.Prefixes.Add(Prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    lock (this) { Handle(context); }
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Dictionary<string, string> auth = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(request.Headers["Authorization"] ?? "", "(\\w+)=\"([^\"]*)\""))
            {
                auth[m.Groups[1].Value] = m.Groups[2].Value;
            }
            auth.TryGetValue("consumer_id", out string consumerId);
            auth.TryGetValue("access_token", out string token);
            auth.TryGetValue("signature", out string signature);

            string code = Answer(context.Response, request.HttpMethod, path, body, consumerId, token, signature);
            string line = request.HttpMethod + " " + path + " consumer_id=" + consumerId + " -> " + code;
            Lines.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>
        /// Writes the answer and returns its code, "0" for a deviceHeartbeatConfVO.
        /// </summary>
        private string Answer(HttpListenerResponse response, string method, string path, string body, string consumerId, string token, string signature)
        {
            bool register = method == "POST" && path == "/api/v1/device";
            bool heartbeat = method == "PUT" && path == "/api/v1/device/heartbeat";
            if (!register && !heartbeat) { return Error(response, 400, "DIR_1100", "Bad request."); }

            XElement deviceVO;
            try { deviceVO = XElement.Parse(body); }
            catch (Exception) { return Error(response, 400, "DIR_5500", "Parsing error."); }
            if (deviceVO.Name != "deviceVO") { return Error(response, 400, "DIR_5500", "Parsing error."); }

            string uniqueNumber = (string)deviceVO.Element("uniqueNumber");
            if (string.IsNullOrEmpty(consumerId) || consumerId != uniqueNumber) { return Error(response, 400, "AUTH_1100", "Invalid device_id value"); }

            if (signature != SellOutSecuUtil.GetSignature(ServerId, ServerSecret, consumerId, path, body, token)) { return Error(response, 401, "AUTH_2000", "Invalid access_token"); }

            if (token == null || !tokens.TryGetValue(token, out string owner) || owner != consumerId)
            {
                string newToken = Guid.NewGuid().ToString("N");
                tokens[newToken] = consumerId;
                response.Headers["access_token"] = newToken;
                return Error(response, 401, "AUTH_2001", "Expired access_token");
            }
            tokens.Remove(token);

            if (register) { Devices[consumerId] = deviceVO; }
            else if (Devices.ContainsKey(consumerId)) { Heartbeats.Add(consumerId); }
            else { return Error(response, 404, "AUTH_2100", "Not found consumer_id data"); }

            Write(response, 200, new XElement("deviceHeartbeatConfVO",
                new XElement("cycle", cycle), new XElement("timeRangeFrom", timeRangeFrom), new XElement("timeRangeTo", timeRangeTo)));
            return "0";
        }

        private string Error(HttpListenerResponse response, int status, string code, string message)
        {
            Write(response, status, new XElement("errorVO", new XElement("code", code), new XElement("message", message)));
            return code;
        }

        private void Write(HttpListenerResponse response, int status, XElement content)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content.ToString());
            response.StatusCode = status;
            response.ContentType = "application/xml";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
