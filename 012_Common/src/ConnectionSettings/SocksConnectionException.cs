using System;

namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// Exception thrown in case there was an error creating a socks connection
	/// </summary>
	public class SocksConnectionException : ApplicationException
	{
		/// <summary>
		/// Exception type for SOCKS connection failures, with an optional inner cause.
		/// </summary>
		public SocksConnectionException(){}
		public SocksConnectionException(string str):base(str){}
		public SocksConnectionException(string str,Exception exc):base(str,exc){}
	}
}
