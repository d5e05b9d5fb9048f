using Parser.Item; 
using Parser.Util;
using System;
using System.Collections;

namespace Parser.Relative
{
	/// <summary>
	/// <p>Description:	
	/// This is an implementation of the data structure SliceList.	
	/// It contains a list of vectors and every vector contains lots of items.</p>
	/// </summary>	
	internal class SliceList
	{
		private List slices = new LinkedList();
		private MetaData meta;
		private int mindepth;
		
		public SliceList(): this(0) {}
		
		public SliceList(int min) 
		{
		    mindepth = min;
		}
		
		public void addSlice(DataVector slice) 
		{
			meta = null;
			slices.add(slice);
		}
		
		private Iterator tuples() 
		{
			return (new Itr(this));
		}
		
		private void checkSliceState() 
		{
			int flags = -1;
			bool first = false;
			Iterator it = slices.iterator();
			while (it.hasNext()) 
			{
				int state = ((DataVector) it.next()).getState();
				if (!first) 
				{
					first = true;
					flags = state;
				}
				//check some errors
				if (state==0 && mindepth>0) 
				{
					throw new Parser.Relative.SQLException ("Not a GROUP BY expression");
				}
				if (state>2) 
				{
					throw new Parser.Relative.SQLException ("Nested too deeply");
				}
				if (flags!=state) 
				{
					if (flags==-1 || state==-1) 
					{
						flags = ((((flags>state)?1:0) * flags) + (((flags<state)?1:0) * state));
					}
					else 
					{
						throw new Parser.Relative.SQLException("Not all group expression");

					}
				}
			}
		}
		
		public Relation toRelation() 
		{
			checkSliceState();
			Relation rel = new Relation(metaValue());
			Iterator it = tuples();
			while (it.hasNext()) 
			{
				Tuple tup = (Tuple) it.next();
				rel.addTuple(tup);
			}
			return (rel);
		}
		
		private MetaData getMetaData() 
		{
			Hashtable ht = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);
			int index = 0;
			Iterator it = slices.iterator();
			while (it.hasNext()) 
			{
				DataVector dv = (DataVector) it.next();
				ht.Add(dv.getName(),
					new HeadInfo(dv.getName(), dv.getItemType(), index++, dv.getState(), dv.getID()));
			}
			return (new MetaData(ht));
		}
		
		private MetaData metaValue() 
		{
			if (meta==null) 
			{
				meta = getMetaData();
			}
			return (meta);
		}

		private class Itr : Iterator 
		{
			private int cursor;
			private SliceList parent;
			public Itr(SliceList p) 
			{
				this.parent = p;
			}
			
			public bool hasNext() 
			{
				if (this.parent.slices.size()==0) 
				{
					return (false);
				}
				return (cursor!=((DataVector) this.parent.slices.get(0)).length());
			}
			
			public Object next() 
			{
				try 
				{
					Parser.Util.ArrayList al = new Parser.Util.ArrayList(this.parent.slices.size());
					Iterator it = this.parent.slices.iterator();
					while (it.hasNext()) 
					{
						DataVector dv = (DataVector) it.next();					
						al.add(dv.vectorValue()[cursor]);
					}
					cursor++;
					return (new Tuple(this.parent.metaValue(), al));
				} 
				catch (IndexOutOfRangeException ) 
				{
					throw new OverflowException();
				}
			}
			
			public void remove() 
			{
				throw new NotSupportedException("remove operator is not supported");
			}
		}
	}
}
