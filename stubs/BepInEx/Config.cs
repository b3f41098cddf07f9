// Stand-in for the mod loader's settings files: sections of "Key = value" lines, each entry
// written with its description and default; a value already in the file wins over the default.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
	interface IEntry
	{
		string Description { get; }
		object Default { get; }
		object Boxed { get; }
	}

	public sealed class ConfigEntry<T> : IEntry
	{
		readonly ConfigFile m_file;
		T m_value;

		readonly string m_description;
		readonly T m_default;

		internal ConfigEntry(ConfigFile file, string description, T defaultValue, T value)
		{
			m_file = file;
			m_description = description;
			m_default = defaultValue;
			m_value = value;
		}

		string IEntry.Description => m_description;
		object IEntry.Default => m_default;
		object IEntry.Boxed => m_value;

		public T Value
		{
			get => m_value;
			set { m_value = value; m_file.Save(); }
		}
	}

	public sealed class ConfigFile
	{
		// What the file held when last read, by section and key.
		readonly Dictionary<(string, string), string> m_read = new();
		readonly Dictionary<(string section, string key), IEntry> m_entries = new();

		public string ConfigFilePath { get; }

		public ConfigFile(string path)
		{
			ConfigFilePath = path;
			if (File.Exists(path)) Reload();
		}

		public void Reload()
		{
			// Reload here only re-reads the text, so entries already bound keep their values;
			// BepInEx also updates bound entries from the file.
			m_read.Clear();
			string section = "";
			foreach (string raw in File.ReadAllLines(ConfigFilePath))
			{
				string line = raw.Trim();
				if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
				else if (!line.StartsWith('#') && line.Contains('='))
				{
					int at = line.IndexOf('=');
					m_read[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
				}
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			T value = defaultValue;
			if (m_read.TryGetValue((section, key), out string text))
			{
				try
				{
					value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
				}
				catch (Exception e) when (e is FormatException || e is NotSupportedException || e.InnerException is FormatException)
				{
				}
			}
			var entry = new ConfigEntry<T>(this, description, defaultValue, value);
			// A second Bind of the same section and key makes a new entry and replaces the first
			// in this stub; BepInEx returns the entry already bound.
			m_entries[(section, key)] = entry;
			Save();
			return entry;
		}

		public void Save()
		{
			var text = new StringBuilder();
			foreach (var group in m_entries.GroupBy(e => e.Key.section))
			{
				text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
				foreach (var (id, entry) in group)
				{
					text.Append("## ").AppendLine(entry.Description.Replace("\n", "\n## "));
					text.AppendLine("# Default value: " + Format(entry.Default));
					text.AppendLine(id.key + " = " + Format(entry.Boxed)).AppendLine();
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllText(ConfigFilePath, text.ToString());
		}

		static string Format(object value) => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
	}
}
