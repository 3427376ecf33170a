/*
 * Persists user settings as indented JSON files in a folder under local application data:
 * credentials, a field mapping, and a string dictionary that holds the source directory. Getters
 * read the file on every call with no caching, and return a new default object when the file is
 * missing or deserializes to null. Setters create the folder and overwrite the whole file.
 * Unreadable or malformed files are not caught here, so their exceptions reach the caller.
 */
using System.Text.Json;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Services
{
    public class SettingsService : ISettingsService
    {
        private static readonly string AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "telmerel.PantographManager");
        private static readonly string CredentialsPath = Path.Combine(AppDataDir, "credentials.json");
        private static readonly string SettingsPath = Path.Combine(AppDataDir, "settings.json");
        private static readonly string FieldMappingPath = Path.Combine(AppDataDir, "fieldmapping.json");

        /// <summary>
        /// Returned when no directory has been set; callers test the result with
        /// string.IsNullOrEmpty before using it.
        /// </summary>
        private const string DefaultSourceDir = "";

        /// <summary>
        /// Only checks that the file exists, not that it holds usable values.
        /// </summary>
        public bool HasCredentials => File.Exists(CredentialsPath);

        public WixCredentials GetCredentials()
        {
            if (!File.Exists(CredentialsPath))
                return new WixCredentials();
            var json = File.ReadAllText(CredentialsPath);
            return JsonSerializer.Deserialize<WixCredentials>(json) ?? new WixCredentials();
        }

        public void SaveCredentials(WixCredentials credentials)
        {
            Directory.CreateDirectory(AppDataDir);
            var json = JsonSerializer.Serialize(credentials, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(CredentialsPath, json);
        }

        public WixFieldMapping GetFieldMapping()
        {
            if (!File.Exists(FieldMappingPath))
                return new WixFieldMapping();
            var json = File.ReadAllText(FieldMappingPath);
            return JsonSerializer.Deserialize<WixFieldMapping>(json) ?? new WixFieldMapping();
        }

        public void SaveFieldMapping(WixFieldMapping mapping)
        {
            Directory.CreateDirectory(AppDataDir);
            var json = JsonSerializer.Serialize(mapping, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FieldMappingPath, json);
        }

        public string GetSourceDirectory()
        {
            var settings = LoadSettings();
            return settings.TryGetValue("SourceDirectory", out var dir) ? dir : DefaultSourceDir;
        }

        /// <summary>
        /// Read-modify-write, so any other keys already in settings.json are kept when the
        /// directory is changed.
        /// </summary>
        public void SetSourceDirectory(string path)
        {
            var settings = LoadSettings();
            settings["SourceDirectory"] = path;
            SaveSettings(settings);
        }

        /// <summary>
        /// A missing file yields an empty dictionary, which makes GetSourceDirectory fall back to
        /// the default.
        /// </summary>
        private Dictionary<string, string> LoadSettings()
        {
            if (!File.Exists(SettingsPath))
                return new Dictionary<string, string>();
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }

        private void SaveSettings(Dictionary<string, string> settings)
        {
            Directory.CreateDirectory(AppDataDir);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
    }
}
