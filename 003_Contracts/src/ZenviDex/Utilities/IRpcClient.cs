namespace Evritra.Vantage.SystemUpdateAddin.Utilities.RpcClients
{
    public interface IRpcClient
    {
        string MakeRequest(string request);
    }
}
