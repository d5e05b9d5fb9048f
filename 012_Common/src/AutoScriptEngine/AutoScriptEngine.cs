using System;
using System.Collections;
using Common.telrevex_util;

namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// Summary description for AutoScriptEngine.
	/// </summary>
	using Util.Log;
	/// <summary>
	/// Static helper that runs the proxy auto-configuration script through the native wrapper and
	/// turns its semicolon-separated result into Connection entries. All state is static, so calls
	/// must not overlap.
	/// </summary>
	public class AutoScriptEngine
	{
		private static ArrayList connectionList; 
		private static ILogger logger;

		//constants
		private const string JSPROXY_LIBRARY_LOAD_ERROR = "JSPROXY_LIBRARY_LOAD_ERROR";
		private const string INITIALIZE_AUTO_PROXY_DLL_ERROR = "INITIALIZE_AUTO_PROXY_DLL_ERROR";
		private const string DEINITIALIZE_AUTO_PROXY_DLL_ERROR = "DEINITIALIZE_AUTO_PROXY_DLL_ERROR";
		private const string INTERNET_PROXY_INFO_ERROR = "INTERNET_PROXY_INFO_ERROR";


		/// <summary>
		/// Method that executes the auto configuration script file and parses the result.
		/// </summary>
		/// <param name="serverUrl">Url of the server requested</param>
		/// <param name="serverHost">Host of the server</param>
		/// <param name="pacFile">Auto Configuration script file path</param>
		/// <returns>Connection ArrayList</returns>
		public static ArrayList RunAutoScript(string serverUrl,string serverHost,string pacFile)
		{
			// A fresh list on every call, so a list returned earlier is not changed by later
			// calls.
			connectionList = new ArrayList();
			string autoScript = null;
		
			char[] values = {';'};
			try
			{
				System.Text.StringBuilder  javaScript  = new System.Text.StringBuilder(256);
                if (DllImportWrapper.GetURLProxyFunc != null)
                {
                    DllImportWrapper.GetURLProxyFunc(serverUrl, serverHost, pacFile, javaScript);
                }
                // When the native function is absent, autoScript stays null and the result falls
                // back to a single direct connection.
                autoScript = DllImportWrapper.GetURLProxyFunc != null ? javaScript.ToString() : null;
			}
			catch(System.Exception ex)
			{
				// Logger must be set before the first call. Failures here are only logged and end
				// in the direct-connection fallback.
				logger.Log(Level.Severe,"An error ocurred while executing the autoconfiguration script",ex);
			}
			
			if(autoScript == null)
			{
				connectionList.Add(ConnectionType.DirectConnection()); 
				logger.Log(Level.Info,"Autoconfiguration script returned a NULL");
			}
			else if(!IsThereAnyErrorAutoScript(autoScript))
			{
				logger.Log(Level.Info,"Autoconfiguration script returned: " + autoScript);
				// Example: "PROXY p1:8080; DIRECT" splits into "PROXY p1:8080" and " DIRECT".
				string[] configValues = autoScript.Split(values);

				foreach(string str in configValues)
				{
					InsertToConnectionList(str);
				}
			}
			else
			{
				throw new AutoScriptEvaluationException("Error executing autoconfiguration script file");
			}
			return connectionList;
		}


		/// <summary>
		/// This method checks if the auto configuration returns an error.
		/// </summary>
		/// <param name="configurationString">Configuration String</param>
		/// <returns></returns>
		private static bool IsThereAnyErrorAutoScript(string configurationString)
		{
			// Only an exact match of the whole result counts as an error. A code mixed with other
			// text is parsed as entries.
			switch(configurationString)
			{
				case JSPROXY_LIBRARY_LOAD_ERROR:
					logger.Log(Level.Severe,"Auto-Script-Engine returned: " + JSPROXY_LIBRARY_LOAD_ERROR);
					return true;
				case INITIALIZE_AUTO_PROXY_DLL_ERROR:
					logger.Log(Level.Severe,"Auto-Script-Engine returned: " + INITIALIZE_AUTO_PROXY_DLL_ERROR);
					return true;
				case DEINITIALIZE_AUTO_PROXY_DLL_ERROR:
					logger.Log(Level.Severe,"Auto-Script-Engine returned: " + DEINITIALIZE_AUTO_PROXY_DLL_ERROR);
					return true;
				case INTERNET_PROXY_INFO_ERROR:
					logger.Log(Level.Severe,"Auto-Script-Engine returned: " + INTERNET_PROXY_INFO_ERROR);
					return true;
				default:
					return false;
			}
		}


		/// <summary>
		/// This method inserts the connection string to the connection AL.
		/// </summary>
		/// <param name="connection">Connection String</param>
		private static void InsertToConnectionList(string connection)
		{
			// The keyword match is case-sensitive, and DIRECT is checked before PROXY. Entries
			// matching no keyword are skipped, including the empty piece after a trailing ';'.
			connection = connection.Trim();
			if(connection.IndexOf("DIRECT")>=0)
				connectionList.Add(ConnectionType.DirectConnection());
			else if(connection.IndexOf("PROXY") >= 0)
			{
				// Everything from the first space on is passed, so "PROXY p1:8080" gives "
				// p1:8080", which ProxyConnection trims. An entry with no space makes Substring
				// throw.
				connectionList.Add(ConnectionType.ProxyConnection(connection.Substring(connection.IndexOf(' '))));
			}
			else if(connection.IndexOf("SOCKS")>=0)
				connectionList.Add(ConnectionType.SocksConnection(connection.Substring(connection.IndexOf(' '))));
		}

		/// <summary>
		/// Sets the logger
		/// </summary>
		public static ILogger Logger
		{
			set{logger = value;}
		}
	}
}
