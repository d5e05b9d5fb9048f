using Parser.Item;
using System;
using System.Text;

namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// This is an implementation of the data structure Tuple.	
	/// It contains lots of items.</p>
	/// </summary>	
	internal class Tuple
	{
		private MetaData meta;
		private Parser.Util.List values;
		
		public Tuple(MetaData meta, Parser.Util.List values) 
		{
			this.meta = meta;
			this.values = values;
		}
		
		public DataItem getValue(String column) 
		{
			int index = this.meta.getColumnIndex(column);
			return (this.getValue(index));
		}
		
		public DataItem getValue(int index) 
		{
			try 
			{
				return ((DataItem) this.values.get(index));
			}
			catch (System.Exception) 
			{
				throw new Parser.Relative.SQLException(
					"Can not find column which index is " + (index).ToString());
			}
		}
		
		public int getColumnType(String column) 
		{
			return (this.meta.getColumnType(column));
		}
		
		public override string ToString() 
		{
			StringBuilder sb = new StringBuilder();
			Parser.Util.Iterator it = values.iterator();
			while (it.hasNext()) 
			{
				DataItem di = (DataItem) it.next();
				sb.Append(di).Append(" ");
				for (int i=0;i<(10-di.ToString().Length);i++)
					sb.Append(" ");
			}
			return (sb.ToString());
		}
		
		/// <summary>
		/// override method of the Object class.
		/// Determines if the Tuple is equal to another.	
		/// </summary>
		/// <param name="obj">the Object to test for equality.</param>
		/// <returns>true if the object equals to this,false otherwise</returns>
		public override bool Equals(object obj) 
		{
			if (obj is Tuple) 
			{
				Tuple tup = (Tuple) obj;
				Parser.Util.List list = tup.values;
				if (!this.meta.Equals(tup.meta)) 
				{
					return (false);
				}
				
				if (this.values.size()!=list.size()) 
				{
					return (false);
				}
				for (int i=0;i<this.values.size();i++) 
				{
					if (!this.values.get(i).Equals(list.get(i))) 
					{
						return (false);
					}
				}
				return (true);
			}
			return (false);
		}
		
		/// <summary>
		/// Returns a hash code for this tuple.
		/// </summary>
		/// <returns>a hash code for this tuple.</returns>
		public override int GetHashCode() 
		{
			int hash = this.meta.GetHashCode();
			for (int i=0;i<this.values.size();i++) 
			{
				hash ^= this.values.get(i).GetHashCode();
			}
			return (hash);
		}
	}
}
