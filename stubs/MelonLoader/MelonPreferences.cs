// Stand-in for MelonLoader's preferences: categories of entries kept in UserData/MelonPreferences.cfg as TOML, read and
// written with Tomlet. An entry takes the value that the file already holds.
using System.Collections.Generic;
using System.IO;
using MelonLoader.Preferences;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            TomlDocument file = PreferencesFile.Read();
            var stored = file.ContainsKey(identifier) ? file.GetSubTable(identifier) : new TomlTable();
            // A second call with the same identifier replaces the category and drops its entries,
            // whereas MelonLoader hands back the category it already has.
            return Categories[identifier] = new MelonPreferences_Category(stored);
        }

        public static MelonPreferences_Entry<T> GetEntry<T>(string category_identifier, string entry_identifier) =>
            Categories.TryGetValue(category_identifier, out var category) && category.Entries.TryGetValue(entry_identifier, out var entry)
                ? entry as MelonPreferences_Entry<T>
                : null;

        public static void Save()
        {
            TomlDocument file = PreferencesFile.Read();
            foreach (var category in Categories)
            {
                var table = new TomlTable { ForceNoInline = true };
                foreach (var entry in category.Value.Entries) table.PutValue(entry.Key, entry.Value.ToToml());
                file.PutValue(category.Key, table);
            }
            PreferencesFile.Write(file);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _stored;

        internal MelonPreferences_Category(TomlTable stored) => _stored = stored;

        internal Dictionary<string, MelonPreferences_Entry> Entries { get; } = new Dictionary<string, MelonPreferences_Entry>();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            var entry = new MelonPreferences_Entry<T>
            {
                Description = description,
                Value = _stored.ContainsKey(identifier) ? TomletMain.To<T>(_stored.GetValue(identifier)) : default_value,
            };
            // An entry created again under the same identifier replaces the earlier one and reads
            // the file's value afresh; MelonLoader returns the existing entry instead.
            Entries[identifier] = entry;
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal string Description;

        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override TomlValue ToToml()
        {
            TomlValue value = TomletMain.ValueFrom(Value);
            value.Comments.PrecedingComment = Description;
            return value;
        }
    }
}

namespace MelonLoader.Preferences
{
    internal static class PreferencesFile
    {
        private static string FilePath => Path.Combine(MelonHost.UserDataDirectory, "MelonPreferences.cfg");

        internal static TomlDocument Read() =>
            File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();

        internal static void Write(TomlDocument document)
        {
            Directory.CreateDirectory(MelonHost.UserDataDirectory);
            File.WriteAllText(FilePath, document.SerializedValue);
        }
    }
}
