using Parser.Util;
using System;

namespace Parser.Relative 
{
	/// <summary>
	/// <p>Description:	
	/// This is an implementation of the data structure HeadInfo.	
	/// It contains the information of the table's heads.</p>
	/// </summary>	
	internal class HeadInfo 
	{
		private String name;
		private String column;
		private String table;
		private String schema;
		private int type;
		private int index;
		private int depth;
		private Object headID;
		
		public HeadInfo(String name, int type, int index, int depth, Object id)
		{
			this.name = name;
			String[] sl = name.Split('.');
			if (sl.Length == 3) 
			{
				this.schema = sl[0];
				this.table = sl[1];
				this.column = sl[2];
			}
			else 
			{
				this.column = name;
			}
			this.type = type;
			this.index = index;
			this.depth = depth;
			this.headID = id;
		}

		public HeadInfo(String name, int type, int index)
			: this (name, type, index, 0, null) {}
		
		public int getIndex() 
		{
			return (this.index);
		}
		
		public int getHeadType() 
		{
			return (this.type);
		}
		
		public String getName() 
		{
			return (this.name);
		}
		
		public String getSchema() 
		{
			return this.schema;
		}
		
		public String getTable() 
		{
			return this.table;
		}
		
		public String getColumn() 
		{
			return this.column;
		}
		
		public int getDepth() 
		{
			return (this.depth);
		}

		public Object getID()
		{
			return (headID);
		}
		
		public override bool Equals(object obj) 
		{
			if (obj is HeadInfo) 
			{
				HeadInfo info = (HeadInfo) obj;
				if (!this.name.Equals(info.name)) 
				{
					return (false);
				}
				if (this.type!=info.type) 
				{
					return (false);
				}
				if (this.index!=info.index) 
				{
					return (false);
				}
				if (this.depth!=info.depth) 
				{
					return (false);
				}
				return (true);
			}
			return (false);
		}
		
		public override int GetHashCode() 
		{
			return (this.name.GetHashCode() ^
				this.type.GetHashCode() ^
				this.index.GetHashCode() ^
				this.depth.GetHashCode());
		}
		
		public override string ToString() 
		{
			return (this.name);
		}
	}
}
