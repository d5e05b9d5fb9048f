namespace Parser.Util
{
	internal class Itr : Iterator 
	{
		private LinkedList parent;
		private int cursor;
		
		public Itr(LinkedList p) 
		{
			this.parent = p;
		}
		
		public bool hasNext() 
		{
			if (this.cursor==this.parent.size()) 
			{
				return (false);
			}
			return (true);
		}
		
		public object next() 
		{
			return (this.parent.get(this.cursor++));
		} 
		
		public void remove() 
		{
			LinkedList ll = this.parent;
			Itr it = this;
			int i = cursor - 1;
			it.cursor = i;
			ll.remove(i);
		}
	}
}
