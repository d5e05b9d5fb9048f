namespace Parser.Item
{
	/// <summary>
	/// <p>Description:	
	/// The value of one column of a tuple: a string, an integer or NULL.
	/// As in SQL, a comparison with NULL is false.	</p>
	/// </summary>
	internal abstract class DataItem
	{
		public abstract bool isNull();

		/// <summary>
		/// the sum of this item and another of the same type.
		/// </summary>
		public abstract object plus(DataItem item);

		/// <summary>
		/// compares this item to another of the same type, both not NULL.
		/// </summary>
		/// <returns>less than zero, zero or greater than zero</returns>
		protected abstract int compareTo(DataItem item);

		public bool eq(DataItem item)
		{
			return (this.comparable(item) && this.compareTo(item) == 0);
		}

		public bool ge(DataItem item)
		{
			return (this.comparable(item) && this.compareTo(item) >= 0);
		}

		public bool le(DataItem item)
		{
			return (this.comparable(item) && this.compareTo(item) <= 0);
		}

		private bool comparable(DataItem item)
		{
			if (this.isNull() || item.isNull())
			{
				return (false);
			}
			if (this.GetType() != item.GetType())
			{
				throw new Parser.Relative.SQLException("Invalidate compare operand", 7);
			}
			return (true);
		}
	}
}
