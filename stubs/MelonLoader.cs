/*
 * Stand-in for MelonLoader, the program that loads the mod into the game: the mod base class and
 * its registration attribute, a logger that writes to standard output with the game clock in
 * front, the game's folders, and preferences kept in UserData/MelonPreferences.cfg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            Type = type;
            Name = name;
        }

        public Type Type { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        // The host hands each mod a logger named after it
        public MelonLogger.Instance LoggerInstance { get; set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) { Write("", text); }
            public void Warning(string text) { Write("WARNING: ", text); }
            public void Error(string text) { Write("ERROR: ", text); }

            private void Write(string mark, string text)
            {
                string clock = UnityEngine.Time.time.ToString("F1", CultureInfo.InvariantCulture);
                Console.WriteLine(clock + " [" + _name + "] " + mark + text);
            }
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // A category starts from what the file holds for it now; one of the same id is replaced
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            var stored = new Dictionary<string, string>();
            if (File.Exists(FilePath))
            {
                string section = null;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (section == identifier && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        stored[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            Categories.RemoveAll(c => c.Identifier == identifier);
            var category = new MelonPreferences_Category(identifier, stored);
            Categories.Add(category);
            return category;
        }

        public static void Save()
        {
            var text = new StringBuilder();
            foreach (MelonPreferences_Category category in Categories)
            {
                text.Append('[').Append(category.Identifier).Append("]\n");
                foreach (KeyValuePair<string, Func<object>> entry in category.Entries)
                    text.Append(entry.Key).Append(" = ").Append(Format(entry.Value())).Append('\n');
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, text.ToString());
        }

        internal static string Format(object value)
        {
            if (value is string s) return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Parse(string text, Type type)
        {
            if (type != typeof(string)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var value = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                if (text[i] == '\\') i++;
                value.Append(text[i]);
            }
            return value.ToString();
        }
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _stored;

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> stored)
        {
            Identifier = identifier;
            _stored = stored;
        }

        internal string Identifier { get; }
        internal List<KeyValuePair<string, Func<object>>> Entries { get; } = new List<KeyValuePair<string, Func<object>>>();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName, string description)
        {
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            if (_stored.TryGetValue(identifier, out string text))
                entry.Value = (T)MelonPreferences.Parse(text, typeof(T));
            Entries.Add(new KeyValuePair<string, Func<object>>(identifier, () => entry.Value));
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The host points this at the game; the current directory until it does
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();

        public static string ModsDirectory => Path.Combine(Path.GetFullPath(GameRootDirectory), "Mods");
        public static string UserDataDirectory => Path.Combine(Path.GetFullPath(GameRootDirectory), "UserData");
    }
}
