namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// The tuples of a relation, in the order they were added, with the MetaData they share.	</p>
	/// </summary>
	internal class TupleList
	{
		private IResultSetMetaData meta;
		private Parser.Util.List tuples = new Parser.Util.LinkedList();

		public TupleList(MetaData meta)
		{
			this.meta = meta;
		}

		public IResultSetMetaData GetMetaData()
		{
			return (this.meta);
		}

		public void addTuple(Tuple tup)
		{
			this.tuples.add(tup);
		}
	}
}
