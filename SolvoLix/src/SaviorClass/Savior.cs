using System;
using System.Reflection;
using Microsoft.Win32;

namespace SaviorClass
{
	/// <summary>Keeps an object's public fields as values under HKEY_CURRENT_USER\key.</summary>
	public class Savior
	{
		/// <summary>Sets each public field that has a stored value; the others keep theirs.</summary>
		public static void Read(object o, string key)
		{
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(key))
			{
				if (rk == null)
					return;
				foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					object v = rk.GetValue(f.Name);
					if (v != null)
						f.SetValue(o, Convert.ChangeType(v, f.FieldType));
				}
			}
		}

		/// <summary>Stores each public field that is not null.</summary>
		public static void Save(object o, string key)
		{
			using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(key))
			{
				foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					object v = f.GetValue(o);
					if (v != null)
						rk.SetValue(f.Name, v.ToString());
				}
			}
		}
	}
}
