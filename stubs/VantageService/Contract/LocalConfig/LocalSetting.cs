// Stand-in for the Vantage service SDK's local-settings contract types (a component's key/value settings).
using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.Contract.LocalConfig
{
    public class LocalSetting
    {
        public string Component { get; set; }
        public string UserName { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class LocalSettings
    {
        public Dictionary<string, string> AllSettings { get; set; }
    }
}
