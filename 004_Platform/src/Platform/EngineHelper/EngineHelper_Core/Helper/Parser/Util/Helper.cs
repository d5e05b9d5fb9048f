using Parser.Item;
using Parser.Relative;
using System;
using System.Collections;

namespace Parser.Util
{
	/// <summary>
	/// <p>Description:	
	/// Some static utility methods for users.	</p>
	/// </summary>
	internal sealed class Helper
	{
	    private Helper() 
		{
		}
		
		/// <summary>
		/// get the distinct items based on the input.
		/// </summary>
		/// <param name="all">the flag which determines whether the unique operator is applied.</param>
		/// <param name="items">the source</param>
		/// <returns>the distinct item list</returns>
		public static DataItem[] distinct(bool all,DataItem[] items) 
		{
			if (!all) 
			{
				List list = new Util.ArrayList();
				for (int i=0;i<items.Length;i++) 
				{
					if (!list.contains(items[i])) 
					{
						list.add(items[i]);
					}
				}
				DataItem[] ret = new DataItem[list.size()];
				Array.Copy(list.toArray(),ret,ret.Length);
				return (ret);
			}
			return (items);
		}
		
		/// <summary>
		/// sum method of three group functions
		/// </summary>
		/// <param name="group">the data items</param>
		/// <returns>the sum value of DataItem</returns>
		public static DataItem sum(DataItem[] group) 
		{
			DataItem ret = new NullItem();
			for (int i=0;i<group.Length;i++) 
			{ 
				DataItem di = group[i];
				if (ret.isNull()) 
				{
					ret = di;
				}
				else 
				{
					if (!di.isNull()) 
					{
						ret = (DataItem) ret.plus(di);
					}
				}
			}
			return (ret);
		}
		
		/// <summary>
		/// min method of three group functions
		/// </summary>
		/// <param name="group">the data items</param>
		/// <returns>the min value of DataItem</returns>
		public static DataItem min(DataItem[] group) 
		{
			DataItem ret = new NullItem();
			for (int i=0;i<group.Length;i++) 
			{ 
				DataItem di = group[i];
				if (ret.isNull()) 
				{
					ret = di;
				}
				else if (ret.ge(di)) 
				{
					ret = di;
				}
			}
			return (ret);
		}
		
		/// <summary>
		/// max method of three group functions
		/// </summary>
		/// <param name="group">the data items</param>
		/// <returns>the max value of DataItem</returns>
		public static DataItem max(DataItem[] group) 
		{
			DataItem ret = new NullItem();
			for (int i=0;i<group.Length;i++) 
			{ 
				DataItem di = group[i];
				if (ret.isNull()) 
				{
					ret = di;
				}
				else if (ret.le(di)) 
				{
					ret = di;
				}
			}
			return (ret);
		}
		
		/// <summary>
		/// convert a linked list to an array list.
		/// </summary>
		/// <param name="link">the linked list</param>
		/// <returns>the array list</returns>
		public static ArrayList linkedToArray(List link) 
		{
			Iterator it = link.iterator();
			ArrayList al = new ArrayList(link.size());
			while (it.hasNext()) 
			{
				al.add(it.next());
			}
			return (al);
		}
		
		/// <summary>
		/// replaces all ' ','-','/','(' and ')' to '_'
		/// </summary>
		/// <param name="name">the source string.</param>
		/// <returns>the source string.</returns>
		public static string ReplaceName(string name) 
		{
			return (name.Replace(' ','_').Replace('-','_').Replace('/','_').Replace('(','_').Replace(')','_'));
		}
	}
}
