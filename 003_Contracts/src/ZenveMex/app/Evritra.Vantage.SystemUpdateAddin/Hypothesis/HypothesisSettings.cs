/*
 * Fetches device-filter "hypothesis" settings from a system-update RPC service and exposes them as
 * flags and name lists. The private constructor runs InitHypSettings, which serializes a calc
 * request, sends it through _suRpcClient, unwraps the Response envelope, then the CalcResponse,
 * and keeps its Result. Every property reads that one stored result and falls back to a default
 * when it is null. ReloadHypSettings repeats the same fetch on demand.
 */
using Evritra.Vantage.SystemUpdateAddin.Utilities.RpcClients;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Evritra.Vantage.SystemUpdateAddin.Hypothesis
{
    using PayloadTypes;

    public class HypothesisSettings
    {
        private CalcResult _hypSettings;

        /// <summary>
        /// The constructor uses this client, so replacing it only affects the instance if done
        /// before the first GetInstance call; after that, only reloads use the new client.
        /// </summary>
        public static IRpcClient _suRpcClient = new SURpcClient();
        /// <summary>
        /// Lazy defers construction, and with it the first RPC call, until GetInstance is first
        /// called.
        /// </summary>
        private static Lazy<HypothesisSettings> instance = new Lazy<HypothesisSettings>(() => new HypothesisSettings());
        private Tvsu.Util.Log.TvsuLogger tvsuLogger = Tvsu.Util.Log.TvsuLogger.Instance;

        private HypothesisSettings()
        {
            InitHypSettings();
        }

        public static HypothesisSettings GetInstance()
        {
            return instance.Value;
        }

        public bool SupportSystemUpdate
        {
            get
            {
                // Defaults to true; only a case-insensitive "false", such as "FALSE", disables it.
                return _hypSettings == null || _hypSettings.SupportSystemUpdate == null
                    || !_hypSettings.SupportSystemUpdate.ToLower().Equals("false");
            }
        }

        public string[] SupportSystemUpdatePfnList
        {
            get
            {
                // For example, " a, ,b " yields ["a","b"], because each entry is trimmed and blank
                // entries are dropped.
                if (_hypSettings != null && _hypSettings.SupportSystemUpdatePfnList != null)
                {
                    // support multi pfn
                    return _hypSettings.SupportSystemUpdatePfnList.Split(',').Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)).ToArray();
                }

                return new string[] { };
            }
        }

        public string[] SupportSystemUpdateProcList
        {
            get
            {
                if (_hypSettings != null && _hypSettings.SupportSystemUpdateProcList != null)
                {
                    // support multi process name
                    return _hypSettings.SupportSystemUpdateProcList.Split(',').Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)).ToArray();
                }

                return new string[] { };
            }
        }

        public bool CancelUpdateDueToDND
        {
            get
            {
                // Unlike SupportSystemUpdate, this compares case-sensitively, so "True" yields
                // false, while a missing value yields true.
                return _hypSettings == null || _hypSettings.CancelUpdateDueToDND == null || _hypSettings.CancelUpdateDueToDND == "true";
            }
        }

        public bool LE_CancelUpdateDueToDND
        {
            get
            {
                return _hypSettings == null || _hypSettings.LE_CancelUpdateDueToDND == null || _hypSettings.LE_CancelUpdateDueToDND == "true";
            }
        }

        public bool Baiying_CancelUpdateDueToDND
        {
            get
            {
                return _hypSettings == null || _hypSettings.Baiying_CancelUpdateDueToDND == null || _hypSettings.Baiying_CancelUpdateDueToDND == "true";
            }
        }

        public bool LDO_CancelUpdateDueToDND
        {
            get
            {
                return _hypSettings == null || _hypSettings.LDO_CancelUpdateDueToDND == null || _hypSettings.LDO_CancelUpdateDueToDND == "true";
            }
        }

        public void ReloadHypSettings()
        {
            InitHypSettings();
        }

        private void InitHypSettings()
        {
            try
            {
                var req = ComposeCalcRequest();
                var suRes = JsonConvert.DeserializeObject<Response>(_suRpcClient.MakeRequest(req));

                // A nonzero error code clears the settings, so every property falls back to its
                // default.
                if (suRes.ErrorCode == 0)
                {
                    var calcRes = JsonConvert.DeserializeObject<CalcResponse>(suRes.Payload);
                    if (calcRes != null && calcRes.Result != null)
                    {
                        _hypSettings = calcRes.Result;
                    }
                    else
                    {
                        _hypSettings = null;
                    }
                }
                else
                {
                    _hypSettings = null;
                }
            }
            catch
            {
                // An exception skips every assignment above, so the previously loaded settings
                // stay in place; on the first load they stay null.
                tvsuLogger.Info("Fail to get hyp settings.");
            }
        }

        private string ComposeCalcRequest()
        {
            // The calc request wraps this serialized option as a JSON string inside the outer
            // request's Payload.
            var calcOpt = new CalcOptions("HypothesisGroups");
            var suReq = new CalcRequest
            { Contract = "Utilities.DeviceFilter", Command = "calc", Payload = JsonConvert.SerializeObject(calcOpt) };

            return JsonConvert.SerializeObject(suReq);
        }
    }
}
