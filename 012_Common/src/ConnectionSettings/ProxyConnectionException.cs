using System;

namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// Thrown in case there was an error creating a http connection
	/// </summary>
	public class ProxyConnectionException : ApplicationException
	{
		/// <summary>
		/// Thrown when no candidate route could reach the server.
		/// </summary>
		public ProxyConnectionException(){}
		public ProxyConnectionException(string str):base(str){}
		public ProxyConnectionException(string str,Exception exc):base(str,exc){}
	}
}
