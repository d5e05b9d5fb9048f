using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Program.Tests.CoreOffline;

namespace Program.Tests.Scan
{
    /// <summary>
    /// Serves the given files over HTTPS on 127.0.0.1 with a self-signed certificate for 127.0.0.1, which the current
    /// user trusts while the server runs (in Mono's store of trusted roots that its TLS reads, ~/.config/.mono/new-certs/Trust);
    /// counts the requests ("GET /a.xml").
    /// </summary>
    sealed class LocalHttpsServer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate;
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, int> Requests = new Dictionary<string, int>();
        public readonly string Url;

        public LocalHttpsServer()
        {
            certificate = TrustedSigner.SelfSigned("127.0.0.1", host: true);
            TrustedRoots("Import");
            listener.Start();
            Url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Imports the certificate into, or removes it from, the current user's trusted roots (Mono.Security's store).</summary>
        void TrustedRoots(string method)
        {
            const string monoSecurity = ", Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            object stores = Type.GetType("Mono.Security.X509.X509StoreManager" + monoSecurity, true).GetProperty("NewCurrentUser").GetValue(null);
            object roots = stores.GetType().GetProperty("TrustedRoot").GetValue(stores);
            object root = Activator.CreateInstance(Type.GetType("Mono.Security.X509.X509Certificate" + monoSecurity, true), certificate.RawData);
            roots.GetType().GetMethod(method, new[] { root.GetType() }).Invoke(roots, new[] { root });
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        void Answer(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    string[] request = reader.ReadLine().Split(' ');
                    while (reader.ReadLine().Length > 0) { }
                    string key = request[0] + " " + request[1];
                    lock (Requests) Requests[key] = Requests.TryGetValue(key, out int n) ? n + 1 : 1;
                    byte[] body;
                    bool found = Files.TryGetValue(request[1], out body);
                    byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: "
                        + (found ? body.Length : 0) + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    if (found && request[0] == "GET")
                        ssl.Write(body, 0, body.Length);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            listener.Stop();
            TrustedRoots("Remove");
        }
    }
}
