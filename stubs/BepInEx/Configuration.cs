// Stand-in for the BepInEx loader's settings: a .cfg text file ([Section], "## description", "Key = value") read at
// creation, entries bound with a default, written back by Save and, by default, whenever a value is set.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile f, ConfigDefinition d, ConfigDescription desc) { ConfigFile = f; Definition = d; Description = desc; }
        internal string Texte() { return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T valeur;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile f, ConfigDefinition d, T defaut, ConfigDescription desc) : base(f, d, desc) { valeur = defaut; }
        public T Value
        {
            get { return valeur; }
            set
            {
                if (Equals(valeur, value)) return;
                valeur = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get { return valeur; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private readonly List<ConfigEntryBase> entrees = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> lues = new Dictionary<string, string>(); // "Section.Clé" -> texte du fichier

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string brute in File.ReadAllLines(configPath))
                {
                    string l = brute.Trim();
                    if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                    else if (l != "" && !l.StartsWith("#") && l.Contains("="))
                        lues[section + "." + l.Substring(0, l.IndexOf('=')).Trim()] = l.Substring(l.IndexOf('=') + 1).Trim();
                }
            }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition d, T defaultValue, ConfigDescription description)
        {
            var e = entrees.OfType<ConfigEntry<T>>().FirstOrDefault(x => x.Definition.Section == d.Section && x.Definition.Key == d.Key);
            if (e != null) return e;
            // This stub accepts any type that has a TypeDescriptor converter. BepInEx throws an
            // ArgumentException from Bind for a type its own TOML converter does not support.
            T v = defaultValue;
            if (lues.TryGetValue(d.Section + "." + d.Key, out string texte))
                try { v = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(texte); }
                catch (Exception) { }   // valeur illisible : le défaut
            e = new ConfigEntry<T>(this, d, v, description);
            entrees.Add(e);
            Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so a key read from the file but never bound is
            // dropped on save. BepInEx keeps such orphaned entries and writes them back.
            foreach (var g in entrees.GroupBy(x => x.Definition.Section))
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in g)
                {
                    if (e.Description != null && !string.IsNullOrEmpty(e.Description.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.Texte()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
