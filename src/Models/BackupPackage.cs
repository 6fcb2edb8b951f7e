using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ClickForge.Models
{
    /// <summary>
    /// Represents an exportable backup of profiles and optional settings.
    /// </summary>
    public class BackupPackage
    {
        [JsonPropertyName("formatVersion")]
        public int FormatVersion { get; set; } = 1;

        [JsonPropertyName("profiles")]
        public List<TrackballProfile> Profiles { get; set; } = new();

        [JsonPropertyName("activeProfileID")]
        public Guid? ActiveProfileID { get; set; }

        [JsonPropertyName("settings")]
        public AppSettings? Settings { get; set; }
    }

    /// <summary>
    /// The result of importing a backup: the number of imported profiles and any imported settings.
    /// </summary>
    public class BackupImportResult
    {
        public int ProfileCount { get; set; }
        public AppSettings? Settings { get; set; }
    }
}
