// Stand-in for the vendor's licence and logging service that ApiClient talks to. It is a licence
// server, so it holds no keys and refuses every one; it tells the time and keeps the logs posted
// to it. Bound to 127.0.0.1 on the port it is given; point the ApiServerUrl setting at it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace EcuSimulator.API
{
    public class ApiServerStandIn : IDisposable
    {
        private static readonly string[] LogPaths = { "hardware_movement_log", "hardware_update_log", "software_update_log", "simulator_hardware" };

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread listenerThread;

        /// <summary>
        /// The records posted to each log path, such as "hardware_movement_log", in arrival order.
        /// </summary>
        public Dictionary<string, List<JObject>> Records { get; } = new Dictionary<string, List<JObject>>();

        public ApiServerStandIn(int port)
        {
            foreach (string path in LogPaths) Records[path] = new List<JObject>();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listenerThread = new Thread(Listen) { IsBackground = true };
            listenerThread.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (path.Length == 2 && path[0] == "api" && path[1] == "date" && request.HttpMethod == "GET")
            {
                Write(response, 200, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
            }
            else if (path.Length == 3 && path[0] == "api" && path[1] == "simulator_key")
            {
                Write(response, 403, "\"This licence server accepts no key.\"");
            }
            else if (path.Length == 2 && path[0] == "api" && Records.ContainsKey(path[1]) && request.HttpMethod == "POST")
            {
                JObject record;
                try
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        record = JObject.Parse(reader.ReadToEnd());
                }
                catch (Exception)
                {
                    Write(response, 400, "\"The body is not a JSON object.\"");
                    return;
                }
                lock (Records) Records[path[1]].Add(record);
                Write(response, 201, record.ToString());
            }
            else
            {
                Write(response, 404, "\"Not found.\"");
            }
        }

        private static void Write(HttpListenerResponse response, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
