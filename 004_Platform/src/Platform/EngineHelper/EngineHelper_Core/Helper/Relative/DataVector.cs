using Parser.Item;
using System;

namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// One column of a SliceList: its name, item type, head ID and values, and its
	/// state, the depth of group functions around it (0 a plain column, -1 one that fits any depth).	</p>
	/// </summary>
	internal class DataVector
	{
		private String name;
		private int type;
		private int state;
		private Object id;
		private DataItem[] values;

		public DataVector(String name, int type, int state, Object id, DataItem[] values)
		{
			this.name = name;
			this.type = type;
			this.state = state;
			this.id = id;
			this.values = values;
		}

		public String getName()
		{
			return (this.name);
		}

		public int getItemType()
		{
			return (this.type);
		}

		public int getState()
		{
			return (this.state);
		}

		public Object getID()
		{
			return (this.id);
		}

		public int length()
		{
			return (this.values.Length);
		}

		public DataItem[] vectorValue()
		{
			return (this.values);
		}
	}
}
