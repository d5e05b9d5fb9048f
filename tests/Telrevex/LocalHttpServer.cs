using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Program.Tests.Telrevex
{
    /// <summary>
    /// Serves the given files over HTTP on 127.0.0.1 and counts the requests ("GET /a.xml"); a request for the rest of a
    /// file from a byte on ("Range: bytes=N-", N &gt; 0) gets that part (206).
    /// </summary>
    sealed class LocalHttpServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly IDictionary<string, byte[]> files;
        public readonly Dictionary<string, int> Requests = new Dictionary<string, int>();
        public readonly string Url;

        public LocalHttpServer(IDictionary<string, byte[]> files)
        {
            this.files = files;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string key = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                lock (Requests) Requests[key] = Requests.TryGetValue(key, out int n) ? n + 1 : 1;
                byte[] body;
                if (!files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                    context.Response.StatusCode = 404;
                else
                {
                    int from = 0;
                    string range = context.Request.Headers["Range"];
                    if (range != null && range.StartsWith("bytes=") && range.EndsWith("-") && int.TryParse(range.Substring(6, range.Length - 7), out from) && from > 0)
                    {
                        context.Response.StatusCode = 206;
                        context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                    }
                    context.Response.ContentLength64 = body.Length - from;
                    if (context.Request.HttpMethod == "GET")
                        context.Response.OutputStream.Write(body, from, body.Length - from);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
