using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelleFen.Application.Settings
{
	/// <summary>
	/// One named value of the application's settings, with its default. A value set here is saved
	/// at once and handed to every registered callback.
	/// </summary>
	public class Setting
	{
		readonly UI.Settings m_owner;
		readonly List<Action<string, object>> m_callbacks = new List<Action<string, object>>();
		object m_value;
		bool m_isSet;

		internal Setting(UI.Settings owner, string name, Type valueType, object defaultValue)
		{
			m_owner = owner;
			Name = name;
			ValueType = valueType;
			DefaultValue = defaultValue;
		}

		public string Name { get; private set; }

		public Type ValueType { get; private set; }

		public object DefaultValue { get; private set; }

		public bool IsDefault
		{
			get { return !m_isSet; }
		}

		public object Value
		{
			get { return m_isSet ? m_value : DefaultValue; }
			set
			{
				m_value = ConvertValue(ValueType, value);
				m_isSet = true;
				m_owner.Save();
				OnNewValue();
			}
		}

		public T CastValue<T>()
		{
			object value = Value;
			if (value is T)
			{
				return (T)value;
			}
			if (value == null)
			{
				return default(T);
			}
			return (T)ConvertValue(typeof(T), value);
		}

		public void ResetDefault()
		{
			m_isSet = false;
			m_value = null;
			m_owner.Save();
			OnNewValue();
		}

		public void RegisterCallback_NewValue(Action<string, object> callback)
		{
			lock (m_callbacks)
			{
				m_callbacks.Add(callback);
			}
		}

		internal void Load(object value)
		{
			m_value = ConvertValue(ValueType, value);
			m_isSet = true;
		}

		void OnNewValue()
		{
			Action<string, object>[] callbacks;
			lock (m_callbacks)
			{
				callbacks = m_callbacks.ToArray();
			}
			foreach (var callback in callbacks)
			{
				callback(Name, Value);
			}
		}

		/// <summary>
		/// Converts a value, or its text as stored in a settings file, to the setting's type.
		/// </summary>
		internal static object ConvertValue(Type type, object value)
		{
			if (value == null || type.IsInstanceOfType(value))
			{
				return value;
			}
			string text = value as string;
			if (text != null)
			{
				if (type == typeof(DateTime))
				{
					return text.Length == 0 ? DateTime.MinValue : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				}
				if (type == typeof(TimeSpan))
				{
					return text.Length == 0 ? TimeSpan.Zero : TimeSpan.Parse(text, CultureInfo.InvariantCulture);
				}
			}
			if (type == typeof(string))
			{
				return ToText(value);
			}
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		internal static string ToText(object value)
		{
			if (value is DateTime)
			{
				return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
			}
			if (value is IFormattable)
			{
				return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
			}
			return value == null ? string.Empty : value.ToString();
		}
	}
}
