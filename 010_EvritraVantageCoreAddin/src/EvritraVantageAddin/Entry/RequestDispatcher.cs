/*
 * Routes each request to a handler by looking up its contract name, then its command name, in two
 * nested static tables. The payload-only table is checked first, and its handlers receive just the
 * payload string. The second table's handlers receive the whole Request. Both tables hold a
 * "Vantage.BleDeviceMonitor" contract, but with different command names, so each of those commands
 * resolves in only one table. A miss produces a 404 Response, and any exception thrown during
 * lookup or inside a handler becomes an error Response instead of propagating to the caller.
 */
using System;
using System.Collections.Generic;
using Evritra.Vantage.CoreAddin.ContractHandlers.AddinSettingContract;
using Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract;
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent;
using Evritra.Vantage.CoreAddin.CustomEvents.IdleEvent;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Evritra.Vantage.CoreAddin.ContractHandlers.BiosAssistant;
using Evritra.Vantage.CoreAddin.ContractHandlers.CommonShell;
using Evritra.Vantage.CoreAddin.ContractHandlers.OOBEContract;
using Evritra.Vantage.CoreAddin.ContractHandlers.Vantage.Components;
using Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers;
using Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.Vantage.CoreAddin.ContractHandlers.ConfigInfo;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline;
using Evritra.Vantage.CoreAddin.ContractHandlers.BleDeviceContract;
using Evritra.Vantage.CoreAddin.ContractHandlers.RegContract;
using Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract;

namespace Evritra.Vantage.CoreAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Signature for handlers that need only the request's payload string plus an optional
        /// progress callback.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
        /// <summary>
        /// Signature for handlers that are given the entire Request (here named res), so they can
        /// read more than the payload.
        /// </summary>
        public delegate Response CompleteCommandHandler(Request res, Action<Response> progressCallback = null);
        
        /// <summary>
        /// Consulted only after ContractHandlerMap misses. A contract and command pair placed here
        /// that also exists in ContractHandlerMap would never reach this handler.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CompleteCommandHandler>> CompleteContractHandlerMap =
            new Dictionary<string, Dictionary<string, CompleteCommandHandler>>()
            {
                {
                    "Vantage.UpdateUI",
                    new Dictionary<string, CompleteCommandHandler>()
                    {
                        {"TriggerUpdate", UpdateOfflineCommand.Handle},
                        {"NeedRefresh", StatusManagerCommand.Handle},
                        {"GetLatestFolder",GetLatestFolderCommand.Handle}
                        }
                },
                {
                    "Vantage.BleDeviceMonitor",
                    new Dictionary<string, CompleteCommandHandler>()
                    {
                        {"NotifyIdle", ProcessExitCommand.Handle}
                    }
                }
            };
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so "get-diskinfo" does not match
        /// "Get-DiskInfo". The collection initializer adds entries one by one, so a duplicate
        /// command key inside one contract throws when the class is first used, which makes every
        /// request fail.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>()
            {
                 {
                    "Evritra.Vantage.RegistryEvent",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"SubscribeRegChange", SubscribeCommand.Handle},
                        {"UnSubscribeRegChange", UnSubscribeCommand.Handle},
                    }
                },
                 {
                    "Evritra.Vantage.AddinSetting",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"DeleteSetting", DeleteSettingCommand.Handle},
                        {"ReadAllSettings", ReadAllSettingsCommand.Handle},
                        {"ReadSetting", ReadSettingCommand.Handle},
                        {"WriteSetting", WriteSettingCommand.Handle},
                        {"DeleteTable", DeleteTableCommand.Handle},
                    }
                },
                {
                    "CustomerInfo.SelfSelect",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Update-Config", UpdateSelfSelectCommand.Handle},
                        { "Get-Config", GetSelfSelectCommand.Handle},
                    }
                },
                {
                    "SystemUtilities.Registry-Get-KeyChildren",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Get-KeyChildren", RequestKeyChildrenCommand.Handle},
                        {"Set-KeyChildren", RequestSetKeyChildrenCommand.Handle }
                    }
                },
                {
                    "VantageService.DeviceInfo",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Get-DiskInfo", DiskInfoCommand.Handle},
                        { "Get-DeviceInfo", MachineInfoCommand.Handle},
                        {"Get-MemoryUsage", MemoryInfoCommand.Handle},
                        { "Monitor-SystemPerformance", SystemMonitorCommand.Handle},
                        {"Monitor-PerformanceInfo", PerformanceInfoCommand.Handle}
                    }
                },
                {
                    "VantageService.OOBE",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Calc-QuietPeriod", QuietPeriodCommand.Handle}
                    }
                },
                {
                    "Evritra.Vantage.ConfigInfo",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Get-ABParams", ABParamsCommand.Handle}
                    }
                },
                {
                    "Vantage.Components",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"List-All", ListAllComponentsCommand.Handle}
                    }
                },
                 {
                   "Vantage.CoreBiosAssistant",
                   new Dictionary<string, CommandHandler>()
                   {
                       {"Get-SupportFunction", BiosAssistantHandler.GetBiosCapability}
                   }
                 },
                {
                    "Vantage.CommonShell",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Get-RunningShellInfo", RunningShellInfoCommand.GetRunningShellInfoHandle},
                        {"Set-RunningShellInfo", RunningShellInfoCommand.SetRunningShellInfoHandle}
                    }
                },
                {
                    "Vantage.BleDeviceMonitor",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Start", BleDeviceMonitorCommand.StartMonitorHandle},
                        {"Stop", BleDeviceMonitorCommand.StopMonitorHandle},
                        {"GetMonitorDevices", BleDeviceMonitorCommand.GetMonitorHandle},
                        {"ResetBleScan", BleScanCommand.ResetScanHandle},
                        {"StartBleScan", BleScanCommand.StartScanHandle},
                        {"StopBleScan", BleScanCommand.StopScanHandle}
                    }
                },
                {   
                    "System.Utilities.CoreWlan",
                    new Dictionary<string, CommandHandler>()
                    {
                        {"Get-WlanBSSList", WlanInfoCommand.GetWlanBssListHandle}
                    }
                }
            };

        /// <summary>
        /// Returns the first matching handler's Response. For example, contract
        /// "VantageService.DeviceInfo" with command "Get-DiskInfo" calls
        /// DiskInfoCommand.Handle(req.Payload, progressCallback).
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // A null req, Contract or Command throws inside the lookup, and the catch below
                // turns that into an error Response.
                if (ContractHandlerMap.ContainsKey(req.Contract) &&
                    ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                // Example: "Vantage.BleDeviceMonitor" with "NotifyIdle" finds the contract in the
                // first table but not the command, then matches here and passes the full request
                // to ProcessExitCommand.Handle.
                if (CompleteContractHandlerMap.ContainsKey(req.Contract) &&
                    CompleteContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return CompleteContractHandlerMap[req.Contract][req.Command](req, progressCallback);
                }

                // For example, contract "Vantage.Components" with command "Remove" yields
                // ErrorCode 404 and "Vantage.Components-Remove is not supported".
                return new Response()
                    { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404 };
            }
            catch (Exception exception)
            {
                // The exception's HResult becomes the error code; standard .NET exceptions usually
                // carry negative HResults, so these codes do not collide with 404.
                return new Response()
                {
                    ErrorCode = exception.HResult,
                    ErrorDesc = exception.Message
                };
            }
        }
    }
}
