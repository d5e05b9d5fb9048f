using System;

namespace Parser.Item
{
	/// <summary>
	/// <p>Description:	
	/// A string value of a column.	</p>
	/// </summary>
	internal class StringItem : DataItem
	{
		private String value;

		public StringItem(String value)
		{
			this.value = value;
		}

		public override bool isNull()
		{
			return (false);
		}

		public override object plus(DataItem item)
		{
			return (new StringItem(this.value + ((StringItem) item).value));
		}

		protected override int compareTo(DataItem item)
		{
			return (String.CompareOrdinal(this.value, ((StringItem) item).value));
		}

		public override bool Equals(object obj)
		{
			return (obj is StringItem && this.value.Equals(((StringItem) obj).value));
		}

		public override int GetHashCode()
		{
			return (this.value.GetHashCode());
		}

		public override string ToString()
		{
			return (this.value);
		}
	}
}
