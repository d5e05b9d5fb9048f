using System;
namespace Parser.Util
{
    /// <summary>	
    /// <p>Description:	Data Type define 		</p>
    /// </summary>

    internal sealed class DataType
    {
        /// <summary>	No Data Type define.			</summary>	
        public const int UNDEF = -1;

        /// <summary>	NULL Data Type define.			</summary>	
        public const int NULL = 0;

        /// <summary>	INTEGER Data Type define.		</summary>
        public const int INTEGER = 1;

        /// <summary>	REAL Data Type define.			</summary>
        public const int REAL = 2;

        /// <summary>	STRING Data Type define.		</summary>
        public const int STRING = 3;

        private DataType()
        {
        }
    }
}
