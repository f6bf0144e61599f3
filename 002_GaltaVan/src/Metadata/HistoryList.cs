/*
 * Keeps a short most-recently-used list of strings for each key. The list is loaded from, and
 * saved back to, a multi-string value of that name under the current user's registry key.
 * GetInstance returns one instance per key for as long as it is alive, holding it only through a
 * weak reference, so a collected instance is rebuilt from the registry on the next request.
 * AddEntry updates the list and saves it at once.
 */
using System;
using System.Collections;

using Microsoft.Win32;


namespace Metadata
{
	public class HistoryList
	{
		private ArrayList mruValues;
		private string keyString;

		// keep instances of settings
		private static Hashtable sqlSettings = new Hashtable();

        /// <summary>
        /// Access the history list instance by a predefined key
        /// </summary>
        public static HistoryList GetInstance(string key)
        {
            // A key that was never requested and a reference whose target was collected both end
            // in a fresh instance read from the registry.
            WeakReference reference = (WeakReference)sqlSettings[key];
            HistoryList settings = null;

            if (reference != null)
            {
                settings = (HistoryList)reference.Target;
            }
            if (settings == null)
            {
                settings = new HistoryList(key);
                sqlSettings[key] = new WeakReference(settings);
            }
            return settings;
        }

		private HistoryList(string key)
		{
			keyString = key;

			using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\MemProfiler4\\Histories"))
			{
				if (rKey != null)
				{
					string[] values = rKey.GetValue(key) as string[];
					if (values != null)
					{
						mruValues = new ArrayList(values.Length);
						for (int i = 0; i < values.Length; ++i)
						{
							// Empty entries are stored as a marker string and turned back into
							// empty strings here; SaveEntries does the reverse before writing.
							if (values[i] == "~__<empty>__~")
								mruValues.Add("");
							else
								mruValues.Add(values[i]);
						}
					}
				}
			}

			if (mruValues == null)
				mruValues = new ArrayList();
		}

		public string[] GetEntries(bool mru)
		{
			// If !mru return the values without the first entry if it was empty
			if (!mru && mruValues.Count > 0 && ((string)mruValues[0]).Length == 0)
			{
				string[] res = new string[mruValues.Count-1];
				mruValues.CopyTo(1, res, 0, res.Length);
				return res;
			}
			else
				return (string[])mruValues.ToArray(typeof(string));
		}

		public bool IsEffectivelyEmpty
		{
			get
			{
				return mruValues.Count <= 0 || ((string)mruValues[0]).Length == 0;
			}
		}

		public bool IsEmpty
		{
			get { return mruValues.Count == 0; }
		}

		private void SaveEntries()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\GaltaVan\\MemProfiler4\\Histories"))
			{
				if (key != null)
				{
					string[] val = GetEntries(true);
					for (int i = 0; i < val.Length; ++i)
					{
						if (val[i].Length == 0)
							val[i] = "~__<empty>__~";
					}
					key.SetValue(keyString, val);
				}
			}
		}
		public void AddEntry(string value)
		{
			if (value == null)
				value = "";

			if (mruValues.Count > 0 && mruValues[0].Equals(value))
				return;

			// Moves an existing value to the front. A leading empty entry is replaced rather than
			// pushed down; otherwise the list is capped at five, so adding f to a,b,c,d,e gives
			// f,a,b,c,d.
			mruValues.Remove(value);
			if (mruValues.Count > 0 && ((string)mruValues[0]).Length == 0)
				mruValues[0] = value;
			else
			{
				mruValues.Insert(0, value);
				if (mruValues.Count > 5)
					mruValues.RemoveRange(5, mruValues.Count - 5);
			}

			SaveEntries();
		}
	}
}
