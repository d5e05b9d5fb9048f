using Newtonsoft.Json;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// An element of an XML package descriptor; ElementName is the name of its XML element.
    /// </summary>
    public interface IElement
    {
        string ElementName { get; }
    }

    /// <summary>
    /// A rule of the descriptor (DetectInstall, Dependencies, SeverityOverride): a logical rule (And, Or, Not)
    /// over its Rules, or a detection method (_Bios, _PnPID, ...) that the engine evaluates by its ElementName.
    /// Rules are (de)serialized to JSON with their concrete type by IRuleConverter.
    /// </summary>
    [JsonConverter(typeof(IRuleConverter))]
    public interface IRule : IElement
    {
        RuleType RuleType { get; }

        RuleList Rules { get; }
    }

    public enum RuleType
    {
        And,
        Or,
        Not,
        DetectionMethod
    }
}
