using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using BelleFen.Application.Settings;

namespace BelleFen.Application.UI
{
	/// <summary>
	/// The application's settings: the defaults come from every "*.Settings.xml" file beside the
	/// program, the values the user changed are kept in one file of his own.
	/// </summary>
	/// <remarks>
	/// File format: &lt;Settings&gt;&lt;Setting Name="FQDN.Enabled" Type="bool"&gt;false&lt;/Setting&gt;...&lt;/Settings&gt;;
	/// Type is one of string, bool, int, long, double, datetime, timespan.
	/// </remarks>
	public class Settings
	{
		static readonly SortedList<string, Type> s_types = new SortedList<string, Type>(StringComparer.OrdinalIgnoreCase)
		{
			{ "string", typeof(string) }, { "bool", typeof(bool) }, { "int", typeof(int) }, { "long", typeof(long) },
			{ "double", typeof(double) }, { "datetime", typeof(DateTime) }, { "timespan", typeof(TimeSpan) },
		};

		readonly SortedList<string, Setting> m_settings = new SortedList<string, Setting>(StringComparer.OrdinalIgnoreCase);
		readonly string m_path;
		readonly object m_lock = new object();

		/// <summary>
		/// Loads the defaults from defaultFiles, then the saved values from path (when it exists).
		/// A null path keeps the values in memory only.
		/// </summary>
		public Settings(IEnumerable<string> defaultFiles, string path)
		{
			foreach (var file in defaultFiles)
			{
				foreach (var entry in ReadFile(file))
				{
					m_settings[entry.Item1] = new Setting(this, entry.Item1, entry.Item2, entry.Item3);
				}
			}

			if (path != null && File.Exists(path))
			{
				foreach (var entry in ReadFile(path))
				{
					Setting setting;
					if (!m_settings.TryGetValue(entry.Item1, out setting))
					{
						setting = new Setting(this, entry.Item1, entry.Item2, null);
						m_settings[entry.Item1] = setting;
					}
					setting.Load(entry.Item3);
				}
			}
			m_path = path;
		}

		public Setting this[string name]
		{
			get
			{
				Setting setting;
				if (!m_settings.TryGetValue(name, out setting))
				{
					throw new ArgumentException(string.Format("Setting not defined: {0}", name), "name");
				}
				return setting;
			}
		}

		public bool HasSetting(string name)
		{
			return m_settings.ContainsKey(name);
		}

		/// <summary>
		/// Writes every value that differs from its default to the user's file.
		/// </summary>
		internal void Save()
		{
			if (m_path == null)
			{
				return;
			}

			lock (m_lock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(m_path));
				var document = new XmlDocument();
				var root = document.AppendChild(document.CreateElement("Settings"));
				foreach (var setting in m_settings.Values.Where(s => !s.IsDefault))
				{
					var element = (XmlElement)root.AppendChild(document.CreateElement("Setting"));
					element.SetAttribute("Name", setting.Name);
					element.SetAttribute("Type", s_types.First(t => t.Value == setting.ValueType).Key);
					element.InnerText = Setting.ToText(setting.Value);
				}
				string temp = m_path + ".tmp";
				document.Save(temp);
				File.Move(temp, m_path, true);
			}
		}

		static IEnumerable<Tuple<string, Type, object>> ReadFile(string path)
		{
			var document = new XmlDocument();
			document.Load(path);
			foreach (XmlElement element in document.DocumentElement.GetElementsByTagName("Setting"))
			{
				string typeName = element.HasAttribute("Type") ? element.GetAttribute("Type") : "string";
				Type type;
				if (!s_types.TryGetValue(typeName, out type))
				{
					throw new FormatException(string.Format("Unknown setting type '{0}' in {1}", typeName, path));
				}
				yield return Tuple.Create(element.GetAttribute("Name"), type, Setting.ConvertValue(type, element.InnerText));
			}
		}
	}
}
