using Parser.Item;
using Parser.Util;
using System;

namespace Parser.Relative 
{
	/// <summary>
	/// <p>Description:	
	/// This is an implementation of the data structure Group.	
	/// It contains a list of heads and lots of tuples.</p>
	/// </summary>	
	internal class Group 
	{
		private Util.List headList;
		private List tupList = new LinkedList();
		private ArrayList groupID =new ArrayList();

		
		public Group(List hlist,ArrayList values) 
		{
			this.groupID.addAll(values);
			this.headList = hlist;
		}
		
		public bool equalID(ArrayList ID) 
		{
			if (this.groupID.size() != ID.size()) 
			{
				return (false);
			}
			for (int i=0;i<this.groupID.size();i++) 
			{
				if (!((DataItem) this.groupID.get(i)).eq((DataItem) ID.get(i))) 
				{
					return (false);
				}
			}
			return (true);
		}
		
		public void addTuple(Tuple tup) 
		{
			this.tupList.add(tup);

		}
		
		public Parser.Util.Iterator tuples() 
		{
			return (this.tupList.iterator());
		}
		
		public int size() 
		{
			return (this.tupList.size());
		}
		
		public Util.Iterator heads() 
		{
			return (this.headList.iterator());
		}
	}
}
