// Stand-in for the Vantage service SDK's JsonLogic filters (Evritra.VantageService.Utilities.Jsonlogic):
// evaluates a JsonLogic rule with JsonLogic.Net against this device's data.
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using JsonLogic.Net;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    public class LogicProcessor
    {
        private readonly JsonLogicEvaluator _evaluator = new JsonLogicEvaluator(EvaluateOperators.Default);

        public object Evaluate(JToken rule, IEvritraFilterDataProvidor data) => _evaluator.Apply(rule, data?.Data);
    }

    public static class LogicResultExtensions
    {
        public static bool IsTruthy(this object value) => ObjectExtensions.IsTruthy(value);
    }
}

namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    using Evritra.VantageService.Utilities.DeviceInformation;

    public interface IEvritraFilterDataProvidor
    {
        /// <summary>The data a rule's "var" reads.</summary>
        JObject Data { get; }
    }

    /// <summary>This device's data: Smbios, Os and Processor, as the rules name them.</summary>
    public class DefaultFilterData : IEvritraFilterDataProvidor
    {
        public JObject Data => new JObject
        {
            ["Smbios"] = JObject.FromObject(Device.Smbios),
            ["Os"] = JObject.FromObject(Device.Os),
            ["Processor"] = JObject.FromObject(Device.Processor)
        };
    }
}
