// Stand-in for the Vantage service SDK's contract response and its codes.
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    public enum ResponseType
    {
        RESPONSE,
        Failure,
        SYSTEMUPDATE,
        HorizonContract,
        immediate,
        Sync,
        Echo
    }

    public enum ResponseError
    {
        ECNoError = 0,
        ECException = 1
    }

    public class Response
    {
        public enum ProcessExitResponse
        {
            Success = 0,
            IdleEventProcessNotInWhiteListOrNotRunning = 1
        }

        public int ErrorCode { get; set; }
        public string ErrorDesc { get; set; }
        public string Payload { get; set; }
        public ResponseType Type { get; set; }
        public int Percentage { get; set; }

        public string ToIntentedJson() => JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    public class CheckStatusResult<T>
    {
        public CheckStatusResult(T result) => Result = result;

        public T Result { get; set; }
    }
}
