/*
 * Binds a property to a registry value that is read and written through ConfigHelper, with a
 * declared value kind of DWORD, string or expandable string. SetPropertyValue reads the stored
 * value and assigns it to the property, turning ints into bools or enum members.
 * WriteRegistryFromPropertyValue does the reverse, optionally only when nothing is stored yet. All
 * reads go through GetRawValueEx, which returns null for anything that is not a string or an int.
 * All writes go through SetRawValue, which checks the value's type against the declared kind
 * before storing it.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace pridarix.Setup
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	class ConfigAttribute : Attribute
	{
		private static readonly ILog Log = LogManager.GetLogger("ConfigAttribute");

		private readonly string _key;
		private readonly RegistryValueKind _kind;
		private object _def = new object();

		/// <summary>
		/// Only DWord, String and ExpandString are accepted; any other kind throws right away, so
		/// every later check only has to handle ints and strings.
		/// </summary>
		public ConfigAttribute(string key, RegistryValueKind kind = RegistryValueKind.String)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			_key = key;
			_kind = kind;
			if (!IsInt && !IsString)
				throw new Exception("Config " + _key + " has invalid kind!");
		}

		/// <summary>
		/// Passed to ConfigHelper.GetValue as the fallback for reads made through GetRawValue and
		/// RawValue.
		/// </summary>
		public object DefaultValue { get; set; }

		private bool IsInt { get { return _kind == RegistryValueKind.DWord; } }

		private bool IsString { get { return _kind == RegistryValueKind.String || _kind == RegistryValueKind.ExpandString; } }

		private object RawValue
		{
			get
			{
				return GetRawValue();
			}
			set
			{
				SetRawValue(value);
			}
		}

		/// <summary>
		/// Returns false and leaves the property untouched unless it carries exactly one
		/// ConfigAttribute; when it does, the property is always assigned, with null if nothing is
		/// stored.
		/// </summary>
		public static bool SetPropertyValue(PropertyInfo pi, object target)
		{
			var configAttributes = pi.GetCustomAttributes(typeof(ConfigAttribute), false).Cast<ConfigAttribute>().ToArray();
			if (configAttributes.Length != 1) return false;
			ConfigAttribute configAttribute = configAttributes.First();
			var rawValue = configAttribute.RawValue;
			if (rawValue != null)
			{
				// A DWORD becomes a bool for bool properties: 0 gives false, and any other value,
				// such as 1 or 5, gives true.
				if (pi.PropertyType == typeof(Boolean) && (rawValue is int))
					rawValue = (int)rawValue != 0;
				// Enum.ToObject maps the stored number onto the property's enum type, so a stored
				// 2 becomes whichever member has the value 2.
				if (pi.PropertyType.IsEnum)
				{
					rawValue = Enum.ToObject(pi.PropertyType, rawValue);
				}
				pi.SetValue(target, rawValue, null);
			}
			else
			{
				pi.SetValue(target, null, null);
			}
			return true;
		}

		/// <summary>
		/// Returns false when the property has no single ConfigAttribute, or when onlyWhenNotExist
		/// is set and a value is already stored; otherwise writes the property's current value.
		/// </summary>
		public static bool WriteRegistryFromPropertyValue(PropertyInfo pi, object source, bool onlyWhenNotExist)
		{
			var configAttributes = pi.GetCustomAttributes(typeof(ConfigAttribute), false).Cast<ConfigAttribute>().ToArray();
			if (configAttributes.Length != 1) return false;
			var value = pi.GetValue(source, null);
			if (value is bool)
			{
				value = (bool)value ? 1 : 0;
			}
			ConfigAttribute configAttribute = configAttributes.First();
			if (onlyWhenNotExist)
			{
				// The existence check passes null instead of DefaultValue, so a configured default
				// is not mistaken for a stored value.
				if (configAttribute.GetRawValueEx(null) != null)
					return false;
			}
			configAttribute.RawValue = value;
			return true;
		}
		/// <summary>
		/// Throws if the kind is not DWORD or the stored value is a string, and returns null when
		/// nothing is stored and DefaultValue is null.
		/// </summary>
		public int? GetIntValue()
		{
			if (!IsInt)
				throw new Exception("IntValue for " + _key + " is supported only DWORD keys!");
			var rawValue = GetRawValue();
			if (rawValue == null)
				return null;

			if (!(rawValue is int))
				throw new Exception("Value for " + _key + " is not a DWORD!");
			return (int)rawValue;
		}

		public object GetRawValue()
		{
			return GetRawValueEx(DefaultValue);
		}

		/// <summary>
		/// Values of any other type, such as byte arrays, are logged and reported as missing (null)
		/// rather than thrown.
		/// </summary>
		public object GetRawValueEx(object defaultValue)
		{
			var rawValue = ConfigHelper.GetValue(_key, defaultValue);
			if (rawValue == null)
				return null;
			if (!(rawValue is string || rawValue is int))
			{
				Log.Error("Invalid Registry value for " + _key);
				return null;
			}
			return rawValue;
		}

		/// <summary>
		/// Works like GetIntValue, but for string kinds; throws when the stored value is an int.
		/// </summary>
		public string GetStringValue()
		{
			if (!IsString)
				throw new Exception("StringValue for " + _key + " is supported only REG_SZ and REG_EXPAND_EX keys!");
			var rawValue = GetRawValue();
			if (rawValue == null)
				return null;
			if (!(rawValue is string))
				throw new Exception("Value for " + _key + " is not a REG_SZ or REG_EXPAND_SZ!");
			return (string)rawValue;
		}

		/// <summary>
		/// Null skips every type check and is passed straight to ConfigHelper.SetValue.
		/// </summary>
		private void SetRawValue(object value)
		{
			if (value != null)
			{
				if (value is string)
				{
					if (!IsString)
						throw new Exception("Config " + _key + " is not support string!");
				}
				else if (value is int)
				{
					if (!IsInt)
						throw new Exception("Config " + _key + " is not support int!");
				}
				else if (value is bool)
				{
					if (!IsInt)
						throw new Exception("Config " + _key + " is not support bool!");
					value = (bool)value ? 1 : 0;
				}
				else if (value is Enum)
				{
					// Enums skip the kind check, and unboxing to int only succeeds for enums whose
					// underlying type is int.
					value = (int)value;
				}
				else
				{
					throw new Exception("Config " + _key + " is support only string and int!");
				}
			}
			Log.Debug(string.Format(@"Registry SetValue: {0}={1}", _key, value));
			// Always writes with the kind declared on the attribute, not one inferred from the
			// value.
			ConfigHelper.SetValue(_key, value, _kind);
		}
	}
}
