/*
 * Finds the connection settings for a URL and caches one result per host name. On the first
 * request for a host, it builds a library ConnectionSettings object that uses the shared logger,
 * with the environment's custom HTTP header as the user agent. It asks that object for the bean
 * and stores the result. Later requests for the same host return the stored bean.
 */
using System;
using System.Collections;
using Telrevex.ConnectionSettings;
using Tvsu.Environment;
using System.Windows.Forms;
using Telrevex.FileDownloader;
using Tvsu.Util;

namespace Tvsu.ConnectionSettings
{
    /// <summary>
    /// The default implementation of the IConnectionSettings object.
    /// </summary>
    public class ConnectionSettings : IConnectionSettings
    {
        static Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;

        /// <summary>
        /// Maps a host name to the bean found for it, and entries are never removed. URLs that
        /// differ only in scheme or path share one entry.
        /// </summary>
        Hashtable connectionList = new Hashtable();

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionSettings()
        {
        }

        public ConnectionSettingsBean GetConnectionForURL(string url)
        {
            ConnectionSettingsBean connectionSettings = null;
            try
            {
                // The Uri constructor throws on a null, relative or malformed URL. Those
                // exceptions reach the catch below and are thrown again.
                Uri mUri = new Uri(url);

                connectionSettings = (ConnectionSettingsBean)connectionList[mUri.Host];
                if (connectionSettings == null)
                {
                    logger.Logger.Log(Telrevex.Util.Log.Level.MESSAGE, String.Format("Creating a new Connection Settings Bean instance to Host: {0}", mUri.Host));

                    // The library object is built only when the cache has no entry for the host.
                    Telrevex.ConnectionSettings.ConnectionSettings socks4 = new Telrevex.ConnectionSettings.ConnectionSettings
                    {
                        Logger = logger.Logger,
                        UserAgent = EnvironmentManager.Instance.HTTPCustomHeader
                    };

                    connectionSettings = socks4.GetConnectionForURL(url);
                    connectionList.Add(mUri.Host, connectionSettings);
                }

                else
                {
                    logger.Logger.Log(Telrevex.Util.Log.Level.MESSAGE, String.Format("Connection settings bean found for {0}", mUri.Host));
                }
            }

            catch (Exception e)
            {
                logger.Logger.Log(Telrevex.Util.Log.Level.ERROR, e.Message.ToString());
                // Only a NullReferenceException becomes a ConnectException. Every other error is
                // logged by its message and thrown again.
                if (e is NullReferenceException)
                {
                    throw new ConnectException("An error ocurred trying to get a Connection Settings bean.");
                }
                else
                {
                    throw e;
                }
            }
            return connectionSettings;
        }
    }
}
