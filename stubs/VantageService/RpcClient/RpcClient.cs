// Stand-in for the Vantage service's RPC client (Evritra.Vantage.RpcClient): sends a request (JSON) to the
// service's RPC server named by its id and returns the response (JSON). The server is whoever hosts the
// add-ins in this process: it sets RpcClient.Server.
using System;
using System.Threading;

namespace Evritra.Vantage.RpcClient
{
    public class RpcClient
    {
        private readonly string _serverId;

        /// <summary>The in-process server: (server id, request, progress) -> response.</summary>
        public static Func<string, string, Action<string>, string> Server { get; set; }

        public RpcClient(string serverId) => _serverId = serverId;

        public string MakeRequest(string request, Action<string> progressCallback, CancellationToken? cancellationToken)
        {
            Func<string, string, Action<string>, string> server = Server;
            if (server == null)
                throw new InvalidOperationException("RPC server " + _serverId + " is not running.");
            cancellationToken?.ThrowIfCancellationRequested();
            return server(_serverId, request, progressCallback);
        }
    }
}
