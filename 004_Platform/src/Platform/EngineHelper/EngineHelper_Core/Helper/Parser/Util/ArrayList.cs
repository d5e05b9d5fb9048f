using System;
using System.Collections;

namespace Parser.Util
{
    /// <summary>
    /// <p>Description:	
    /// This is an implementation of the List class 
    /// which is based on the Array. It is optimized for 
    /// random access and serial access.	</p>
    /// </summary>
    internal class ArrayList : List
    {
        private System.Collections.ArrayList list;

        /// <summary>
        /// Default constructor of ArrayList
        /// </summary>
        public ArrayList()
        {
            this.list = new System.Collections.ArrayList();
        }

        /// <summary>
        /// To construct a ArrayList object with special capacity
        /// </summary>
        /// <param name="capacity">the special capacity</param>
        public ArrayList(int capacity)
        {
            this.list = new System.Collections.ArrayList(capacity);
        }

        /// <summary>
        /// append a collection of objects stored in the ArrayList to the current tail.
        /// </summary>
        /// <param name="al">a collection of objects</param>
        public void addAll(ArrayList al)
        {
            Iterator it = al.iterator();
            while (it.hasNext())
            {
                this.list.Add(it.next());
            }
        }

        /// <summary>
        /// append an object to the current tail.
        /// </summary>
        /// <param name="o">the object</param>
        public void add(Object o)
        {
            this.list.Add(o);
        }

        /// <summary>
        /// check if the object is contained.
        /// </summary>
        /// <param name="o">the object to check</param>
        /// <returns>true if contained</returns>
        public bool contains(Object o)
        {
            return this.list.Contains(o);
        }

        /// <summary>
        /// get the size of the list.
        /// </summary>
        /// <returns>the size of the list</returns>
        public int size()
        {
            return this.list.Count;
        }

        /// <summary>
        /// get the iterator of the list.
        /// </summary>
        /// <returns>the iterator of the list</returns>
        public Iterator iterator()
        {
            return new Itr(this);
        }

        /// <summary>
        /// get the current array.
        /// </summary>
        /// <returns>the current array</returns>
        public Object[] toArray()
        {
            return this.list.ToArray();
        }

        /// <summary>
        /// get the specified element.
        /// </summary>
        /// <param name="i">the index</param>
        /// <returns>the specified element</returns>
        public Object get(int i)
        {
            return this.list[i];
        }

        /// <summary>
        /// Iterator of the ArrayList
        /// </summary>
        internal class Itr : Iterator
        {
            private ArrayList parent;
            private int cursor;

            public Itr(ArrayList p)
            {
                this.parent = p;
            }

            public bool hasNext()
            {
                if (this.cursor == this.parent.size())
                {
                    return (false);
                }
                else
                {
                    return (true);
                }
            }

            public Object next()
            {
                return (this.parent.get(this.cursor++));
            }

            public void remove()
            {
                throw new NotImplementedException("remove method not implements");
            }
        }
    }
}
