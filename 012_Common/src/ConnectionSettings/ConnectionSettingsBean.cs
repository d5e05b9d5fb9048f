using System;
using System.Net;
using System.Security;

namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// Bean that is set by the connection settings.
	/// </summary>
	public class ConnectionSettingsBean
	{
		/// <summary>
		/// Result of a lookup: the route found and any proxy credentials for it.
		/// </summary>
		private bool storecredentials, needsAuthentication;
		private CONNECTION_TYPE type;
		private string user, hostAddress;
		private int hostPort;
		SecureString password;

		public ConnectionSettingsBean()
		{}


        /// <summary>
        /// Disposes the owned password copy. Password returns this same instance, so readers must
        /// not use it after the bean is collected.
        /// </summary>
        ~ConnectionSettingsBean()
        {
            if (password != null)
            {
                password.Dispose();
            }
        }
		
		/// <summary>
		/// If true the password should be stored in the cache
		/// </summary>
		public bool StoreCredentials
		{
			get{return storecredentials;}
			set{storecredentials = value;}
		}
		
		/// <summary>
		/// Type of connection NONE, DIRECT, PROXY or SOCK
		/// </summary>
		public CONNECTION_TYPE ConnectionType
		{
			get{return type;}
			set{type = value;}
		}
		
		/// <summary>
		/// The host name or ip
		/// </summary>
		public string HostAddress
		{
			get{return hostAddress;}
			set{hostAddress = value;}
		}
		
		/// <summary>
		/// The host port
		/// </summary>
		public int HostPort
		{
			get{ return hostPort;}
			set{ hostPort = value;}
		}
		
		/// <summary>
		/// When true access to the proxy requires authentication
		/// </summary>
		public bool NeedsAuthentication
		{
			get{ return needsAuthentication;}
			set{ needsAuthentication = value;}
		}
		
		/// <summary>
		/// The user name to access the proxy
		/// </summary>
		public string User
		{
			get{ return user;}
			set{ user = value;}
		}
		
		/// <summary>
		/// The password to access the proxy
		/// </summary>
		public SecureString Password
		{
			get{return password;}
			set
			{
                if (password != null)
                {
                    password.Dispose();
                }
                // Keeps a copy and disposes the previous one. The bean owns its password, and the
                // caller still owns the value it passed.
                password = value.Copy();
			}
		}

		public NetworkCredential NetworkCredential(string userName, SecureString password)
		{			
			int slashIndex = userName.IndexOf("\\");
			int atIndex = userName.IndexOf("@");
			if (slashIndex > 0)
			{
				//Domain is prepended like 'domain\username'
				string domain = userName.Substring(0, slashIndex);
				userName = userName.Substring(slashIndex+1);
				return new NetworkCredential(userName, password, domain);
			}
			else if (atIndex > 0)
			{
				//Domain is appended like 'username@domain.com'
				string domain = userName.Substring(atIndex+1);
				userName = userName.Substring(0,atIndex);
				return new NetworkCredential(userName, password, domain);
			}
			else
			{
				return new NetworkCredential(userName, password);
			}
		}
	}
}
