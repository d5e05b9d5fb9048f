using System;
namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// This is a self defined exception for Database 
	/// operation exception.	</p>
	/// </summary>
	[Serializable]
	public class SQLException : System.Exception 
	{
		private int errno;
		
		public SQLException() : base("Unknown SQL error") 
		{
		}
		
		public SQLException(String message) : base(message)
		{
		}
		
		public SQLException(String message, int err) : base(message)
		{
			this.errno = err;
		}
		
		public int GetError() 
		{
			return (this.errno);
		}
	}
}
