using System;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    /// <summary>
    /// Asks the Vantage app whether the user is signed in with an Evritra ID, through the app's core service.
    /// </summary>
    public class EvritraAccountAgent
    {
        private const string VANTAGE_FAMILY_NAME = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string CORE_SERVICE = "CoreService";

        /// <summary>
        /// True when the Vantage app answers that an Evritra ID is signed in; false when it does not, or is not there
        /// </summary>
        public static bool CheckEvritraIdLoggedOn()
        {
            try
            {
                AppServiceConnection connection = new AppServiceConnection();
                connection.PackageFamilyName = VANTAGE_FAMILY_NAME;
                connection.AppServiceName = CORE_SERVICE;
                if (connection.OpenAsync().GetAwaiter().GetResult() != AppServiceConnectionStatus.Success)
                {
                    return false;
                }
                AppServiceResponse response = connection.SendMessageAsync(new ValueSet { { "Command", "Get-LoginStatus" } }).GetAwaiter().GetResult();
                object result;
                return response != null && response.Message != null && response.Message.TryGetValue("Result", out result)
                    && string.Equals(Convert.ToString(result), bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Info("Evritra ID sign-in not known: " + e.Message);
                return false;
            }
        }
    }
}
