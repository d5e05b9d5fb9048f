using System; 
namespace Parser.Util
{
	internal class ErrorMap 
	{
		private int error;
		private string message;

		public static ErrorMap SQL_0013 = new ErrorMap(1,"Unknow data type information");
		public static ErrorMap SQL_002 = new ErrorMap(2,"Not a GROUP BY expression");
		public static ErrorMap SQL_003 = new ErrorMap(3,"Nested too deeply");            
		public static ErrorMap SQL_004 = new ErrorMap(4,"Group ID not found");
		public static ErrorMap SQL_005 = new ErrorMap(5,"Not all group expression");
		public static ErrorMap SQL_006 = new ErrorMap(6,"Invalidate compare operator");
		public static ErrorMap SQL_007 = new ErrorMap(7,"Invalidate compare operand");
		public static ErrorMap SQL_008 = new ErrorMap(8,"Group function not allowed here");
		public static ErrorMap SQL_001 = new ErrorMap(9,"Can not Connect to  Data Source");
		public static ErrorMap SQL_999 = new ErrorMap(999,"Unknown Error");
		
		private ErrorMap(int errno,String message) 
		{
			this.error = errno;
			this.message = message;
		}
	}
}
