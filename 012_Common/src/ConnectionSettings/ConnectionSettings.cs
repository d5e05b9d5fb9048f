/*
 * Works out how to reach a URL. GetConnectionForURL reads the system proxy under impersonation and
 * picks either a direct route or the proxy as the only route. For a proxy route, Connect probes it
 * with a HEAD request through HttpAndDirectConnection, which writes the route and any credentials
 * into connectionSettingsBean. Each GetConnectionForURL call replaces the shared connectionList
 * and connectionSettingsBean, so an instance serves one lookup at a time. Failures surface as
 * ProxyConnectionException or ProxyAuthenticationException, and Logger must be set first because
 * every path logs.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Xml.XPath;
using Common.telrevex_util;
using Telrevex.Util.Impersonate;

namespace Telrevex.ConnectionSettings
{
    using UNC_Authenticator;
	using Util;
	using Util.Log;
	/// <summary>
	/// Summary description for ConnectionSettings.
	/// </summary>
	public class ConnectionSettings : IConnectionSettings
	{
		private ILogger logger;
		/// <summary>
		/// Static, so the value is shared by every instance and is reachable without creating one.
		/// </summary>
		private static bool showDialog;


		/// <summary>
		/// Recreated by each GetConnectionForURL call and filled in by HttpAndDirectConnection;
		/// this is the object handed back to the caller.
		/// </summary>
		ConnectionSettingsBean connectionSettingsBean;
		/// <summary>
		/// Candidate routes, each a Connection, which Connect tries in list order.
		/// </summary>
		ArrayList connectionList;
		string dialogTitle, dialogHeading, dialogUser, dialogPassword;
		string dialogSavePassword, dialogOK, dialogCancel, user;
		/// <summary>
		/// Holds the copy made by the Password setter; whenever user is set, it is paired with user
		/// to override any stored proxy credential on every probe.
		/// </summary>
		SecureString pssword;
		string userAgent;
		Uri connectionUri;
		String connectionAutoConfigURL;
		AutoScriptEvaluationException connectionException;
		private int maxAttempts = 3;

		public ConnectionSettings()
		{
			// no-op
		}
	
		/// <summary>
		/// Tries each route in connectionList in order and returns on the first one
		/// HttpAndDirectConnection accepts. If every route fails, it throws
		/// ProxyConnectionException. An error from one route is only logged while other routes
		/// remain, but it is rethrown when the list holds exactly one route.
		/// </summary>
		private void Connect(Uri uri)
		{		
			
			Connection connection;

			try
			{
				if (!uri.OriginalString.ToLower().StartsWith("http"))
				{
					return;
				}
				for(int i=0;i< connectionList.Count;i++)
				{
					connection = (Connection) connectionList[i];
						try
						{
							switch(connection.ConnectionType)
							{
								// DIRECT and PROXY share one probe; any other type, such as SOCK,
								// is only logged and skipped.
								case (CONNECTION_TYPE.DIRECT):
								case (CONNECTION_TYPE.PROXY):
									if(HttpAndDirectConnection(uri,connection)){ return; } // Understand that it stops here when succesful
									break;
								default:
									logger.Log(Level.Warning,string.Format("Uknown connection type: {0}",connection.ConnectionType));
									break;
							}
						}
						catch (System.Exception ex1)
						{
							logger.Log(Level.Severe, ex1.Message);
							// With a single candidate the caller gets the original error, for
							// example a ProxyAuthenticationException, instead of the generic
							// failure below.
							if (connectionList.Count == 1)
								throw ex1;
						}
				}
			}
			catch(System.Exception ex2)
			{
				throw ex2;
			}
			// Reached only when the loop ends without a successful probe.
			throw new ProxyConnectionException("Unable to connect to the server");
		}

		
		/// <summary>
		/// Probes the URI through one route with a HEAD request and records that route in
		/// connectionSettingsBean before sending. It returns true when any HTTP response arrives,
		/// even an error status, since that shows the route reaches a server. It throws
		/// ProxyAuthenticationException on status 407 and ProxyConnectionException when nothing
		/// answered at all.
		/// </summary>
		private bool HttpAndDirectConnection(Uri uri, Connection connection)
		{
			bool result = false;
			HttpWebRequest request = null;
			HttpWebResponse response = null;
			logger.Log(Level.Info,string.Format("proxy: {0} port: {1}",connection.HostIP,connection.HostPort));
			
			try
			{
				// The bean is overwritten for each route tried, so after a failure it still
				// describes the last route attempted.
				connectionSettingsBean.ConnectionType = connection.ConnectionType;
				connectionSettingsBean.HostAddress = connection.HostIP;
				connectionSettingsBean.HostPort = connection.HostPort;
				// Both authentication flags start cleared and are raised below only when
				// credentials are actually attached.
				connectionSettingsBean.StoreCredentials = false;
				connectionSettingsBean.NeedsAuthentication = false;
				
				request = (HttpWebRequest)WebRequest.Create(uri);
				if (userAgent != null && !userAgent.Equals(string.Empty))
					request.UserAgent = userAgent;

				if (connection.ConnectionType == CONNECTION_TYPE.PROXY)
				{
					request.Proxy = new WebProxy(connection.HostIP,connection.HostPort);

                    // The credential lookup runs under impersonation and is keyed by the host of
                    // the proxy this request will use.
                    using(new ImpersonateHelper())
                    {
                        Credential credential = CredentialHelper.ReadCredential(request.Proxy.GetProxy(uri).Host);
                        if (credential != null)
                        {
                            logger.Log(Level.Info, request.Proxy.GetProxy(uri).Host + " proxy credential found");
                            connectionSettingsBean.NeedsAuthentication = true;
                            connectionSettingsBean.User = credential.UserName;
                            connectionSettingsBean.Password = credential.Password;
                            request.Proxy.Credentials = connectionSettingsBean.NetworkCredential(credential.UserName, credential.Password);
                        }
                        else
                        {
                            logger.Log(Level.Info, request.Proxy.GetProxy(uri).Host + " proxy credential not found");
                        }
                    }
				}
				else if(connection.ConnectionType == CONNECTION_TYPE.DIRECT)
				{
					// An empty proxy forces a direct request even when a system proxy is
					// configured.
					request.Proxy = GlobalProxySelection.GetEmptyWebProxy();
				}

				Console.WriteLine(request.Proxy);

				// A user name set through the User property takes priority over any stored
				// credential found above, replacing both the request credentials and the bean
				// values.
				if ((user != null)&&(user.Length >0))
				{
					request.Proxy.Credentials = connectionSettingsBean.NetworkCredential(user,pssword);
					connectionSettingsBean.User = user;
					// The bean setter copies its argument, so an empty SecureString is passed when
					// no password was set.
					connectionSettingsBean.Password = pssword ?? new SecureString();
					connectionSettingsBean.NeedsAuthentication = true;
				}				
				request.Method = "HEAD";
				request.KeepAlive = false;
				// Timeout is in milliseconds, so 30000 is 30 seconds.
				request.Timeout = 30000;
				response = (HttpWebResponse)request.GetResponse();
				result = true;
			}
			catch(WebException exc)
			{
				// Stays 0 unless the inner exception is a WebException with a response; in that
				// case it takes that response's status code.
				int webExcStatusCode = 0;
				if (exc.StackTrace != null)
				{
					logger.Log(Level.Severe, " ExceptionStack trace:" + exc.StackTrace + " status:" + exc.Status.ToString());
				}
				if (exc.InnerException != null)
				{
					logger.Log(Level.Severe, "InterExcpetion content string:" + exc.InnerException.ToString() + " uri:" + uri.AbsoluteUri);
					if (exc.InnerException is WebException)
					{
						WebException webExc = exc.InnerException as WebException;
						if (webExc.Response != null)
						{
							webExcStatusCode = (int)((HttpWebResponse)webExc.Response).StatusCode;
							logger.Log(Level.Severe, "InterExcpetion is WebExcpetion, StatusCode is:" + webExcStatusCode.ToString());
						}
						else
						{
							logger.Log(Level.Severe, "InterExcpetion is WebExcpetion, response is null");
						}
					}
					else
					{
						if (exc.InnerException.StackTrace != null)
						{
							logger.Log(Level.Severe, "InterExcpetion is not WebExcpetion StackTrace: " + exc.InnerException.StackTrace);
						}
						else { logger.Log(Level.Severe, "InterExcpetion is not WebExcpetion, stack trace is null"); }

						if (exc.InnerException.Message != null)
						{
							logger.Log(Level.Severe, "InterExcpetion is not WebExcpetion message: " + exc.InnerException.Message);
						}
						else { logger.Log(Level.Severe, "InterExcpetion is not WebExcpetion, Message is null"); }

						if (exc.InnerException.Source != null )
						{
							logger.Log(Level.Severe, "InterExcpetion is not WebExcpetion Source: " + exc.InnerException.Source);
						}
						else { logger.Log(Level.Severe, "InterExcpetion is not WebExcpetion, source is null"); }
					}
				}
				else
				{
					logger.Log(Level.Severe, "InterException is null, uri:" + uri.AbsoluteUri);
				}

				// No 407 from the inner exception and no response on the outer one means nothing
				// answered, for example on a name lookup failure or a timeout.
				if (webExcStatusCode != (int)HttpStatusCode.ProxyAuthenticationRequired
					&& exc.Response == null)
				{
					logger.Log(Level.Severe, "starts to throw exception code:" + webExcStatusCode.ToString());
					throw new ProxyConnectionException("Cannot connect to the proxy server");
				}
			
				HttpStatusCode statusCode;
				if (webExcStatusCode == (int) HttpStatusCode.ProxyAuthenticationRequired)
					statusCode = HttpStatusCode.ProxyAuthenticationRequired;
				else
					statusCode = ((HttpWebResponse)exc.Response).StatusCode;
				if (statusCode == HttpStatusCode.ProxyAuthenticationRequired)
				{
					logger.Log(Level.Warning,"Proxy Authentication required");
					throw new ProxyAuthenticationException("Error authenitcating with server");
				}
				else
				{
					// Any other status, for example 404 or 500, still proves the route works, so
					// the probe counts as a success.
					result = true;
				}
			}
			catch(Exception exc)
			{
				logger.Log(Level.Severe, "System exception at HttpAndDirectConnection");
				throw exc;
			}
			finally
			{
				// Closing the response releases the connection whether the probe succeeded or
				// threw.
				if (response!= null)
					response.Close();
			}
			return result;
		}

        public string User
		{
			set{user = value;}
		}

		/// <summary>
		/// Disposes any previous value and stores a copy, so the caller keeps ownership of the
		/// SecureString it passes in.
		/// </summary>
		public SecureString Password
		{
			set
			{
                if (pssword != null)
                {
                    pssword.Dispose();
                }
                pssword = value.Copy();
			}
		}

		/// <summary>
		/// Setter for logger.
		/// </summary>
		public ILogger Logger
		{
			set{logger = value;}
		}

        public static bool ShowDialog
        {
            get { return showDialog; }
            set { showDialog = value; }
        }

		public int MaxFail
		{
			set{maxAttempts = value;}
		}

		public string DialogTitle
		{
			set{dialogTitle = value;}
		}

		public string DialogHeading
		{
			set{dialogHeading = value;}
		}

		public string DialogUser
		{
			set{dialogUser = value;}
		}

		public string DialogPassword
		{
			set{dialogPassword = value;}
		}

		public string DialogSavePassword
		{
			set{dialogSavePassword = value;}
		}

		public string DialogOk
		{
			set{dialogOK = value;}
		}

		public string DialogCancel
		{
			set{dialogCancel = value;}
		}
		public string UserAgent
		{
			set{userAgent= value;}
		}

		/// <summary>
		/// Builds a fresh bean and route list, then chooses a route from the system proxy settings.
		/// With no system proxy, or a bypassed URI, it returns one direct route without probing,
		/// and the bean keeps its default values. Otherwise the proxy's host and port become the
		/// only route and Connect probes it, which either fills the bean or throws.
		/// </summary>
		public ConnectionSettingsBean GetConnectionForURL(string url)
		{
			connectionSettingsBean = new ConnectionSettingsBean();
			connectionList = new ArrayList();
			Uri uri = null;
			try
			{
				uri = new Uri(url);
			}
			catch(System.FormatException)
			{
				logger.Log(Level.Severe,"Invalid Uri Format");
				throw new System.FormatException("Invalid Uri Format");
			}
			catch(System.ArgumentNullException)
			{
				logger.Log(Level.Severe,"Uri set to null reference");
				throw new System.ArgumentNullException("Url set to null reference");
			}

			IWebProxy systemWebProxy;
			// The system proxy is read under impersonation, the same way HttpAndDirectConnection
			// looks up stored credentials.
			using(new ImpersonateHelper())
			{
				systemWebProxy = WebRequest.GetSystemWebProxy();
			}

			if (systemWebProxy == null || systemWebProxy.IsBypassed(uri))
			{
				connectionList.Add(ConnectionType.DirectConnection());		
				logger.Log(Level.Info,"Direct connection found");
			}
			else
			{				
				// GetProxy returns the proxy URI chosen for this target; its host and port become
				// the route.
				Uri proxyUri = systemWebProxy.GetProxy(uri);

				Connection proxyConn = ConnectionType.ProxyConnection(proxyUri.Host,proxyUri.Port);									
				connectionList.Add(proxyConn);
				logger.Log(Level.Info,"Proxy connection found:" + proxyUri.ToString());

                this.Connect(uri);
            }
			return connectionSettingsBean;
		}
	}
}
