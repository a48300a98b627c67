using System;
using System.Globalization;
using Microsoft.Win32;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Settings kept from one run to the next in the registry, under Software\app\section:
	/// the current user's hive when constructed with true, the machine's otherwise.
	/// </summary>
	public class CSettings
	{
		private RegistryKey hive;

		public CSettings(bool currentUser)
		{
			hive = currentUser ? Registry.CurrentUser : Registry.LocalMachine;
		}

		/// <summary>
		/// Returns the stored value, or defaultValue when none is stored.
		/// </summary>
		public T GetSetting<T>(string app, string section, string key, T defaultValue)
		{
			using(RegistryKey k = hive.OpenSubKey(@"Software\" + app + @"\" + section))
			{
				object stored = (k == null) ? null : k.GetValue(key);
				if(stored == null)
				{
					return defaultValue;
				}
				return (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
			}
		}

		public void SaveSetting<T>(string app, string section, string key, T value)
		{
			using(RegistryKey k = hive.CreateSubKey(@"Software\" + app + @"\" + section))
			{
				k.SetValue(key, Convert.ToString(value, CultureInfo.InvariantCulture));
			}
		}
	}
}
