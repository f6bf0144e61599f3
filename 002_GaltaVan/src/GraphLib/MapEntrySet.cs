/*
 * Keeps a dictionary from ManagedType to Binding, with a cached single key E, alongside the nodes
 * held by EntryCollectionBase. Clone builds a new dictionary with a new Binding for each entry, so
 * the copy owns its own dictionary and Binding instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace GraphLib {
	public partial class MapEntrySet: EntryCollectionBase<InstanceKey>, IEntrySet
		{
		internal MapEntrySet(StorageContext c)
			{
			G = c;
			}

		private MapEntrySet(MapEntrySet c, bool h): base(c, h)
			{
			G = c.G;
			if(c.a != null)
				{
				a = new Dictionary<ManagedType, Binding>();
				foreach(KeyValuePair<ManagedType, Binding> k in c.a)
					a.Add(k.Key, new Binding(k.Value));
				} // if(c.a != null)
			E = c.E;
			}

		internal override EntryCollectionBase<InstanceKey> Clone(bool c)
			{
			return new MapEntrySet(this, c);
			}

		internal override void ClearAll()
			{
			base.ClearAll();
			if(a != null)
				a.Clear();
			E = null;
			}

		public ManagedType SoleKey
			{
			get
				{
				B();
				// E is filled here only while it is null and the dictionary holds exactly one key.
				// Once E is set, this getter returns it without checking the count again.
				if(E == null && a.Count == 1)
					foreach(ManagedType key in a.Keys)
						{
						E = key;
						break;
						} // if(E == null && a.Count == 1) foreach(ManagedType key in a.Keys)
				return E;
				}
			}

		public IDictionary<ManagedType, Binding> Bindings
			{
			get
				{
				B();
				return a;
				}
			}

		public System.Nullable<long> Stamp
			{
			get
				{
				B();
				return n;
				}
			}

		public ManagedType PrimaryKey
			{
			get
				{
				return SoleKey;
				}
			}

		public InstanceKey EmptyValue
		    {
		    get
		        {
		        return InstanceKey.t;
		        }
		    }

		public IEnumerable<InstanceKey> Items
			{
			get
				{
				// The cast selects the base class member a, which is hidden here by the dictionary
				// field of the same name.
				foreach(GraphNode<InstanceKey> node in ((EntryCollectionBase<InstanceKey>)this).a)
					yield return node.Key;
		        }
			}

		public int Count
			{
			get
				{
				return W;
				}
			}
		}
	}
