using System; 
using System.Collections;

namespace Parser.Util
{
	internal class LinkedList : Parser.Util.List
	{
		private System.Collections.ArrayList list = new System.Collections.ArrayList();
		
		public void add(object o) 
		{
			this.list.Add(o);
		}
		
		public int size() 
		{
			return (this.list.Count);
		}
		
		public bool contains(object o) 
		{
			return (this.list.Contains(o));
		}
		
		public Iterator iterator() 
		{
			return (new Itr(this));
		}
		
		public object[] toArray() 
		{
			return (this.list.ToArray());
		}
		
		public object get(int i) 
		{
			return (this.list[i]);
		}
		
		public void remove(object o) 
		{
			this.list.Remove(o);
		}
		
		public void remove(int i) 
		{
			this.list.RemoveAt(i);
		} 
	}
}
