/*
 * Holds a keyed set of setting values and notifies on changes. Initialize seeds the values from
 * default entries, then lets a subclass's ApplyEntries overwrite them while loading is set, so
 * those writes raise no events and skip OnSettingWritten. After that, each change through the
 * indexer or MergeFrom calls OnSettingWritten and raises PropertyChanged for the key.
 * SettingsChanged is raised once per indexer write, or once per merge that changes anything.
 */
namespace App.Profiling
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;

	public class SettingsBase : INotifyPropertyChanged
	{
		private static readonly Log logger;
		private readonly Hashtable values;
		private readonly List<string> keys;
		private bool loading;
		private bool readOnly;

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler SettingsChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, e);
			}
		}

		protected virtual void OnSettingsChanged(EventArgs e)
		{
			if (this.SettingsChanged != null)
			{
				this.SettingsChanged(this, e);
			}
		}

		public void Initialize(SettingsBase.SettingEntry[] defVals)
		{
			// Key names are recorded in entry order before the defaults are stored.
			this.keys.AddRange(Array.ConvertAll<SettingsBase.SettingEntry, string>(defVals, GetEntryName));
			foreach (SettingsBase.SettingEntry defVal in defVals)
			{
				this.values[defVal.GetName()] = defVal.GetValue();
			}

			// loading is cleared in a finally, so an exception in ApplyEntries cannot leave
			// notifications switched off.
			this.loading = true;
			try
			{
				this.ApplyEntries(defVals);
			}
			finally
			{
				this.loading = false;
			}
		}

		protected virtual void ApplyEntries(SettingsBase.SettingEntry[] defVals)
		{
		}

		protected void ThrowIfReadOnly()
		{
			if (this.readOnly)
			{
				throw new InvalidOperationException("Cannot change readonly settings.");
			}
		}

		protected virtual void OnSettingWritten(string key, object val)
		{
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Fine")]
		[System.Runtime.CompilerServices.IndexerName("A")]
		public object this[string key]
		{
			// Reading an unknown key throws ArgumentException rather than returning null.
			get { if (!values.Contains(key)) { throw new ArgumentException("No setting with the specified key exists.", "key"); } return values[key]; }
			set
			{
				// Writing a value equal to the stored one under Object.Equals (two nulls, or equal
				// boxed values) is ignored with no events. An unknown key is added rather than
				// rejected.
				if (values.Contains(key))
				{
					object oldVal = values[key];
					if (Object.Equals(value, oldVal))
					{
						return;
					}
				}

				values[key] = value;
				if (!loading)
				{
					// For each write: persist through OnSettingWritten, then raise
					// PropertyChanged, then SettingsChanged.
					OnSettingWritten(key, value);
					OnPropertyChanged(new PropertyChangedEventArgs(key));
					OnSettingsChanged(EventArgs.Empty);
				}
			}
		}

		public bool MergeFrom(SettingsBase other, ICollection<SettingsBase.SettingEntry> overrideEntries)
		{
			// Every override entry is checked in both sets before anything is written, so a
			// mismatch throws ArgumentException with nothing merged.
			foreach (SettingsBase.SettingEntry defaultEntry in overrideEntries)
			{
                if (!other.values.ContainsKey(defaultEntry.GetName()))
                    throw new ArgumentException("The provided settings do not match.", "other");
                if (!values.ContainsKey(defaultEntry.GetName()))
                    throw new ArgumentException("The provided settings do not match.", "entries");
			}

			bool changed = false;
			foreach (SettingsBase.SettingEntry entry in overrideEntries)
			{
				object otherVal = other.values[entry.GetName()];
				object val = values[entry.GetName()];
				if (!Object.Equals(otherVal, val))
				{
					// OnSettingWritten runs before the value is stored. If it throws, this key and
					// later ones keep their old values while earlier keys are already changed.
					this.OnSettingWritten(entry.GetName(), otherVal);
					values[entry.GetName()] = otherVal;
					OnPropertyChanged(new PropertyChangedEventArgs(entry.GetName()));
					changed = true;
				}
			}

			// SettingsChanged is raised once at the end, only if some value differed; the return
			// value reports the same thing.
			if (changed)
			{
				this.OnSettingsChanged(EventArgs.Empty);
			}

			return changed;
		}

		public bool MergeFrom(SettingsBase other)
		{
			// The two key sets must match exactly, checked in both directions before any value is
			// copied.
			foreach (DictionaryEntry entry in values)
			{
                if (!other.values.ContainsKey(entry.Key))
                    throw new ArgumentException("The provided settings do not match.", "other");
			}

			foreach (DictionaryEntry entry in other.values)
			{
                if (!values.ContainsKey(entry.Key))
                    throw new ArgumentException("The provided settings do not match.", "other");
			}

			bool changed = false;
			foreach (DictionaryEntry entry in other.values)
			{
				object otherVal = other.values[entry.Key];
				object val = values[entry.Key];
				if (!Object.Equals(otherVal, val))
				{
					this.OnSettingWritten((string)entry.Key, otherVal);
					values[entry.Key] = otherVal;
					OnPropertyChanged(new PropertyChangedEventArgs((string)entry.Key));
					changed = true;
				}
			}

			if (changed)
			{
				this.OnSettingsChanged(EventArgs.Empty);
			}

			return changed;
		}

        /// <summary>
        /// Immutable pair of a setting name and its default value, used by Initialize, ApplyEntries
        /// and MergeFrom.
        /// </summary>
        public class SettingEntry
        {
            private readonly string name;
            private readonly object value;

            public SettingEntry(string key, object value)
            {
                this.name = key;
                this.value = value;
            }

            internal string GetName()
            {
                return this.name;
            }

            internal object GetValue()
            {
                return this.value;
            }
        }

		public SettingsBase()
		{
			values = new Hashtable();
			keys = new List<string>();
		}

		private static string GetEntryName(SettingsBase.SettingEntry a)
		{
			return a.GetName();
		}

		static SettingsBase()
		{
			logger = TypeResolver.GetLogger("GaltaVan.Profiler.ProfilerSettingsProvider");
		}
	}
}
