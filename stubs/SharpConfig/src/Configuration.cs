// STAND-IN: a small working replacement for the SharpConfig INI library (not served here), with
// the members the program calls: load and save an INI file, sections and settings with string,
// int and bool values, and ToObject<T> to fill an object's properties from a section.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SharpConfig
{
	public class Configuration
	{
		private readonly List<Section> _sections = new List<Section>();

		public Section this[string name]
		{
			get
			{
				var section = _sections.FirstOrDefault(x => x.Name == name);
				if (section == null)
					_sections.Add(section = new Section(name));
				return section;
			}
		}

		public bool Contains(string sectionName) => _sections.Any(x => x.Name == sectionName);

		public void Add(string sectionName)
		{
			if (!Contains(sectionName))
				_sections.Add(new Section(sectionName));
		}

		public static Configuration LoadFromFile(string path)
		{
			var config = new Configuration();
			Section section = null;
			foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
			{
				string line = raw.Trim();
				// Comment lines are dropped here, so SaveToFile writes the file without them,
				// unlike SharpConfig, which keeps comments with their sections and settings.
				if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
					continue;
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = config[line.Substring(1, line.Length - 2).Trim()];
					continue;
				}
				int eq = line.IndexOf('=');
				if (section == null || eq < 0)
					continue;
				section[line.Substring(0, eq).Trim()].StringValue = Unquote(line.Substring(eq + 1).Trim());
			}
			return config;
		}

		public void SaveToFile(string path)
		{
			var sb = new StringBuilder();
			foreach (var section in _sections)
			{
				sb.AppendLine("[" + section.Name + "]");
				foreach (var setting in section.Settings)
					sb.AppendLine(setting.Name + "=" + Quote(setting.StringValue));
				sb.AppendLine();
			}
			File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
		}

		private static string Quote(string value) =>
			value != null && (value.Length != value.Trim().Length || value.Contains(";") || value.Contains("#") || value.StartsWith("\""))
				? "\"" + value + "\"" : value ?? string.Empty;

		private static string Unquote(string value) =>
			value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"") ? value.Substring(1, value.Length - 2) : value;
	}

	public class Section
	{
		private readonly List<Setting> _settings = new List<Setting>();

		internal Section(string name)
		{
			Name = name;
		}

		public string Name { get; }

		internal IEnumerable<Setting> Settings => _settings;

		public Setting this[string name]
		{
			get
			{
				var setting = _settings.FirstOrDefault(x => x.Name == name);
				if (setting == null)
					_settings.Add(setting = new Setting(name));
				return setting;
			}
		}

		public bool Contains(string settingName) => _settings.Any(x => x.Name == settingName);

		public void Add(string settingName)
		{
			if (!Contains(settingName))
				_settings.Add(new Setting(settingName));
		}

		/// <summary>
		/// New T whose public writable properties of simple types are set from the settings of the same name
		/// </summary>
		public T ToObject<T>() where T : new()
		{
			var result = new T();
			// Only string and primitive properties are filled in this stub. Enum, decimal and
			// DateTime properties keep their defaults, unlike SharpConfig, whose converters handle
			// those types.
			foreach (var property in typeof(T).GetProperties().Where(x => x.CanWrite && x.GetSetMethod() != null))
			{
				if (!Contains(property.Name))
					continue;
				var type = property.PropertyType;
				string text = this[property.Name].StringValue;
				if (type == typeof(string))
					property.SetValue(result, text);
				else if (!string.IsNullOrEmpty(text) && type.IsPrimitive)
					property.SetValue(result, Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
			}
			return result;
		}
	}

	public class Setting
	{
		internal Setting(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public string StringValue { get; set; } = string.Empty;

		public int IntValue
		{
			get => int.Parse(StringValue, CultureInfo.InvariantCulture);
			set => StringValue = value.ToString(CultureInfo.InvariantCulture);
		}

		public bool BoolValue
		{
			get => bool.Parse(StringValue);
			set => StringValue = value ? "True" : "False";
		}
	}
}
