// The example host: stands in for the Vantage service, which loads the add-ins and hands them requests and
// events. It composes the add-ins (IAddin) and install hooks (IAddinInstallation) exported from Program.dll
// through MEF, reads lines from stdin and prints what comes back:
//   Contract Command [payload]         a Request to the add-in owning Contract (its RequestDispatcher's maps), started
//                                      while the host reads on, as the service does; its progress and Response are
//                                      printed as they come, tagged "[Contract Command] "
//   wait                               waits until the requests started so far have answered
//   schedule TaskName                  the scheduled task TaskName ran
//   session logon|unlock               a user logged on / unlocked the session
//   power Trigger                      a power event (PowerTrigger: ApmSuspend, ApmResumeSuspend, ...), broadcast to the
//                                      process's windows too, as Windows does
//   registry KeyPath [ValueName]       a watched registry value changed ("KeyPath" in quotes when it holds a space)
//   device arrival|removal DeviceName  a device came or went
//   event Name [Args]                  another app fires the custom event Name (its arguments as JSON) through the service
//   install [previousVersion]          the add-ins are installed (over previousVersion)
//   uninstall                          the add-ins are removed
//   cloud Name Value                   the cloud setting Name of the add-ins (AddinEnvironment.CloudSettings) is Value
// The add-ins start (are constructed) at the first line that is not install, uninstall or cloud: the service installs
// an add-in and fetches its cloud settings before it loads it. Each custom event an add-in fires is printed and handed
// to every add-in. An add-in's RPC request goes to the add-in owning its contract, but the service's own device filter
// (contract Utilities.DeviceFilter, command calc) answers the variable its payload names ({"var": name}) with the
// cloud setting of that name (JSON). An add-in asking the service to unload it (AddinEnvironment.Exit) is printed.
// For each scheduled task an add-in subscribes to (EventHelper.RegisterEvent), the host keeps a task of that name in the
// service's task folder \Evritra\Vantage\Schedule of the Task Scheduler (the stand-in's), with the subscription's
// triggers; `schedule TaskName` runs that task before it raises the event. At the end of input the client is gone: a
// request's progress callback throws from then on (a streaming request ends there), the host waits for the requests'
// answers and each add-in gets OnExiting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Task = System.Threading.Tasks.Task;
using System.Windows.Forms;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VantageServiceHost
{
    public class Host
    {
        public const string ClientId = "VantageServiceHost";
        public const string DeviceFilterContract = "Utilities.DeviceFilter";
        /// <summary>The service's folder of the add-ins' scheduled tasks.</summary>
        public const string ScheduleFolder = @"\Evritra\Vantage\Schedule";

        private readonly List<Lazy<IAddin>> _addinExports;
        private List<IAddin> _addins;
        private readonly List<IAddinInstallation> _installations;
        private readonly Dictionary<string, IAddin> _owners = new Dictionary<string, IAddin>();
        private readonly TextWriter _output;
        private readonly List<Task> _requests = new List<Task>();
        private volatile bool _clientGone;

        public Host(string addinAssembly, TextWriter output)
        {
            _output = TextWriter.Synchronized(output);
            var container = new CompositionContainer(new AssemblyCatalog(Assembly.LoadFrom(addinAssembly)));
            _addinExports = container.GetExports<IAddin>().ToList();
            _installations = container.GetExportedValues<IAddinInstallation>().ToList();
            EventHelper.CustomEventFired += e =>
            {
                _output.WriteLine($"event: {e.Name} {e.EventArgs}");
                _addins?.ForEach(a => a.OnCustomEvents(e));
            };
            AddinEnvironment.ExitRequested += (sender, e) => _output.WriteLine("exit: an add-in asks to be unloaded");
            EventHelper.ScheduleRegistered += RegisterTask;
            EventHelper.ScheduleUnregistered += name => TaskService.Instance.GetFolder(ScheduleFolder)?.DeleteTask(name, false);
            Evritra.Vantage.RpcClient.RpcClient.Server = (server, request, progress) =>
            {
                Request rpc = JsonConvert.DeserializeObject<Request>(request);
                return JsonConvert.SerializeObject(rpc?.Contract == DeviceFilterContract && rpc.Command == "calc"
                    ? Calc(rpc.Payload) : Send(rpc, r => progress?.Invoke(JsonConvert.SerializeObject(r))));
            };
            _output.WriteLine($"loaded {addinAssembly}: {_addinExports.Count} add-in(s), " +
                              $"install hooks [{string.Join(", ", _installations.Select(i => i.GetType().FullName))}]");
        }

        /// <summary>The add-ins, started on first use, and the contracts they own.</summary>
        private List<IAddin> Addins
        {
            get
            {
                if (_addins == null)
                {
                    // an add-in starting may ask the others already (RPC): they are the ones started so far
                    _addins = new List<IAddin>();
                    foreach (Lazy<IAddin> export in _addinExports)
                    {
                        IAddin addin = export.Value;
                        _addins.Add(addin);
                        foreach (string contract in ContractsOf(addin))
                            _owners[contract] = addin;
                    }
                    _output.WriteLine($"started add-ins [{string.Join(", ", _addins.Select(a => a.Name))}]");
                }
                return _addins;
            }
        }

        /// <summary>The contracts an add-in serves: the keys of its RequestDispatcher's contract handler maps.</summary>
        private static IEnumerable<string> ContractsOf(IAddin addin)
        {
            Type dispatcher = addin.GetType().Assembly.GetType(addin.GetType().Namespace + ".RequestDispatcher");
            return (dispatcher?.GetFields(BindingFlags.Public | BindingFlags.Static) ?? new FieldInfo[0])
                .Where(f => f.Name.EndsWith("ContractHandlerMap") && f.GetValue(null) is IDictionary)
                .SelectMany(f => ((IDictionary)f.GetValue(null)).Keys.Cast<string>());
        }

        /// <summary>The service's device filter: the variable the payload names, from the cloud settings.</summary>
        private static Response Calc(string payload)
        {
            string name = JObject.Parse(payload ?? "{}")["var"]?.ToString() ?? string.Empty;
            AddinEnvironment.CloudSettings.TryGetValue(name, out string value);
            return new Response
            {
                ErrorDesc = "Succeed",
                Payload = new JObject { ["result"] = value == null ? null : JToken.Parse(value) }.ToString(Formatting.None),
                Type = ResponseType.RESPONSE
            };
        }

        /// <summary>The service's scheduled task for an add-in's subscription: its triggers, run as the service.</summary>
        private static void RegisterTask(ScheduleSubscription subscription)
        {
            TaskDefinition definition = TaskService.Instance.NewTask();
            foreach (ScheduleTrigger trigger in subscription.Triggers ?? new ScheduleTrigger[0])
            {
                Trigger task;
                switch (trigger.Type)
                {
                    case ScheduleTypes.weekly:
                        task = new WeeklyTrigger { DaysOfWeek = trigger.DaysOfWeek ?? 0, WeeksInterval = Math.Max((short)1, trigger.WeeksInterval) };
                        break;
                    case ScheduleTypes.monthly:
                        task = new MonthlyTrigger { DaysOfMonth = trigger.DaysOfMonth, MonthsOfYear = trigger.MonthsOfYear ?? MonthsOfYear.all };
                        break;
                    case ScheduleTypes.monthlyDayOfWeek:
                        task = new MonthlyDOWTrigger
                        {
                            DaysOfWeek = trigger.DaysOfWeek ?? 0,
                            MonthsOfYear = trigger.MonthsOfYear ?? MonthsOfYear.all,
                            WeeksOfMonth = trigger.WeeksOfMonth ?? WeeksOfMonth.all
                        };
                        break;
                    default:
                        task = new DailyTrigger();
                        break;
                }
                task.StartBoundary = trigger.TriggerTime;
                task.RandomDelay = TimeSpan.TryParse(trigger.RandomDelay, out TimeSpan delay) ? delay : TimeSpan.Zero;
                definition.Triggers.Add(task);
            }
            (TaskService.Instance.GetFolder(ScheduleFolder) ?? TaskService.Instance.RootFolder.CreateFolder(ScheduleFolder))
                .RegisterTaskDefinition(subscription.TaskName, definition);
        }

        /// <summary>
        /// What Windows does on a power event: WM_POWERBROADCAST, wParam the event (the PBT_ value, the trigger's), sent to
        /// the windows of the process. Mono's WinForms keeps the windows (NativeWindow's table) and their message queues
        /// (XplatUI) to itself, so they are reached by reflection; the message is posted to the window's queue, whose
        /// thread handles it. A process without windows (or without a display for WinForms) has none to tell.
        /// </summary>
        public static void BroadcastPower(PowerTrigger trigger)
        {
            const int WM_POWERBROADCAST = 0x0218;
            const BindingFlags Internal = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            var windows = (IDictionary)typeof(NativeWindow).GetField("window_collection", Internal)?.GetValue(null);
            if (windows == null || windows.Count == 0)
                return;
            Type xplatUI = typeof(NativeWindow).Assembly.GetType("System.Windows.Forms.XplatUI");
            Type msg = typeof(NativeWindow).Assembly.GetType("System.Windows.Forms.Msg");
            MethodInfo post = xplatUI.GetMethod("PostMessage", Internal, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            lock (windows.SyncRoot)
            {
                foreach (IntPtr handle in windows.Keys.Cast<IntPtr>().ToList())
                    post.Invoke(null, new object[] { handle, Enum.ToObject(msg, WM_POWERBROADCAST), (IntPtr)(int)trigger, IntPtr.Zero });
            }
        }

        public Response Send(Request request, Action<Response> progress)
        {
            if (request?.Contract == null || Addins == null || !_owners.TryGetValue(request.Contract, out IAddin addin))
                return new Response { ErrorCode = 404, ErrorDesc = $"No add-in owns contract {request?.Contract}", Type = ResponseType.Failure };
            return addin.HandleRequest(request, progress);
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    Execute(line.Trim());
            }
            _clientGone = true;
            Task.WaitAll(_requests.ToArray());
            _addins?.ForEach(a => a.OnExiting());
        }

        /// <summary>Runs the line; a request line starts its request (a second call, started, sends it) and returns.</summary>
        public void Execute(string line, bool started = false)
        {
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string arg = words.Length > 1 ? words[1] : null;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "schedule":
                        TaskService.Instance.GetTask(ScheduleFolder + "\\" + arg)?.Run();
                        Addins.ForEach(a => a.OnSchedulerEvent(new ScheduleEventArgs { TaskName = arg }));
                        break;
                    case "session":
                        var session = (SessionChangeTrigger)Enum.Parse(typeof(SessionChangeTrigger), "Session" + arg, true);
                        Addins.ForEach(a => a.OnSessionChange(new SessionChangeEventArgs { Trigger = session }));
                        break;
                    case "power":
                        var power = (PowerTrigger)Enum.Parse(typeof(PowerTrigger), arg, true);
                        BroadcastPower(power);
                        Addins.ForEach(a => a.OnPowerEvent(new PowerEventArgs { Trigger = power }));
                        break;
                    case "registry":
                        string key = line.Substring(words[0].Length).Trim();
                        int quote = key.StartsWith("\"") ? key.IndexOf('"', 1) : -1;
                        string valueName = quote > 0 ? key.Substring(quote + 1).Trim() : words.Length > 2 ? words[2] : string.Empty;
                        key = quote > 0 ? key.Substring(1, quote - 1) : arg;
                        Addins.ForEach(a => a.OnRegistryChange(new RegistryChangeEventArgs { KeyPath = key, ValueName = valueName }));
                        break;
                    case "device":
                        var device = (DeviceNotificationTrigger)Enum.Parse(typeof(DeviceNotificationTrigger), arg, true);
                        Addins.ForEach(a => a.OnDeviceChange(new DeviceChangeEventArgs { Trigger = device, DeviceName = words.Length > 2 ? words[2] : null }));
                        break;
                    case "event":
                        EventHelper.FireCustomEvent(new Event { Name = arg, EventArgs = words.Length > 2 ? words[2] : null });
                        break;
                    case "install":
                        _installations.ForEach(i => i.Install(arg));
                        break;
                    case "uninstall":
                        _installations.ForEach(i => i.Uninstall());
                        break;
                    case "cloud":
                        AddinEnvironment.CloudSettings[arg] = words.Length > 2 ? words[2] : null;
                        break;
                    case "wait":
                        Task.WaitAll(_requests.ToArray());
                        break;
                    default:
                        if (!started && Addins != null) // the add-ins start on the host's thread
                        {
                            _requests.Add(Task.Run(() => Execute(line, true)));
                            return;
                        }
                        string tag = $"[{words[0]} {arg}] ";
                        var request = new Request
                        {
                            Contract = words[0],
                            Command = arg,
                            Payload = words.Length > 2 ? words[2] : null,
                            CallerPid = (uint)Process.GetCurrentProcess().Id,
                            ClientId = ClientId
                        };
                        Response response = Send(request, r => _output.WriteLine(_clientGone
                            ? throw new IOException("The client has gone") : tag + "progress: " + JsonConvert.SerializeObject(r)));
                        _output.WriteLine(tag + JsonConvert.SerializeObject(response));
                        return;
                }
                _output.WriteLine("done: " + line);
            }
            catch (Exception e)
            {
                _output.WriteLine($"error: {line}: {e.Message}");
            }
        }

        public static int Main(string[] args)
        {
            string addinAssembly = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.dll");
            new Host(addinAssembly, Console.Out).Run(Console.In);
            return 0;
        }
    }
}
