namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// This class searches for a possible connection type.
	/// </summary>
	public class Connection
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public Connection()
		{
			// no-op
		}

		/// <summary>
		/// Holds one candidate route. HostIP and HostPort stay null and 0 for a direct connection.
		/// </summary>
		private CONNECTION_TYPE connectionType;
		
		//Method to get the connection type from the attribute
		public CONNECTION_TYPE ConnectionType
		{
			get{return connectionType;}
			set{connectionType = value;}
		}

		private string hostIP;
		
		//Method to get the host ip from the attribute
		public string HostIP
		{
			get{return hostIP;}
			set{hostIP = value;}
		}
		
		private int hostPort;
		
		//Method to get the host port from the attribute
		public int HostPort
		{
			get{return hostPort;}
			set{hostPort = value;}
		}
	}
}
