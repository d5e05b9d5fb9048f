namespace Parser.Util
{
	/// <summary>
	/// <p>Description:	
	/// Walks the elements of a List from the first to the last.	</p>
	/// </summary>
	internal interface Iterator
	{
		bool hasNext();
		object next();
		void remove();
	}
}
