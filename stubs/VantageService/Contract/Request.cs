// Stand-in for the Vantage service SDK's contract request: what a client sends to the add-in owning a contract.
namespace Evritra.VantageService.Utilities.Contract
{
    public class Request
    {
        public string Contract { get; set; }
        public string Command { get; set; }
        public string Payload { get; set; }
        /// <summary>Process id of the client that sent the request.</summary>
        public uint CallerPid { get; set; }
        public string ClientId { get; set; }
    }
}
