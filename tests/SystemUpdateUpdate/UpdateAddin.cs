using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.Vantage.SystemUpdateAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using Program.Tests.SystemUpdate;

namespace Program.Tests.SystemUpdateUpdate
{
    /// <summary>
    /// The System Update add-in started in the engine's own application domain (EngineDomain: the add-in and the engine
    /// start once per domain, on the machine the test set up), as the service starts it, with this test process among its
    /// trusted callers; requests go in as the example host sends them and their progress responses are kept.
    /// </summary>
    public class UpdateAddin : MarshalByRefObject
    {
        readonly List<string> progress = new List<string>();
        AddinEntry addin;
        Thread sending;
        string sent;

        /// <summary>Where Program.dll is installed (the engine's install folder).</summary>
        public string Installed() => Path.GetDirectoryName(typeof(AddinEntry).Assembly.Location);

        public void Start()
        {
            addin = SystemUpdateFixture.StartAddin();
        }

        /// <summary>The payload of the response to the command (its error code before it when not 0).</summary>
        public string Send(string command, string payload = "{}")
        {
            Response response = addin.HandleRequest(SystemUpdateFixture.Request(command, payload), p => { lock (progress) progress.Add(p.Payload); });
            return response.ErrorCode == 0 ? response.Payload : response.ErrorCode + " " + response.Payload;
        }

        /// <summary>The service tells the add-in of a device's arrival.</summary>
        public void DeviceArrived(string deviceName) => addin.OnDeviceChange(new Evritra.VantageService.Utilities.EventHub.EventArgs.DeviceChangeEventArgs
        {
            Trigger = Evritra.VantageService.Utilities.EventHub.EventArgs.DeviceNotificationTrigger.Arrival, DeviceName = deviceName
        });

        /// <summary>Sends the command on a thread of its own; Sent waits for its answer.</summary>
        public void SendAsync(string command, string payload)
        {
            sending = new Thread(() => sent = Send(command, payload));
            sending.Start();
        }

        public string Sent()
        {
            sending.Join();
            return sent;
        }

        public string[] Progress()
        {
            lock (progress)
                return progress.ToArray();
        }

        /// <summary>Waits for a progress response that matches the pattern.</summary>
        public void WaitForProgress(string pattern)
        {
            while (Array.FindIndex(Progress(), p => p != null && Regex.IsMatch(p, pattern)) < 0)
                Thread.Sleep(10);
        }

        /// <summary>The block size of a download from a local repository (the engine's setting; 8192 bytes by default).</summary>
        public void LocalRepositoryBlockSize(string bytes) => Tvsu.Environment.EnvironmentManager.Instance.LocalRepositoryBlockSize = bytes;
    }
}
