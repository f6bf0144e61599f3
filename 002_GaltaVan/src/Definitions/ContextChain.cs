/*
 * Represents a linked chain of context keys, where each node holds one key and a reference to its
 * parent node, and the topmost node ends the chain. Equality, hashing and matching all recurse
 * through the parents. Normalize rebuilds the chain only where a key changes.
 */
using System;

namespace Definitions
{
	public sealed partial class ContextChain : IEquatable<ContextChain>
	{
		internal ContextChain(ContextKey key, ContextChain parent)
		{
			this.key = key;
			this.parent = parent;
		}

		public ContextKey Current
		{
			get
			{
				return this.key;
			}
		}

		/// <summary>
		/// Recurses to the topmost node; a chain with no parent returns its own key.
		/// </summary>
		public ContextKey Root
		{
			get
			{
				if (this.parent != null)
				{
					return this.parent.Root;
				}
				return this.key;
			}
		}

		public ContextChain Parent
		{
			get
			{
				return this.parent;
			}
		}

		public string FormatName()
		{
			return this.J(OutputLanguage.r);
		}

		public override string ToString()
		{
			return this.FormatName();
		}

		public bool Equals(ContextChain other)
		{
			return other != null && (object.Equals(this.key, other.key) && object.Equals(this.parent, other.parent));
		}

		/// <summary>
		/// Unlike Equals, a KeyWrapper key is checked through its M method rather than
		/// object.Equals. Both chains must also have the same length, because a null parent matches
		/// only a null parent.
		/// </summary>
		public bool Matches(ContextChain other)
		{
			if (other != null)
			{
				KeyWrapper wrapper = this.key as KeyWrapper;
				if (wrapper != null)
				{
					if (!wrapper.M(other.key))
					{
						return false;
					}
				} else {
					if (!object.Equals(this.key, other.key))
					{
						return false;
					}
				}
				if (this.parent == null || other.parent == null)
				{
					return this.parent == other.parent;
				}
				return this.parent.Matches(other.parent);
			}
			return false;
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as ContextChain);
		}

		public override int GetHashCode()
		{
			// Adds the key hash to the parent's recursive hash, so chains that are equal under
			// Equals hash alike.
			return this.key.GetHashCode() + ((this.parent != null) ? this.parent.GetHashCode() : 0);
		}

		public ContextChain Normalize()
		{
			ContextChain normalizedParent = (this.parent != null) ? this.parent.Normalize() : null;
			ContextKey normalizedKey = this.key;
			KeyWrapper wrapper = this.key as KeyWrapper;
			if (wrapper != null)
			{
				normalizedKey = wrapper.x();
			}
			// Returns this when neither the parent nor the key changed, so an unchanged chain is
			// shared rather than rebuilt.
			if (normalizedParent != this.parent || normalizedKey != this.key)
			{
				return new ContextChain(normalizedKey, normalizedParent);
			}
			return this;
		}

		private ContextKey key;

		private ContextChain parent;
	}
}
