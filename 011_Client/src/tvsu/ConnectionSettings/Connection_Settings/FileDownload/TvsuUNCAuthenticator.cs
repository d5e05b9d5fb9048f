using System;
using Telrevex.UNC_Authenticator;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.UNC_Authenticator
{
    /// <summary>
    /// The engine's access to a repository folder: Telrevex's UNCAuthenticator, tried as many times as the
    /// engine's UNCMaxAttempts setting allows.
    /// </summary>
    public class TvsuUNCAuthenticator : IUncAuthenticator
    {
        private readonly UNCAuthenticator authenticator = new UNCAuthenticator();

        public void Connect(string path)
        {
            int attempts;
            if (!int.TryParse(EnvironmentManager.Instance.UNCMaxAttempts, out attempts) || attempts < 1)
            {
                attempts = 1;
            }
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    authenticator.Connect(path);
                    return;
                }
                catch (ConnectionFailureException e)
                {
                    TvsuLogger.Instance.Info("Attempt " + attempt + " to reach " + path + " failed: " + e.Message);
                    if (attempt >= attempts)
                    {
                        throw;
                    }
                }
            }
        }

        public void Disconnect()
        {
            authenticator.Disconnect();
        }
    }
}
