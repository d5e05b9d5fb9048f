/*
 * Forwards string requests to an RpcClient bound to a fixed identifier, passing null for the
 * call's two other arguments.
 */
using Evritra.Vantage.RpcClient;

namespace Evritra.Vantage.SystemUpdateAddin.Utilities.RpcClients
{
	public class SURpcClient : IRpcClient
	{
		private RpcClient.RpcClient _rpcClient;

		public SURpcClient()
		{
			_rpcClient = new RpcClient.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
		}

		public string MakeRequest(string request)
		{
			return _rpcClient.MakeRequest(request, null, null);
		}
	}
}
