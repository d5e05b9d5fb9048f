namespace Parser.Util
{
	/// <summary>
	/// <p>Description:	
	/// An ordered collection of objects, implemented by ArrayList and LinkedList.	</p>
	/// </summary>
	internal interface List
	{
		void add(object o);
		bool contains(object o);
		int size();
		Iterator iterator();
		object[] toArray();
		object get(int i);
	}
}
