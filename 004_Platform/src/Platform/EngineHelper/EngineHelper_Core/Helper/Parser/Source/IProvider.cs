using Parser.Relative;

namespace Parser.Source
{
	/// <summary>
	/// <p>Description:	
	/// A data source of the query engine: gives the Relation of one table.	</p>
	/// </summary>
	internal interface IProvider
	{
		Relation GetRelation();
	}
}
