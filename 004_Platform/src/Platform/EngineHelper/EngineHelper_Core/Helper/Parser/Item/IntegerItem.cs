namespace Parser.Item
{
	/// <summary>
	/// <p>Description:	
	/// An integer value of a column.	</p>
	/// </summary>
	internal class IntegerItem : DataItem
	{
		private int value;

		public IntegerItem(int value)
		{
			this.value = value;
		}

		public override bool isNull()
		{
			return (false);
		}

		public override object plus(DataItem item)
		{
			return (new IntegerItem(this.value + ((IntegerItem) item).value));
		}

		protected override int compareTo(DataItem item)
		{
			return (this.value.CompareTo(((IntegerItem) item).value));
		}

		public override bool Equals(object obj)
		{
			return (obj is IntegerItem && this.value == ((IntegerItem) obj).value);
		}

		public override int GetHashCode()
		{
			return (this.value);
		}

		public override string ToString()
		{
			return (this.value.ToString());
		}
	}
}
