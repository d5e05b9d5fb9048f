using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Evritra.Vantage.SystemUpdateAddin.Entry;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Program.Tests.Engine;
using Xunit;

namespace Program.Tests.SystemUpdate
{
    /// <summary>
    /// The System Update add-in (ZenviDex) started once, as the service starts it: the example host serves the add-ins'
    /// RPC requests (the service's device filter among them), and the cloud's hypothesis settings name the test's caller
    /// program among the processes allowed to call the add-in (SupportSystemUpdateProcList), the way the service widens
    /// the add-in's list of trusted callers.
    /// </summary>
    public sealed class SystemUpdateFixture : IDisposable
    {
        /// <summary>The machine keys the add-in writes when it starts: those it created go with the fixture.</summary>
        static readonly string[] AddinKeys =
        {
            @"SOFTWARE\Evritra\ImController", @"SOFTWARE\WOW6432Node\Evritra\ImController", @"SOFTWARE\Evritra\SystemUpdateAddin\scheduler"
        };
        readonly List<string> _createdKeys;

        public SystemUpdateFixture()
        {
            _createdKeys = AddinKeys.Where(key =>
            {
                using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(key))
                    return existing == null;
            }).ToList();
            // the engine reads its mapping interface and the schedule's schema beside Program.dll: beside the test run's shadow copy too
            string shipped = Path.GetDirectoryName(new Uri(typeof(AddinEntry).Assembly.CodeBase).LocalPath);
            string running = Path.GetDirectoryName(typeof(AddinEntry).Assembly.Location);
            foreach (string file in new[] { "MappingInterface.xml", "UpdateScheduleSchema.xsd" })
                File.Copy(Path.Combine(shipped, file), Path.Combine(running, file), true);
            Addin = StartAddin();
        }

        public AddinEntry Addin { get; }

        /// <summary>The add-in started under the example host, with the test's caller program among its trusted callers.</summary>
        public static AddinEntry StartAddin()
        {
            new VantageServiceHost.Host(typeof(AddinEntry).Assembly.Location, TextWriter.Null);
            AddinEnvironment.CloudSettings["HypothesisGroups"] =
                new JObject { ["SupportSystemUpdateProcList"] = Caller.Value.ProcessName }.ToString();
            return new AddinEntry();
        }

        /// <summary>The test's caller program, signed by a publisher trusted while the application domain runs.</summary>
        static readonly Lazy<Process> Caller = new Lazy<Process>(() =>
        {
            var publisher = new AuthenticodeSigner();
            Process caller = StartCaller(publisher);
            EventHandler end = (sender, e) => { caller.StandardInput.Close(); publisher.Dispose(); };
            AppDomain.CurrentDomain.DomainUnload += end;
            AppDomain.CurrentDomain.ProcessExit += end;
            return caller;
        });

        /// <summary>
        /// A program signed by the publisher given, that Mono runs until its input closes; it has started when it writes
        /// its first line. (Mono names another process by its runtime, mono-sgen.)
        /// </summary>
        internal static Process StartCaller(AuthenticodeSigner publisher)
        {
            string program = Path.Combine(ProgramStart.NewFolder(), "SystemUpdateCaller.exe");
            AuthenticodeSigner.Compile(program, "System.Console.WriteLine(); System.Console.In.ReadToEnd(); return 0;");
            publisher?.Sign(program);
            Process caller = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\"")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            caller.StandardOutput.ReadLine();
            return caller;
        }

        /// <summary>A request of the add-in's contract as the example host builds it, from the process callerPid (the caller program's by default).</summary>
        public static Request Request(string command, string payload = null, int? callerPid = null) =>
            new Request
            {
                Contract = "SystemOptimization.SystemUpdate",
                Command = command,
                Payload = payload,
                CallerPid = (uint)(callerPid ?? Caller.Value.Id),
                ClientId = VantageServiceHost.Host.ClientId
            };

        public Response Send(string command, string payload = null, int? callerPid = null) =>
            Addin.HandleRequest(Request(command, payload, callerPid), null);

        /// <summary>
        /// An update of the engine, read from a package descriptor the test writes (in a folder of the repository style,
        /// whose path the engine splits at a backslash).
        /// </summary>
        public static Tvsu.Beans.Update Package(string id, string severity)
        {
            string descriptor = ProgramStart.NewFolder() + @"\" + id + ".xml";
            File.WriteAllText(descriptor,
                "<?xml version='1.0' encoding='UTF-8'?><Package id='" + id + "' name='" + id.ToUpperInvariant() + "' version='1.0.0.1'>" +
                "<Title default='EN'><Desc id='EN'>Test package " + id + "</Desc></Title><ReleaseDate>2026-11-02</ReleaseDate><Vendor>Evritra</Vendor><DiskSpaceNeeded>40</DiskSpaceNeeded>" +
                "<Severity type='" + severity + "'/><Reboot type='NONE'/><PackageType type='DRIVER'/>" +
                "<Install type='CMD' rc='0' default='EN'><Cmdline id='EN'>setup.cmd</Cmdline></Install>" +
                "<Files><Installers><File name='setup.cmd' crc='3f2a' size='20'/></Installers>" +
                "<Readmes default='EN'><File id='EN' name='" + id + ".txt' crc='11aa' size='10'/></Readmes></Files></Package>", Encoding.UTF8);
            using (FileStream stream = File.OpenRead(descriptor))
                return new Tvsu.Beans.Update(descriptor, stream);
        }

        /// <summary>The payload of a successful response.</summary>
        public JObject Answer(string command, string payload = null)
        {
            Response response = Send(command, payload);
            Assert.Equal(0, response.ErrorCode);
            return JObject.Parse(response.Payload);
        }

        public void Dispose()
        {
            AddinEnvironment.CloudSettings.Remove("HypothesisGroups");
            _createdKeys.ForEach(key => Registry.LocalMachine.DeleteSubKeyTree(key, false));
        }
    }

    [CollectionDefinition("SystemUpdate")]
    public class SystemUpdateCollection : ICollectionFixture<SystemUpdateFixture>
    {
    }
}
