// Stand-in for MelonLoader (MelonMod, attributes, MelonLogger, MelonPreferences, MelonEnvironment).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }

        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer; Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterTypeInIl2CppAttribute : Attribute
    {
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes only the bare text to the console; MelonLoader's logger also adds a timestamp and
        /// the mod's name and writes to its log file.
        /// </summary>
        public static void Msg(string txt) => Console.WriteLine(txt);
        public static void Warning(string txt) => Console.WriteLine("[Warning] " + txt);
        public static void Error(string txt) => Console.WriteLine("[Error] " + txt);
    }

    /// <summary>
    /// Keeps categories and entries in memory and in UserData/MelonPreferences.cfg: "[Category]"
    /// lines followed by "Entry = value" lines (enums by name, numbers invariant).
    /// </summary>
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, Dictionary<string, string>> _saved;

        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            MelonPreferences_Category cat = Categories.Find(c => c.Identifier == identifier);
            if (cat != null) return cat;
            cat = new MelonPreferences_Category(identifier, display_name ?? identifier);
            Categories.Add(cat);
            return cat;
        }

        public static void Save()
        {
            Dictionary<string, Dictionary<string, string>> saved = Saved();
            foreach (MelonPreferences_Category cat in Categories)
            {
                if (!saved.TryGetValue(cat.Identifier, out var values)) saved[cat.Identifier] = values = new();
                foreach (MelonPreferences_Entry e in cat.Entries) values[e.Identifier] = e.GetValueText();
            }
            var sb = new StringBuilder();
            foreach (var section in saved)
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var kv in section.Value) sb.Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>Host hook: forgets every category, as a new process start would.</summary>
        public static void HostReset()
        {
            Categories.Clear();
            _saved = null;
        }

        internal static string SavedValue(string category, string entry)
        {
            return Saved().TryGetValue(category, out var values) && values.TryGetValue(entry, out string v) ? v : null;
        }

        private static Dictionary<string, Dictionary<string, string>> Saved()
        {
            if (_saved != null) return _saved;
            _saved = new();
            if (!File.Exists(FilePath)) return _saved;
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2);
                    if (!_saved.TryGetValue(name, out current)) _saved[name] = current = new();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current != null && eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return _saved;
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier; DisplayName = displayName;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.Find(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            string saved = MelonPreferences.SavedValue(Identifier, identifier);
            if (saved != null && entry.TryParse(saved, out T value)) entry.Value = value;
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public abstract object BoxedValue { get; set; }
        internal abstract string GetValueText();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal MelonPreferences_Entry(string identifier, T defaultValue)
        {
            Identifier = identifier; DefaultValue = defaultValue; Value = defaultValue;
        }

        internal override string GetValueText()
        {
            object v = Value;
            return v switch
            {
                bool b => b ? "true" : "false",
                string s => "\"" + s + "\"",
                Enum e => "\"" + e + "\"",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => v?.ToString() ?? ""
            };
        }

        internal bool TryParse(string text, out T value)
        {
            value = default;
            try
            {
                text = text.Trim('"');
                Type t = typeof(T);
                if (t.IsEnum) value = (T)Enum.Parse(t, text);
                else if (t == typeof(string)) value = (T)(object)text;
                else value = (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Built from the process's current working directory; MelonLoader places UserData under
        /// its own base directory, so preferences land elsewhere when the process runs from another
        /// folder.
        /// </summary>
        public static string UserDataDirectory => System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "UserData");
    }
}
