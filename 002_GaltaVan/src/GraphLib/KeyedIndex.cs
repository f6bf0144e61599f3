/*
 * Enumerates the nodes of t.ald.av_ that pass a filter, written as an explicit state machine. A
 * node is skipped when t.q returns true for it or when its p shares no bit with t.alk. One object
 * serves as both enumerable and enumerator. GetEnumerator returns itself only on the creating
 * thread while state is -2; otherwise it returns a fresh one starting at state 0 with the same t.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GraphLib
	{
	public abstract partial class KeyedIndex<T>: GraphBase<T>
	    where T: IEquatable<T>
		{
		private sealed class KeyedEntryEnumerator: IEnumerable<GraphNode<T>>, IEnumerator<GraphNode<T>>, System.IDisposable, System.Collections.IEnumerable, System.Collections.IEnumerator
			{
			public KeyedIndex<T> t;
			private int state;
			private readonly int initialThreadId;
			private IEnumerator<GraphNode<T>> source;
			private GraphNode<T> current;

			IEnumerator<GraphNode<T>> IEnumerable<GraphNode<T>>.GetEnumerator()
				{
				KeyedEntryEnumerator c;
				if(System.Threading.Thread.CurrentThread.ManagedThreadId == this.initialThreadId && this.state == -2)
					{
					state = 0;
					c = this;
					}
				else
					{
					c = new KeyedEntryEnumerator(0);
					c.t = this.t;
					}
				return c;
				}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
				{
				  return ((IEnumerable<GraphNode<T>>)this).GetEnumerator();
				}
			bool System.Collections.IEnumerator.MoveNext()
				{
				bool done = false;
				try
					{
					// State 0 means not started, 1 means inside the loop, 2 means a node was just
					// yielded and -1 means finished. State is set to -1 before the source is
					// opened. If GetEnumerator throws, Dispose then finds nothing to release.
					switch(state)
						{
						case 0:
							state = -1;
							source = t.ald.av_.GetEnumerator();
							state = 1;
							break;
						case 2:
							state = 1;
							break;
						default:
							done = true;
							return false;
						}
					while(source.MoveNext())
						{
						GraphNode<T> node = source.Current;
						// With alk = 0b0101, a node whose p is 0b0010 gives 0 and is skipped,
						// while p = 0b0100 passes.
						if(t.q(node) || (node.p & t.alk) == 0)
							continue;
						current = node;
						state = 2;
						done = true;
						return true;
						}
					this.f();
					done = true;
					return false;
					}
				finally
					{
					// done is still false only when an exception left the try block, and Dispose
					// then closes the source.
					if(!done)
						((IDisposable)this).Dispose();
					}
				}
			GraphNode<T> IEnumerator<GraphNode<T>>.Current
				{
				get
					{
					return this.current;
					}
				}
			void System.Collections.IEnumerator.Reset()
				{
				  throw new NotSupportedException();
				}
			void System.IDisposable.Dispose()
				{
				  switch (this.state)
				  {
				    case 1:
				    case 2:
				      this.f();
				      break;
				  } // switch this.state
				}
			object System.Collections.IEnumerator.Current
				{
				get
					{
					return this.current;
					}
				}

			public KeyedEntryEnumerator(int c)
				{
				state = c;
				initialThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
				}
			private void f()
				{
				  this.state = -1;
				    if(this.source != null)
				      this.source.Dispose();
				}
			}
		}
	}
