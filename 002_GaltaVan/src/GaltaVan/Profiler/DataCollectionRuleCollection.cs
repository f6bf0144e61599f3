using System;
using System.Collections.Generic;

using GaltaVan.NetMemProfiler.Core.Serialization;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The instance data collection rules of a project or session: whether instance data is
	/// collected, and for which types. The serialized form is
	/// <see cref="InstanceDataCollectionRulesCollection"/>.
	/// </summary>
	public class DataCollectionRuleCollection
	{
		private bool collectInstanceData;
		/// <summary>
		/// Holds private copies only: rules are cloned on the way in and on the way out, so no
		/// caller can change them without OnChanged being raised.
		/// </summary>
		private readonly List<InstanceDataCollectionRule> rules = new List<InstanceDataCollectionRule>();

		public event EventHandler OnChanged;

		public DataCollectionRuleCollection()
		{
		}

		public DataCollectionRuleCollection(bool collectInstanceData)
		{
			this.collectInstanceData = collectInstanceData;
		}

		/// <summary>
		/// A null serialized form, or one with null rules, gives an empty collection. Instance data
		/// collection is then off.
		/// </summary>
		public DataCollectionRuleCollection(InstanceDataCollectionRulesCollection rules)
		{
			if (rules != null)
			{
				this.collectInstanceData = rules.CollectInstanceData;
				if (rules.InstanceDataCollectionRules != null)
				{
					foreach (InstanceDataCollectionRule rule in rules.InstanceDataCollectionRules)
					{
						this.rules.Add(CloneRule(rule));
					}
				}
			}
		}

		public bool CollectInstanceData
		{
			get { return this.collectInstanceData; }
			set
			{
				// OnChanged is raised only when the value really changes.
				if (this.collectInstanceData != value)
				{
					this.collectInstanceData = value;
					this.RaiseChanged();
				}
			}
		}

		/// <summary>
		/// A copy of the rules; change them through <see cref="Add"/> and <see cref="Clear"/>.
		/// </summary>
		public InstanceDataCollectionRule[] Rules
		{
			get { return this.rules.ToArray(); }
		}

		public void Add(InstanceDataCollectionRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}
			this.rules.Add(CloneRule(rule));
			this.RaiseChanged();
		}

		public void Clear()
		{
			// Clearing an empty collection raises nothing.
			if (this.rules.Count > 0)
			{
				this.rules.Clear();
				this.RaiseChanged();
			}
		}

		public DataCollectionRuleCollection Clone()
		{
			DataCollectionRuleCollection clone = new DataCollectionRuleCollection();
			clone.CopyFrom(this);
			return clone;
		}

		/// <summary>
		/// Takes over the other collection's flag and copies of its rules; raises OnChanged once.
		/// </summary>
		public void CopyFrom(DataCollectionRuleCollection other)
		{
			// Unlike the setter, this sets the flag directly and raises OnChanged even when
			// nothing differs. other must not be null.
			this.collectInstanceData = other.collectInstanceData;
			this.rules.Clear();
			foreach (InstanceDataCollectionRule rule in other.rules)
			{
				this.rules.Add(CloneRule(rule));
			}
			this.RaiseChanged();
		}

		public InstanceDataCollectionRulesCollection ToSerializable()
		{
			InstanceDataCollectionRule[] serializedRules = new InstanceDataCollectionRule[this.rules.Count];
			for (int i = 0; i < serializedRules.Length; i++)
			{
				// Cloned so that changes to the serialized form never reach this collection.
				serializedRules[i] = CloneRule(this.rules[i]);
			}
			return new InstanceDataCollectionRulesCollection
			{
				CollectInstanceData = this.collectInstanceData,
				InstanceDataCollectionRules = serializedRules
			};
		}

		private void RaiseChanged()
		{
			// Read into a local first, so a handler removed on another thread between the test and
			// the call can't leave a null to invoke.
			EventHandler handler = this.OnChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		private static InstanceDataCollectionRule CloneRule(InstanceDataCollectionRule rule)
		{
			// A null type list stays null rather than becoming an empty array.
			DataCollectionType[] types = null;
			if (rule.DataCollectionTypes != null)
			{
				types = Array.ConvertAll(rule.DataCollectionTypes, delegate(DataCollectionType type)
				{
					return new DataCollectionType { Kind = type.Kind, Name = type.Name, IncludeSubTypes = type.IncludeSubTypes };
				});
			}
			return new InstanceDataCollectionRule { DataCollection = rule.DataCollection, Size = rule.Size, DataCollectionTypes = types };
		}
	}
}
