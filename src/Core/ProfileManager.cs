/*
 * Keeps the list of trackball profiles and the id of the selected one, and persists both as one
 * JSON object with "profiles" and "activeProfileID" properties in a folder under the user's
 * application data directory. The constructor runs Load, which repairs repeated or empty ids, an
 * empty list or an unknown selection, and writes the file back when it changed anything. Most
 * mutating methods find the target by Id, return silently when it is missing, then save the whole
 * file and raise PropertyChanged so bindings refresh. Mappings for button numbers 0 and 1 are
 * forced back to plain left and right clicks, while scroll entries use virtual button numbers from
 * -100 downward.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClickForge.Models;

namespace ClickForge.Core;

/// <summary>
/// Manages TrackballProfile objects: creation, deletion, persistence, and active selection.
/// Storage: %APPDATA%\ClickForge\profiles.json
/// </summary>
public sealed class ProfileManager : INotifyPropertyChanged
{
    /// <summary>
    /// Virtual numbers of the first scroll pair; later pairs continue downward, where an even
    /// absolute value means up and an odd one means down.
    /// </summary>
    public const int ScrollUpVirtualButtonNumber = -100;
    public const int ScrollDownVirtualButtonNumber = -101;

    /// <summary>
    /// Any button number at or below this value counts as a scroll virtual button.
    /// </summary>
    private const int  ScrollVirtualButtonBase   = -100;
    /// <summary>
    /// Button numbers 0 and 1 are the mappings that NormalizeMapping pins to left and right click.
    /// </summary>
    private const int  NonRemappableLeft         = 0;
    private const int  NonRemappableRight        = 1;
    /// <summary>
    /// Changed in place by the CRUD methods and replaced as a whole by Load and ImportBackup, which
    /// assign the field directly rather than going through the Profiles setter.
    /// </summary>
    private List<TrackballProfile> _profiles = new();

    /// <summary>Backing field for ActiveProfileID.</summary>
    private Guid? _activeProfileID;

    /// <summary>
    /// Indented output keeps profiles.json readable. Apart from that the defaults apply, so
    /// property names are matched case-sensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>Storage directory and file paths.</summary>
    private readonly string _storageDir;
    private readonly string _profilesFile;

    public List<TrackballProfile> Profiles
    {
        get => _profiles;
        // Also raises ActiveProfile, because that property is resolved from this list.
        private set { _profiles = value; OnPropertyChanged(nameof(Profiles)); OnPropertyChanged(nameof(ActiveProfile)); }
    }

    public Guid? ActiveProfileID
    {
        get => _activeProfileID;
        // Does not save and does not check that the id exists; SetActive adds the save, and
        // ActiveProfile falls back when nothing matches.
        set { _activeProfileID = value; OnPropertyChanged(nameof(ActiveProfileID)); OnPropertyChanged(nameof(ActiveProfile)); }
    }

    public TrackballProfile ActiveProfile
    {
        // With a null or unknown id this returns TrackballProfile.DefaultProfile, so callers never
        // get null.
        get => _profiles.FirstOrDefault(p => p.Id == _activeProfileID) ?? TrackballProfile.DefaultProfile;
        set
        {
            // Replaces whichever stored profile has the same Id, which need not be the active one.
            // An unknown Id is ignored, with no save and no notification.
            var idx = _profiles.FindIndex(p => p.Id == value.Id);
            if (idx >= 0)
            {
                _profiles[idx] = value;
                Save();
                OnPropertyChanged(nameof(ActiveProfile));
            }
        }
    }

    public ProfileManager()
    {
        _storageDir   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClickForge");
        _profilesFile = Path.Combine(_storageDir, "profiles.json");

        // Creating an existing directory has no effect; it must exist before Load or any later
        // Save can write the file.
        Directory.CreateDirectory(_storageDir);
        Load();

        // Ensure this machine always creates its own profile file on first run.
        if (!File.Exists(_profilesFile))
            Save();
    }

    public static bool IsScrollVirtualButtonNumber(int buttonNumber) => buttonNumber <= ScrollVirtualButtonBase;
    /// <summary>
    /// Parity of the absolute value picks the direction: -100 and -102 are up, while -101 and -103
    /// are down.
    /// </summary>
    public static bool IsScrollUpVirtualButtonNumber(int buttonNumber) => IsScrollVirtualButtonNumber(buttonNumber) && Math.Abs(buttonNumber) % 2 == 0;
    public static bool IsScrollDownVirtualButtonNumber(int buttonNumber) => IsScrollVirtualButtonNumber(buttonNumber) && Math.Abs(buttonNumber) % 2 == 1;

    // ── CRUD ────────────────────────────────────────────────────────────

    public TrackballProfile CreateProfile(string name)
    {
        // The new profile gets a fresh Guid and the given name. It is appended but not made
        // active.
        var profile = TrackballProfile.MinimalProfile;
        profile.Id   = Guid.NewGuid();
        profile.Name = name;
        _profiles.Add(profile);
        Save();
        OnPropertyChanged(nameof(Profiles));
        AppLogger.Info($"Profile created: '{name}'");
        return profile;
    }

    public TrackballProfile Duplicate(TrackballProfile profile)
    {
        // NormalizeProfile mutates the source's mappings before CloneProfile copies each one
        // through Clone, so later edits to the copy stay separate. A name of "Mouse" becomes
        // "Mouse (copy)", and a blank name becomes "Profile (copy)".
        var copy = CloneProfile(NormalizeProfile(profile));
        copy.Id = Guid.NewGuid();
        var baseName = string.IsNullOrWhiteSpace(profile.Name) ? "Profile" : profile.Name.Trim();
        copy.Name = $"{baseName} (copy)";
        _profiles.Add(copy);
        Save();
        OnPropertyChanged(nameof(Profiles));
        return copy;
    }

    public void Delete(TrackballProfile profile)
    {
        // Refusing to remove the last profile keeps the list non-empty, which Load and
        // ImportProfiles rely on when they call First().
        if (_profiles.Count <= 1)
        {
            AppLogger.Warning("Cannot delete the only profile");
            return;
        }

        var idx = _profiles.FindIndex(p => p.Id == profile.Id);
        if (idx < 0) return;

        _profiles.RemoveAt(idx);

        // When the deleted profile was selected, selection moves to the first remaining one. The
        // ActiveProfileID setter raises its notifications before the file is saved.
        if (_activeProfileID == profile.Id)
            ActiveProfileID = _profiles.FirstOrDefault()?.Id;

        Save();
        OnPropertyChanged(nameof(Profiles));
        AppLogger.Info($"Profile deleted: '{profile.Name}'");
    }

    public void Delete(Guid profileID)
    {
        var profile = _profiles.FirstOrDefault(p => p.Id == profileID);
        if (profile != null)
            Delete(profile);
    }

    /// <summary>
    /// The profile is not checked against the list; an id that is not in it makes ActiveProfile
    /// fall back to the default.
    /// </summary>
    public void SetActive(TrackballProfile profile)
    {
        ActiveProfileID = profile.Id;
        Save();
        AppLogger.Info($"Active profile: '{profile.Name}'");
    }

    public void Rename(Guid profileID, string newName)
    {
        // Surrounding spaces are stripped, so "  Work " is stored as "Work". A name that is empty
        // or only whitespace is ignored.
        var trimmed = newName.Trim();
        if (string.IsNullOrEmpty(trimmed)) return;

        var idx = _profiles.FindIndex(p => p.Id == profileID);
        if (idx < 0) return;

        _profiles[idx].Name = trimmed;
        Save();
        OnPropertyChanged(nameof(Profiles));
        AppLogger.Info($"Profile renamed: '{trimmed}'");
    }

    public void UpdateMapping(ButtonMapping mapping, Guid profileID)
    {
        var idx = _profiles.FindIndex(p => p.Id == profileID);
        if (idx < 0) return;

        var mapIdx = _profiles[idx].Mappings.FindIndex(m => m.Id == mapping.Id);
        if (mapIdx < 0) return;

        // Normalizing first means an edit to button 0 or 1 cannot change its click action.
        _profiles[idx].Mappings[mapIdx] = NormalizeMapping(mapping);
        Save();
        OnPropertyChanged(nameof(ActiveProfile));
    }

    public void AddExtraButtonMapping(int buttonNumber)
    {
        // Only physical numbers 2 and up count as extra buttons, and an active profile is
        // required. A number that is already mapped is skipped.
        if (buttonNumber < 2 || !_activeProfileID.HasValue) return;

        var pIdx = _profiles.FindIndex(p => p.Id == _activeProfileID);
        if (pIdx < 0) return;

        if (_profiles[pIdx].Mappings.Any(m => m.ButtonNumber == buttonNumber)) return;

        // The label is offset by one from the number, so button 2 becomes "Extra Button 1" and
        // button 5 becomes "Extra Button 4".
        _profiles[pIdx].Mappings.Add(new ButtonMapping(
            buttonNumber: buttonNumber,
            label: $"Extra Button {buttonNumber - 1}",
            action: ButtonAction.None
        ));
        Save();
        OnPropertyChanged(nameof(ActiveProfile));
    }

    public void AddScrollMappings()
    {
        if (!_activeProfileID.HasValue) return;

        var pIdx = _profiles.FindIndex(p => p.Id == _activeProfileID);
        if (pIdx < 0) return;

        var scrollNumbers = _profiles[pIdx].Mappings.Select(m => m.ButtonNumber)
                                                   .Where(IsScrollVirtualButtonNumber)
                                                   .ToList();
        // The new number is one below the lowest existing scroll number. With none present, -99 -
        // 1 gives -100, so each call adds a single entry that alternates between up and down.
        var nextNumber = (scrollNumbers.Count > 0 ? scrollNumbers.Min() : -99) - 1;

        // Two independent virtual mappings preserve settings:
        // 0=-100 Scroll Up, 1=-101 Scroll Down, 2=-102 Scroll Up 2,
        // 3=-103 Scroll Down 2, 4=-104 Scroll Up 3, etc.
        var isUp = IsScrollUpVirtualButtonNumber(nextNumber);
        // The suffix counts existing entries in the same direction plus one. For example, with
        // -100 and -101 present the next number is -102, which is up, and one up entry already
        // exists, giving "Scroll Up 2".
        var scrollCount = scrollNumbers.Count(n => isUp ? IsScrollUpVirtualButtonNumber(n) : IsScrollDownVirtualButtonNumber(n)) + 1;
        var label = $"{(isUp ? "Scroll Up" : "Scroll Down")} {scrollCount}";

        _profiles[pIdx].Mappings.Add(new ButtonMapping(
            buttonNumber: nextNumber,
            label: label,
            action: ButtonAction.None
        ));
        Save();
        OnPropertyChanged(nameof(ActiveProfile));
    }

    public void MoveMapping(Guid mappingID, Guid profileID, bool moveUp)
    {
        var pIdx = _profiles.FindIndex(p => p.Id == profileID);
        if (pIdx < 0) return;

        var mIdx = _profiles[pIdx].Mappings.FindIndex(m => m.Id == mappingID);
        if (mIdx < 0) return;

        var nextIdx = moveUp ? mIdx - 1 : mIdx + 1;
        // Moving the first entry up or the last entry down does nothing.
        if (nextIdx < 0 || nextIdx >= _profiles[pIdx].Mappings.Count) return;

        // The mapping swaps places with its neighbour, and the order of the list is what gets
        // saved.
        var tmp = _profiles[pIdx].Mappings[nextIdx];
        _profiles[pIdx].Mappings[nextIdx] = _profiles[pIdx].Mappings[mIdx];
        _profiles[pIdx].Mappings[mIdx] = tmp;
        Save();
        OnPropertyChanged(nameof(ActiveProfile));
    }

    public void RemoveExtraMapping(Guid mappingID, Guid profileID)
    {
        var pIdx = _profiles.FindIndex(p => p.Id == profileID);
        if (pIdx < 0) return;

        var mIdx = _profiles[pIdx].Mappings.FindIndex(m => m.Id == mappingID);
        if (mIdx < 0) return;

        var mapping = _profiles[pIdx].Mappings[mIdx];
        // Only extra buttons (2 and up) and scroll virtual buttons (-100 and below) can be
        // removed. Numbers 0, 1 and -99 through -1 are kept.
        if (mapping.ButtonNumber < 2 && !IsScrollVirtualButtonNumber(mapping.ButtonNumber)) return;

        _profiles[pIdx].Mappings.RemoveAt(mIdx);
        Save();
        OnPropertyChanged(nameof(ActiveProfile));
    }

    // ── Persistence ─────────────────────────────────────────────────────

    public void Save()
    {
        try
        {
            // These property names must match what Load looks up in the root element.
            var payload = new
            {
                profiles         = _profiles,
                activeProfileID  = _activeProfileID
            };
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            File.WriteAllText(_profilesFile, json);
        }
        catch (Exception ex)
        {
            // The error is logged but not rethrown, so in-memory changes remain even when the file
            // was not written.
            AppLogger.Error($"Failed to save profiles: {ex.Message}");
        }
    }

    public void Load()
    {
        var needsSave = false;

        try
        {
            if (File.Exists(_profilesFile))
            {
                var json = File.ReadAllText(_profilesFile);
                // Both top-level properties are read separately, so a bad or unknown active id
                // still leaves the loaded profiles in place.
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("profiles", out var prof))
                {
                    var loaded = JsonSerializer.Deserialize<List<TrackballProfile>>(prof.GetRawText(), JsonOptions);
                    // A null or empty array keeps the current list, and the fallback below then
                    // supplies a default.
                    if (loaded is { Count: > 0 })
                    {
                        _profiles = loaded.Select(NormalizeProfile).ToList();
                        // Ids that were repaired are written back so they stay stable across runs.
                        if (EnsureUniqueProfileIds(_profiles)) needsSave = true;
                    }
                }

                if (doc.RootElement.TryGetProperty("activeProfileID", out var id))
                {
                    // The stored selection is accepted only when it is a GUID string that matches
                    // a loaded profile.
                    if (id.ValueKind == JsonValueKind.String && Guid.TryParse(id.GetString(), out var guid))
                    {
                        if (_profiles.Any(p => p.Id == guid))
                            _activeProfileID = guid;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to load profiles: {ex.Message}");
            // Keep the unreadable file aside, as the default profile is saved over it below
            if (ex is JsonException) File.Copy(_profilesFile, _profilesFile + ".damaged", true);
        }

        // Ensure we always have at least one profile
        if (_profiles.Count == 0)
        {
            _profiles = new List<TrackballProfile> { TrackballProfile.DefaultProfile };
            needsSave = true;
        }

        // Ensure active profile exists
        if (_activeProfileID == null || !_profiles.Any(p => p.Id == _activeProfileID))
        {
            // A missing or unmatched selection falls back to the first profile.
            _activeProfileID = _profiles.First().Id;
            needsSave = true;
        }

        // The file is rewritten only when something was repaired. The constructor saves separately
        // when no file exists yet.
        if (needsSave)
            Save();

        AppLogger.Info($"Profiles loaded: {_profiles.Count}. Active: '{ActiveProfile.Name}'");
    }

    // ── Export / Import ─────────────────────────────────────────────────

    public void ExportActiveProfile(string filePath)
    {
        // Writes a single profile object, which is the first format ImportProfiles tries.
        var json = JsonSerializer.Serialize(NormalizeProfile(ActiveProfile), JsonOptions);
        File.WriteAllText(filePath, json);
        AppLogger.Info($"Profile exported: {Path.GetFileName(filePath)}");
    }

    public void ExportBackup(string filePath, AppSettings settings)
    {
        // Unlike the profile export, the backup also includes the selection and the app settings,
        // which ImportBackup reads back.
        var package = new BackupPackage
        {
            Profiles = _profiles.Select(NormalizeProfile).ToList(),
            ActiveProfileID = _activeProfileID,
            Settings = settings
        };
        var json = JsonSerializer.Serialize(package, JsonOptions);
        File.WriteAllText(filePath, json);
        AppLogger.Info($"Backup exported: {Path.GetFileName(filePath)}");
    }

    /// <summary>Import may be either one TrackballProfile object or an array of profiles.</summary>
    public int ImportProfiles(string filePath)
    {
        var json = File.ReadAllText(filePath);

        List<TrackballProfile> imported;
        try
        {
            // An array makes this throw, which then leads to the list attempt. A JSON null gives
            // an empty list, which is rejected below.
            var single = JsonSerializer.Deserialize<TrackballProfile>(json, JsonOptions);
            imported = single != null ? new List<TrackballProfile> { single } : new();
        }
        catch
        {
            try
            {
                imported = JsonSerializer.Deserialize<List<TrackballProfile>>(json, JsonOptions) ?? new();
            }
            catch
            {
                throw new InvalidOperationException("Invalid JSON profile format.");
            }
        }

        if (imported.Count == 0)
            throw new InvalidOperationException("No profiles to import.");

        // Seeded with the existing ids, so imported profiles get new ids when they clash with
        // existing ones or with each other.
        var used = new HashSet<Guid>(_profiles.Select(p => p.Id));
        foreach (var item in imported)
        {
            var profile = NormalizeProfile(item);
            if (string.IsNullOrWhiteSpace(profile.Name))
                profile.Name = "Imported Profile";

            if (used.Contains(profile.Id))
                profile.Id = Guid.NewGuid();

            used.Add(profile.Id);
            _profiles.Add(profile);
        }

        // Imported profiles are appended without becoming active; only a missing selection is
        // filled in.
        if (_activeProfileID == null)
            _activeProfileID = _profiles.First().Id;

        Save();
        OnPropertyChanged(nameof(Profiles));
        AppLogger.Info($"Profiles imported: {imported.Count}");
        return imported.Count;
    }

    public BackupImportResult ImportBackup(string filePath)
    {
        var json = File.ReadAllText(filePath);
        try
        {
            var package = JsonSerializer.Deserialize<BackupPackage>(json, JsonOptions);
            if (package != null && package.Profiles.Count > 0)
            {
                // A backup replaces every profile instead of merging. The stored selection is
                // restored if it matches, otherwise the first profile becomes active.
                _profiles = package.Profiles.Select(NormalizeProfile).ToList();
                _activeProfileID = package.ActiveProfileID != null && _profiles.Any(p => p.Id == package.ActiveProfileID)
                    ? package.ActiveProfileID
                    : _profiles.First().Id;
                Save();
                OnPropertyChanged(nameof(Profiles));
                // The settings are returned to the caller to apply; this class does not apply
                // them.
                return new BackupImportResult { ProfileCount = _profiles.Count, Settings = package.Settings };
            }
        }
        catch
        {
            // Fall back to legacy profile-only files and profile arrays.
        }

        // The InvalidOperationException from ImportProfiles reaches the caller. Settings is null
        // because a profile-only file carries none.
        var imported = ImportProfiles(filePath);
        return new BackupImportResult { ProfileCount = imported, Settings = null };
    }

    private ButtonMapping NormalizeMapping(ButtonMapping mapping)
    {
        // Any mapping other than 0 or 1 passes through unchanged. Those two have their triggers,
        // shortcuts and app path cleared in place, and the same instance is returned.
        if (mapping.ButtonNumber is not (NonRemappableLeft or NonRemappableRight)) return mapping;

        mapping.PrimaryTrigger1 = ButtonModifierTrigger.None;
        mapping.PrimaryTrigger2 = ButtonModifierTrigger.None;
        mapping.Action = mapping.ButtonNumber == NonRemappableLeft ? ButtonAction.MouseLeftClick : ButtonAction.MouseRightClick;
        mapping.Shortcut = new CustomShortcut();
        mapping.SecondaryShortcut = new CustomShortcut();
        mapping.AppPath = "";
        return mapping;
    }

    private TrackballProfile NormalizeProfile(TrackballProfile profile)
    {
        // The list itself is new, but it holds the same mapping objects, which NormalizeMapping
        // may have changed.
        profile.Mappings = profile.Mappings.Select(NormalizeMapping).ToList();
        return profile;
    }

    /// <summary>
    /// Copies the Id, the name, and each mapping through Clone; Duplicate then assigns a new Id.
    /// </summary>
    private static TrackballProfile CloneProfile(TrackballProfile source)
        => new()
        {
            Id = source.Id,
            Name = source.Name,
            Mappings = source.Mappings.Select(m => m.Clone()).ToList()
        };

    /// <summary>
    /// The first profile with a given id keeps it, while empty or repeated ids are replaced. For
    /// example, A, A, Empty becomes A, new, new, and the method returns true.
    /// </summary>
    private static bool EnsureUniqueProfileIds(List<TrackballProfile> profiles)
    {
        var seen = new HashSet<Guid>();
        var changed = false;

        foreach (var profile in profiles)
        {
            if (profile.Id == Guid.Empty || !seen.Add(profile.Id))
            {
                profile.Id = Guid.NewGuid();
                seen.Add(profile.Id);
                changed = true;
            }
        }

        return changed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
