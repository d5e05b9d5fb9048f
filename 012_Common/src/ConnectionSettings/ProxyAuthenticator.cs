/*
 * Prompts the user for proxy credentials and checks them with HEAD requests. Authenticate calls
 * Connect up to maxAttempts times. Each call shows a login dialog on its own STA thread and builds
 * a WebProxy from the bean's host and port with the entered credentials. On success it copies the
 * user name, password and save-password choice into the caller's ConnectionSettingsBean. Pressing
 * Cancel sets canceled, which ends the loop, and Logger must be set beforehand because failures
 * are logged.
 */
using System;
using System.Net;
using System.Security;
using System.Threading;
using Telrevex.ConnectionSettings;
using Common.telrevex_util;
using Telrevex.UNC_Authenticator;
using Telrevex.Util.Log;

namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// This class manages the connection with proxy-authentication.
	/// </summary>
	public class ProxyAuthenticator
	{
		/// <summary>
		/// With the default of 3, an Authenticate call shows at most three dialogs; MaxFail changes
		/// this limit.
		/// </summary>
		private int maxAttempts = 3;
		private bool canceled = false;
        /// <summary>
        /// Static, so this value and proxy_password are shared by every instance.
        /// </summary>
        private static string proxy_user = string.Empty;
        private static SecureString proxy_password = null;

		private string dialogTitle, dialogHeading, dialogUser, dialogPassword;
		private string dialogSavePassword, dialogOk, dialogCancel;
		private LoginInfo loginDialog;
		private ILogger logger;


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
			set{dialogOk = value;}
		}

		public string DialogCancel
		{
			set{dialogCancel = value;}
		}

		/// <summary>
		/// Setter for Logger
		/// </summary>
		public ILogger Logger
		{
			set{logger = value;}
		}

		/// <summary>
		/// True if the user cancels the authentication.
		/// </summary>
		public bool Canceled
		{
			get{return canceled;}
		}

		/// <summary>
		/// Setter for MaxFail, maximum number of attempts to authenticate.
		/// </summary>
		public int MaxFail
		{
			set{maxAttempts = value;}
		}

        public static string Proxy_user
        {
            get { return proxy_user; }
            set { proxy_user = value; }
        }

        public static SecureString Proxy_password
        {
            get { return proxy_password; }
            set
            {
                if (proxy_password != null)
                    proxy_password.Dispose();
                proxy_password = value.Copy();
            }
        }

		public ProxyAuthenticator()
		{}


        ~ProxyAuthenticator()
        {
            if (proxy_password != null)
                proxy_password.Dispose();
        }

		/// <summary>
		/// Resets canceled, then retries Connect until one call returns true, the attempts run out
		/// or the user cancels. Example: with maxAttempts 3, two wrong passwords followed by a
		/// correct one make the third call return true.
		/// </summary>
		public bool Authenticate(Uri uri, ConnectionSettingsBean connectionSettingsBean)
		{
			int i = 0;
			canceled = false;
			for(; i < maxAttempts && !canceled;i++)
			{
				if(Connect(uri,connectionSettingsBean))
				{						
					return true;					
				}
			}
			logger.Log(Level.Info,"Could not authenticate to the Http proxy server");
			return false;
		}

		/// <summary>
		/// Returns true only when exc is a WebException carrying a response whose status is
		/// anything other than 407. A null argument, a non-web exception or a missing response
		/// gives false.
		/// </summary>
		private bool ExceptionForAuthRequired(Exception exc)
		{
			bool authRequired=false;
			if(exc is WebException)
			{
				WebException webExc = exc as WebException;
				if (webExc.Response != null
					&& (((HttpWebResponse)webExc.Response).StatusCode != HttpStatusCode.ProxyAuthenticationRequired ))
				{
					authRequired = true;
				}
			}
			return authRequired;
		}
		private bool Connect(Uri uri, ConnectionSettingsBean connection)
		{						
			HttpWebRequest request = null;
			HttpWebResponse response = null;
			string host = connection.HostAddress;
			int port = connection.HostPort;
			bool result = false;

			try
			{
				request = (HttpWebRequest) WebRequest.Create(uri);
				request.Method = "HEAD";

				// The login dialog runs on a separate STA thread, as Windows Forms dialogs
				// require, and Join blocks until it closes, so loginDialog is set before it is
				// read.
				Thread t = new Thread(new ThreadStart(LoadDialog));
				t.SetApartmentState(ApartmentState.STA);
				t.Start();
				t.Join();

				if(loginDialog.UserCanceled) 
				{
					canceled = true;					
					logger.Log(Level.Fine,"The user pressed cancel");
					// The catch below handles this and only logs it; Authenticate then stops
					// because canceled is true.
					throw new ProxyAuthenticationException("User Cancel authentication");	
				}
				WebProxy proxyAddresss = new WebProxy(host,port);

				connection.User = loginDialog.UserName;

                // The bean setter stores a copy of this empty string and the characters are
                // appended to that copy, so disposing the local afterwards leaves the bean's
                // password intact.
                using (SecureString password = new SecureString())
                {
                    connection.Password = password;
                    Array.ForEach<char>(loginDialog.Password.ToCharArray(), connection.Password.AppendChar);
                }

				connection.StoreCredentials = loginDialog.SavePassword;

				proxyAddresss.Credentials = connection.NetworkCredential(loginDialog.UserName,connection.Password);

				request.Proxy =  proxyAddresss;
				response = (HttpWebResponse)request.GetResponse();
				result = true;
			}
			catch(Exception exc)
			{	
				if(ExceptionForAuthRequired(exc.InnerException)
                    || ExceptionForAuthRequired(exc))
				{
					result = true;

					using (SecureString password = new SecureString())
                    {
                        connection.User = loginDialog.UserName;
                        connection.Password = password;
                        Array.ForEach<char>(loginDialog.Password.ToCharArray(), connection.Password.AppendChar);
                    }
				}
                else
                {
                    logger.Log(Level.Info, "Could not authenticate to the server", exc);
                }
			}
			finally
			{
				if (response != null)
					response.Close();
			}
			return result;
		}

		private void LoadDialog()
		{		
			loginDialog = LoginDialog.GetLoginInfo(dialogTitle,dialogHeading,
				dialogUser,dialogPassword, dialogSavePassword,
				dialogOk,dialogCancel);
		}
	}
}
