/*
 * Round-trips AppSettings through one JSON file. Reading never throws and always yields an
 * instance, while a failed write is only logged.
 */
using System;
using System.IO;
using System.Text.Json;
using ClickForge.Core;
using ClickForge.Models;

namespace ClickForge.Services
{
    /// <summary>
    /// Persists and reads AppSettings from %AppData%\ClickForge\settings.json.
    /// </summary>
    public static class SettingsPersistence
    {
        /// <summary>
        /// Resolved once, when the class is first used.
        /// </summary>
        private static readonly string StorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ClickForge");

        private static readonly string SettingsFile = Path.Combine(StorageDir, "settings.json");

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public static AppSettings Load()
        {
            try
            {
                Directory.CreateDirectory(StorageDir);
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile);
                    // A file holding the JSON literal null deserializes to null, so a default
                    // instance replaces it.
                    return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                }
            }
            catch
            {
                // Return defaults on any read/parse error.
            }

            // Reached when the file is absent or after any read or parse error, so callers get
            // defaults rather than an exception.
            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(StorageDir);
                var json = JsonSerializer.Serialize(settings, JsonOptions);
                File.WriteAllText(SettingsFile, json);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the caller is not told that the save failed.
                AppLogger.Error($"Failed to save settings: {ex.Message}");
            }
        }
    }
}
