using System;
using System.Collections;
namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// Base for typed lists of IElement kept in an untyped ArrayList. Subclasses add typed indexers
    /// and may replace the list in their constructors.
    /// </summary>
    [System.Serializable]
	public class ElementList : IEnumerable
	{
		/// <summary>
		/// Protected list variable
		/// </summary>
		protected ArrayList list;

		#region Constructor
		/// <summary>
		/// Constructor is public in all instances of this class
		/// </summary>
		public ElementList()
		{
			this.list = new ArrayList();
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets the count of number of elements stored in the list
		/// </summary>
		public int Count
		{
			get
			{
				return this.list.Count;
			}
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// Sets an element at specified index. If the index is beyond the end of the list,
        /// the element is appended instead
		/// </summary>
		/// <param name="i">The location where element to be added</param>
		/// <param name="element">The element to be added</param>
		protected void addElementAt(int i, IElement element)
		{
            // An index at or past Count appends instead. For example, setting index 10 on a 3-item
            // list stores the element at index 3. A negative index reaches the else branch, and
            // ArrayList throws ArgumentOutOfRangeException.
            if (this.list.Count <= i)
                this.list.Add(element);
            else
            {
                this.list[i] = element;
            }
		}

		/// <summary>
		/// This functions returns an element at specified index.
		/// </summary>
		/// <param name="i">The index in the list from where element is required</param>
		/// <returns>Element at the specified index</returns>
		protected IElement getElementAt(int i)
		{
			// An out-of-range index throws ArgumentOutOfRangeException. The cast assumes only
			// IElement items were stored.
			return (IElement) this.list[i];
		}
		#endregion
		#region public methods
		/// <summary>
		/// Removes a specified element from the List. The remove method internally inaccesses
		/// the remove method of the ArrayList based on the passed value
		/// </summary>
		/// <param name="element">The element that needs to be removed from the List</param>
		public void Remove(IElement element)
		{
			// ArrayList.Remove matches by Equals, so it removes the first element equal in value,
			// not necessarily the same instance. It does nothing when no element matches.
			this.list.Remove(element);
		}
		/// <summary>
		/// Removes a specified element from the List. The remove method internally inaccesses
		/// the RemoveAt method of the ArrayList based on the passed value.
		/// </summary>
		/// <param name="i">The index from where the element will be deleted.</param>
		public void RemoveAt(int i)
		{
			this.list.RemoveAt(i);
		}
		/// <summary>
		/// Inaccesses the Indexof method of the ArrayList and returns the index of the element
		/// </summary>
		/// <param name="element">The element whose index is to be discovered</param>
		/// <returns>The index of the corresponding element, -1 if not found.</returns>
		public int IndexOf(IElement element)
		{
			return this.list.IndexOf(element);
		}
		/// <summary>
		/// Compares this elementList with another one passed by argument
		/// </summary>
		/// <param name="obj">The elementList against which comparison is to be done</param>
		/// <returns>true if equals, else false</returns>
		public override bool Equals(object obj)
		{
			bool identical = false;
			// The runtime types must match exactly, so a FileList never equals a RuleList even if
			// both hold the same elements.
			if (obj != null && System.Object.Equals(GetType(), obj.GetType()))
			{
				ElementList actualObj = obj as ElementList;
				identical = Util.Misc.CompareArrays(this.list.ToArray(), actualObj.list.ToArray(), false);
			}
			return identical;
		}
		/// <summary>
		/// Returns the type name of the object
		/// </summary>
		public override string ToString()
		{
			return base.ToString();
		}
		/// <summary>
		/// Returns the hashcode of the object
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		/// <summary>
		/// Clears all elements from the list
		/// </summary>
		public void clear()
		{
			this.list.Clear();
		}
        public IEnumerator GetEnumerator()
        {
            return this.list.GetEnumerator();
        }
		#endregion
	}
}
