/*
 * Answers a registry read request: the JSON payload names key locations, and each location is
 * listed with its values and then, recursively, the subkeys beneath it. Handle runs the whole walk
 * inside an ImpersonateHelper scope. It passes each requested location to GetChildrenKeys, joins
 * the results in request order and returns them as a synchronous, no-error response. The write
 * handler calls Handle to read back the locations it wrote.
 */
using Evritra.Vantage.CoreAddin.PayloadTypes.Registry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.Impersonate;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegContract
{
    public class RequestKeyChildrenCommand
    {
        private static readonly IRegistryQuery RegistryQuery = Device.Registry;

        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            using (new ImpersonateHelper())
            {
                var request = Serialization<KeyChildrenRequest>.FromJson(payload);
                // Flat list holding one KeyList per visited key, not one per requested location.
                var allKeys = new List<KeyList>();
                foreach (var key in request.KeyList)
                {
                    allKeys.AddRange(GetChildrenKeys(key.Location));
                }

                var result = new KeyChildrenResponse
                {
                    KeyList = allKeys.ToArray()
                };
                return new Response
                {
                    ErrorCode = (int)ResponseError.ECNoError,
                    Type = ResponseType.Sync,
                    Payload = result.ToJson()
                };
            }
        }

        /// <summary>
        /// Depth-first walk where a key's own entry comes before its subkeys' entries, e.g.
        /// "HKCU\SOFTWARE\Evritra" with subkey "A" yields that key, then "HKCU\SOFTWARE\Evritra\A",
        /// then A's descendants.
        /// </summary>
        private static IEnumerable<KeyList> GetChildrenKeys(string location)
        {
            var result = new List<KeyList>();
            // A blank location yields an empty list and no registry query.
            if (string.IsNullOrWhiteSpace(location))
            {
                return result;
            }
            var keyValues = RegistryQuery.QueryAll(location, true);
            if (keyValues != null)
            {
                // Every value is reported with RegistryKind.String whatever its stored type.
                result.Add(new KeyList
                {
                    Location = location,
                    KeyChildren = keyValues.Select(keyValue => new KeyChild
                    {
                        Name = keyValue.Key,
                        Type = RegistryKind.String,
                        Value = keyValue.Value
                    }).ToArray()
                });
            }

            // Subkeys are walked whether or not values were found; a null result ends the walk at
            // this key.
            var subKeys = RegistryQuery.QuerySubKeys(location, true);
            if (subKeys == null)
            {
                return result;
            }

            foreach (var subKey in subKeys)
            {
                result.AddRange(GetChildrenKeys(location + @"\" + subKey));
            }

            return result;
        }
    }
}
