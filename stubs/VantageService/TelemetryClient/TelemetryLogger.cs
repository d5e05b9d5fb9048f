// Stand-in for the Vantage service SDK's telemetry client: appends each event as a JSON line to
// Telemetry\<component>.jsonl under the service's configuration root (nothing is sent anywhere).
using System;
using System.IO;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.TelemetryClient
{
    public class TelemetryLogger
    {
        private readonly string _component;
        private readonly string _version;
        private readonly string _appId;

        public TelemetryLogger(string component, string version, string appId)
        {
            _component = component;
            _version = version;
            _appId = appId;
        }

        public void LogEvent(string name, object data)
        {
            string file = Path.Combine(VantageConfigUtil.ServiceConfigRoot, "Telemetry", _component + ".jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string line = JsonConvert.SerializeObject(new { Time = DateTime.UtcNow, AppId = _appId, Component = _component, Version = _version, Name = name, Data = data });
            lock (this)
                File.AppendAllText(file, line + Environment.NewLine);
        }
    }
}
