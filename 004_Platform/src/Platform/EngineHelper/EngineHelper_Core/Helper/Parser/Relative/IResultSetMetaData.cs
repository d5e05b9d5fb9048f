using System;

namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// The description of the columns of a result: their count, names, types, tables and schemas.	</p>
	/// </summary>
	internal interface IResultSetMetaData
	{
		int GetColumnCount();
		String GetColumnName(int column);
		int GetColumnType(int column);
		String GetTableName(int column);
		String GetSchemaName(int column);
	}
}
