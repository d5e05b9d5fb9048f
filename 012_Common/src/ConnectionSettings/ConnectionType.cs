using System;

namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// This class contains the constructors for the connection types.
	/// </summary>
	public class ConnectionType
	{
		/// <summary>
		/// Constructor for a direct connection
		/// </summary>
		/// <returns>Connection with the CONNECTION_TYPE as DIRECT</returns>
		public static Connection DirectConnection()
		{
			Connection con = new Connection();
			con.ConnectionType = CONNECTION_TYPE.DIRECT;
			return con;
		}
		
		/// <summary>
		/// Constructor for a proxy connection (Http)
		/// </summary>
		/// <param name="hostIP">String containing the host ip and port</param>
		/// <returns>Connection with the type PROXY and the host and port of the string</returns>
		public static Connection ProxyConnection(string hostIP)
		{
			hostIP = hostIP.Trim();
			Connection con = new Connection();
			con.ConnectionType = CONNECTION_TYPE.PROXY;

			int divider = 0;

			if(hostIP.StartsWith("https="))
			{
				hostIP = hostIP.Substring(6);
			}
			else if(hostIP.StartsWith("https://"))
			{
				hostIP = hostIP.Substring(8);
			}
			else if(hostIP.StartsWith("http="))
			{
				hostIP = hostIP.Substring(5);
			}
			else if(hostIP.StartsWith("http://"))
			{
				hostIP = hostIP.Substring(7); 
			}

			try
			{			
				divider = hostIP.IndexOf(":");
				// Example: "p1:3128" gives host "p1" and port 3128, while "p1" gives port 8080. A
				// port that does not parse leaves HostIP set and HostPort 0, because the exception
				// is swallowed.
				if(divider > 0) 
				{
					con.HostIP = hostIP.Substring(0,divider).Trim();
					con.HostPort = int.Parse(hostIP.Substring(divider +1).Trim());
				}
				else
				{
					con.HostIP = hostIP.Trim();
					con.HostPort = 8080;
				}
			}
			catch(Exception){} //Ignore errors in conversion or substring
			   
			
			return con;
		}

        /// <summary>
        /// Used for the system proxy, where the host and port are already separate.
        /// </summary>
        public static Connection ProxyConnection(string host, int port)
        {
            Connection con = new Connection();
            con.ConnectionType = CONNECTION_TYPE.PROXY;
            con.HostIP = host;
            con.HostPort = port;

            return con;
        }
		/// <summary>
		/// Constructor for a socket connection
		/// </summary>
		/// <param name="hostIP">String containing the host ip and port</param>
		/// <returns>Connection with the type SOCK, the host and port of the string</returns>
		public static Connection SocksConnection(string hostIP)
		{
			hostIP = hostIP.Trim();			     
			Connection con = new Connection();
			con.ConnectionType = CONNECTION_TYPE.SOCK;
			int divider = 0;
			

			if(hostIP.StartsWith("socks="))
			{
				hostIP = hostIP.Substring(6);
			}
			else if(hostIP.StartsWith("socks://"))
			{
				hostIP = hostIP.Substring(8);
			}
			          

			try
			{						
				divider = hostIP.IndexOf(":");
				if(divider > 0)
				{
					con.HostIP = hostIP.Substring(0,divider).Trim();
					con.HostPort = int.Parse(hostIP.Substring(divider +1).Trim());
				}
				else
				{
					con.HostIP = hostIP.Trim();
					con.HostPort = 8080;
					
				}
			}
			catch(Exception){} //Ignore errors in parsing hostIP.			   
			return con;
			
		}
	}
}
