/*
 * Presents the keys of an ItemSet as a set. A key counts only when the context n holds no item for
 * it, or holds this set itself. Count, Multiplicity, Bindings, Stamp, SoleItem and SoleKey call
 * Y() before they read the cached R, C and anc. Rebind and both Invalidate methods set R to null.
 * Copies made through the second constructor or CopyFrom share their source's ItemSet and R
 * dictionary instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GraphLib {
	public partial class EntrySet: EntryCollection<InstanceKey>, IEntrySet
		{
		internal EntrySet(NodeFlags c, ItemSet h): base(c)
			{
			anb = h;
			}

		/// <summary>
		/// Takes a new context c but keeps h's ItemSet and cached values. R is assigned by
		/// reference, so both sets hold one dictionary instance.
		/// </summary>
		internal EntrySet(Context c, EntrySet h): base(h.p)
			{
			n = c;
			anb = h.anb;
			R = h.R;
			C = h.C;
			anc = h.anc;
			}

		internal void Rebind(Context c)
			{
			n = c;
			R = null;
			}

		public bool IsAvailable(InstanceKey c)
			{
			  if(anb.Contains(c))
			    { IGraphItem<InstanceKey> h = this.n[c];
			      if (h == null || (object)h == (object)this)
			        return true;
			    } // if(anb.Contains(c))
			return false;
			}

		internal ItemSet GetItems()
			{
			return anb;
			}

		/// <summary>
		/// Evaluated lazily, so ownership through n is checked as each key is reached, not when
		/// Items is read.
		/// </summary>
		public IEnumerable<InstanceKey> Items
			{
			get
				    {
				    foreach(InstanceKey key in anb)
				      { var item = this.n[key];
				        if (item == null || (object)item == (object)this)
				          yield return key;
				      }
				    }
			}

		public override int MaxWeight
			{
			get
				{
				return int.MaxValue;
				}
			}

		public override int MaxSize
			{
			get
				{
				return int.MaxValue;
				}
			}

		public override SetKind Kind
			{
			get
				{
				return SetKind.J;
				}
			}

		public IDictionary<ManagedType, Binding> Bindings
			{
			get
				{
				Y();
				return R;
				}
			}

		public override int Count
			{
			get
				{
				Y();
				return C;
				}
			}

		public InstanceKey SoleItem
			{
			get
				{
				// Y() is called first so that C is current here. If the
				// one member is owned elsewhere, or C is not 1, the empty value InstanceKey.t is
				// returned.
				Y();
				if (C == 1)
				  foreach(InstanceKey _ in anb)
				    { var c = this.n[_];
				      if (c == null || (object)c == (object)this)
				        return _;
				    } // if (C == 1) foreach(InstanceKey _ in anb)
				return InstanceKey.t;
				}
			}

        public ManagedType SoleKey
        	{
        	get
            	{
            	Y();
            	if(R.Count == 1)
            	  { ManagedType l;
					using (Dictionary<ManagedType, Binding>.KeyCollection.Enumerator _ = R.Keys.GetEnumerator())
            	      { _.MoveNext();
						l = _.Current;
                      }
					return l;
            	    } // if(R.Count == 1)
                return null;
                }
            }

        public int Multiplicity
        	{
        	get
        	    {
        		Y();
                return C;
        	    }
        	}

        public long? Stamp
        	{
        	get
        		{
        		Y();
        		return anc;
        		}
        	}

		/// <summary>
		/// Only a GraphNode whose key lies in the ItemSet drops the cached R and returns true. Any
		/// other node leaves the cache alone and returns false.
		/// </summary>
		internal override bool InvalidateEntry(IGraphNode<InstanceKey> c)
			{
			var h = c as GraphNode<InstanceKey>;
			if(h != null && this.anb.Contains(h.Key))
			    {
			    this.R = null;
			    return true;
			    } // if(h != null && this.anb.Contains(h.Key))
			return false;
			}

		internal override bool InvalidateCopy(IGraphNode<InstanceKey> c)
			{
			var h = c as GraphNode<InstanceKey>;
			if(h != null && this.anb.Contains(h.Key))
			    {
			    this.R = null;
			    return true;
			    } // if(h != null && this.anb.Contains(h.Key))
			return false;
			}

		public override IGraphNode<InstanceKey> GetEntry(InstanceKey c)
			{
			if(this.anb.Contains(c))
			    { GraphNode<InstanceKey> h = ((KeyedIndex<InstanceKey>)this.n).W[c];
			      if (h != null)
			        return h;
			      return new GraphNode<InstanceKey>(p, c, int.MaxValue);
			    } // if(this.anb.Contains(c))
			return null;
			}

		internal void CopyFrom(EntrySet c)
			{
			// The source must wrap the very same ItemSet instance. Otherwise
			// InvalidOperationException is thrown before any field changes.
			if ((object)anb != (object)c.anb)
			  throw new System.InvalidOperationException();
			base.W(c.p, c.ap_);
			R = c.R;
			C = c.C;
			anc = c.anc;
			}
		}
	}
