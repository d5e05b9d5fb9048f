using System;

namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// This is an implementation of the data structure Relation.	
	/// It contains a MetaData object and lots of tuples.</p>
	/// </summary>	
	internal class Relation
	{
		private TupleList tuples;
		
		public Relation(MetaData meta) 
		{
			tuples = new TupleList(meta);
		}
		
		public Relation(TupleList tuples) 
		{
			this.tuples = tuples;
		}
		
		public MetaData getMetaData() 
		{
			return ((MetaData) this.tuples.GetMetaData());
		}
		
		public void addTuple(Tuple tup) 
		{
			this.tuples.addTuple(tup);
		}
	}
}
