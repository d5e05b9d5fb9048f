using System; 
using System.Collections;
using System.Text;

namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// This is an implementation of the IResultSetMetaData interface.	
	/// </p>
	/// </summary>	
	internal class MetaData : IResultSetMetaData
	{
		private Hashtable typeMap;
		private HeadInfo[] list;

		public MetaData(Hashtable m)
		{
			this.typeMap = m;
			this.list = new HeadInfo[m.Count];
			foreach (DictionaryEntry d in this.typeMap)
			{
				HeadInfo hi = (HeadInfo)d.Value;
				this.list[hi.getIndex()] = hi;
			}
		}

		public int getColumnType(String name)
		{
			int index = this.getColumnIndex(name);
			return (this.GetColumnType(index));
		}

		public int GetColumnType(int index)
		{
			return (this.getHeadInfo(index).getHeadType());
		}

		public int getColumnIndex(String name)
		{
			try
			{
				return (((HeadInfo)this.typeMap[name]).getIndex());
			}
			catch (NullReferenceException)
			{
				throw new Parser.Relative.SQLException("Can not find column: " + name);
			}
		}

		public String getName(int index)
		{
			return (this.getHeadInfo(index).getName());
		}

		public int getColumnDepth(String name)
		{
			int index = this.getColumnIndex(name);
			return (this.getColumnDepth(index));
		}

		public int getColumnDepth(int index)
		{
			return (this.getHeadInfo(index).getDepth());
		}

		public int GetColumnCount()
		{
			return (this.list.Length);
		}

		public String GetColumnName(int column)
		{
			return (this.getHeadInfo(column).getColumn());
		}

		public String GetTableName(int column)
		{
			return (this.getHeadInfo(column).getTable());
		}

		public String GetSchemaName(int column)
		{
			return (this.getHeadInfo(column).getSchema());
		}

		public HeadInfo getHeadInfo(int index)
		{
			try
			{
				return (this.list[index]);
			}
			catch (System.Exception)
			{
				throw new Parser.Relative.SQLException(
					"Can not find column which index is " + (index).ToString());
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				for (int i = 0; i < this.GetColumnCount(); i++)
				{
					String a = this.GetColumnName(i);
					sb.Append(a).Append(" ");
					for (int j = 0; j < (15 - a.Length); j++)
						sb.Append(" ");
				}
			}
			catch (System.Exception)
			{
			}
			return (sb.ToString());
		}

		public override bool Equals(object obj)
		{
			if (obj is MetaData)
			{
				MetaData md = (MetaData)obj;
				if (this.list.Length != md.list.Length)
				{
					return (false);
				}
				for (int i = 0; i < this.list.Length; i++)
				{
					if (!this.list[i].Equals(md.list[i]))
					{
						return (false);
					}
				}
				return (true);
			}
			return (false);
		}

		public override int GetHashCode()
		{
			int hash = 0;
			for (int i = 0; i < this.list.Length; i++)
			{
				hash ^= this.list[i].GetHashCode();
			}
			return (hash);
		}
	}
}
