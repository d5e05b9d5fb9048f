namespace Parser.Item
{
	/// <summary>
	/// <p>Description:	
	/// The NULL value of a column.	</p>
	/// </summary>
	internal class NullItem : DataItem
	{
		public override bool isNull()
		{
			return (true);
		}

		public override object plus(DataItem item)
		{
			return (this);
		}

		protected override int compareTo(DataItem item)
		{
			return (0);
		}

		public override bool Equals(object obj)
		{
			return (obj is NullItem);
		}

		public override int GetHashCode()
		{
			return (0);
		}

		public override string ToString()
		{
			return ("NULL");
		}
	}
}
