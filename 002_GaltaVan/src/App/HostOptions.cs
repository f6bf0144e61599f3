using System.Collections.Generic;

namespace App
{
	/// <summary>
	/// The options the session host runs with, each given at most once.
	/// </summary>
	internal class HostOptions
	{
		private readonly Dictionary<SettingKeys, object> options = new Dictionary<SettingKeys, object>();

		public bool HasOption(SettingKeys key)
		{
			return this.options.ContainsKey(key);
		}

		/// <summary>
		/// The option's value; null when it is not given (or given without a value).
		/// </summary>
		public object GetOption(SettingKeys key)
		{
			object value;
			this.options.TryGetValue(key, out value);
			return value;
		}

		public void SetOption(SettingKeys key, object value)
		{
			this.options[key] = value;
		}
	}
}
