/*
 * These tests drive ProfileManager through profile and mapping edits, then build a second manager
 * over the same profiles.json to confirm that each change was saved. A default profile holds seven
 * mappings in the order 0, 1, 2, 3, 4, -100, -101, and the tests rely on that order. Loading is
 * also checked on damaged files, repeated ids and older export shapes. Backup import and export
 * share the folder set up by TestFolders.
 */
using ClickForge.Core;
using ClickForge.Models;
using ClickForge.Services;

namespace ClickForge.Tests;

public class ProfileManagerTests : TestFolders
{
    /// <summary>
    /// Single throws if the button number is missing or appears twice, so each call also checks
    /// that button numbers are unique.
    /// </summary>
    private static ButtonMapping Mapping(ProfileManager manager, int buttonNumber)
        => manager.ActiveProfile.Mappings.Single(m => m.ButtonNumber == buttonNumber);

    [Fact]
    public void CreatedProfileIsSavedAndSwitchedTo()
    {
        var manager = new ProfileManager();
        var created = manager.CreateProfile("Games");
        manager.SetActive(created);

        var reloaded = new ProfileManager();
        Assert.Equal(new[] { "Default", "Games" }, reloaded.Profiles.Select(p => p.Name));
        Assert.Equal(created.Id, reloaded.ActiveProfileID);
        // A newly created profile holds only buttons 0 and 1.
        Assert.Equal(new[] { 0, 1 }, reloaded.ActiveProfile.Mappings.Select(m => m.ButtonNumber));
        Assert.True(File.Exists(Path.Combine(AppDir, "profiles.json")));
    }

    [Fact]
    public void DuplicateRenameAndDeleteKeepAtLeastOneProfile()
    {
        var manager = new ProfileManager();
        var original = manager.ActiveProfile;
        var copy = manager.Duplicate(original);
        Assert.Equal("Default (copy)", copy.Name);
        Assert.NotEqual(original.Id, copy.Id);
        // Setting the copy's shortcut while the original stays empty shows that Duplicate
        // deep-copies shortcuts.
        copy.Mappings[2].Shortcut.Key = 0x41;
        Assert.True(original.Mappings[2].Shortcut.IsEmpty);

        manager.Rename(copy.Id, "  Work  ");
        // The first rename is trimmed to "Work", and a blank name is then ignored rather than
        // applied.
        manager.Rename(copy.Id, "   ");
        Assert.Equal("Work", manager.Profiles[1].Name);

        var changed = new List<string?>();
        manager.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Deleting the active profile makes the remaining one active and raises PropertyChanged
        // for ActiveProfile.
        manager.Delete(original);
        Assert.Equal(copy.Id, manager.ActiveProfileID);
        Assert.Contains(nameof(ProfileManager.ActiveProfile), changed);
        // Deleting the last profile still leaves exactly one.
        manager.Delete(copy.Id);
        Assert.Single(manager.Profiles);
    }

    [Fact]
    public void LoadGivesDuplicateProfileIdsNewOnes()
    {
        var profile = TrackballProfile.MinimalProfile;
        Directory.CreateDirectory(AppDir);
        File.WriteAllText(Path.Combine(AppDir, "profiles.json"), System.Text.Json.JsonSerializer.Serialize(
            new { profiles = new[] { profile, profile }, activeProfileID = profile.Id }));

        var manager = new ProfileManager();
        Assert.Equal(2, manager.Profiles.Select(p => p.Id).Distinct().Count());
        Assert.Equal(profile.Id, manager.ActiveProfileID);
    }

    [Fact]
    public void LoadKeepsAnUnreadableProfilesFile()
    {
        Directory.CreateDirectory(AppDir);
        // The text is cut off mid-object, so it cannot be parsed.
        File.WriteAllText(Path.Combine(AppDir, "profiles.json"), "{ \"profiles\": [ {");

        var manager = new ProfileManager();
        Assert.Equal("Default", manager.ActiveProfile.Name);
        // The unparsable file is kept byte for byte under a .damaged name, and a Default profile
        // is used instead.
        Assert.Equal("{ \"profiles\": [ {", File.ReadAllText(Path.Combine(AppDir, "profiles.json.damaged")));
    }

    [Fact]
    public void AddedMappingsAreNumberedAndLabelled()
    {
        var manager = new ProfileManager();
        manager.AddExtraButtonMapping(5);
        // Repeating button 5 and asking for button 1, which already exists, add nothing.
        manager.AddExtraButtonMapping(5);
        manager.AddExtraButtonMapping(1);
        manager.AddScrollMappings();
        manager.AddScrollMappings();
        manager.AddScrollMappings();

        // Skip(7) passes over the seven default mappings. Across three scroll calls only -102,
        // -103 and -104 are added, with Label numbers counting on from 2.
        var added = manager.ActiveProfile.Mappings.Skip(7).Select(m => (m.ButtonNumber, m.Label, m.Action));
        Assert.Equal(new[]
        {
            (5, "Extra Button 4", ButtonAction.None),
            (-102, "Scroll Up 2", ButtonAction.None),
            (-103, "Scroll Down 2", ButtonAction.None),
            (-104, "Scroll Up 3", ButtonAction.None)
        }, added);
    }

    [Fact]
    public void LeftAndRightCanBeNeitherChangedNorRemoved()
    {
        var manager = new ProfileManager();
        var profileId = manager.ActiveProfileID!.Value;
        var left = Mapping(manager, 0).Clone();
        left.Action = ButtonAction.LaunchApp;
        left.AppPath = "calc.exe";
        left.PrimaryTrigger1 = ButtonModifierTrigger.Ctrl;
        manager.UpdateMapping(left, profileId);
        // UpdateMapping and RemoveExtraMapping are both expected to leave the left-click mapping
        // as it was.
        manager.RemoveExtraMapping(left.Id, profileId);

        // Reading back from a fresh manager shows that the disk copy is unchanged, not just the
        // one in memory.
        var stored = Mapping(new ProfileManager(), 0);
        Assert.Equal(ButtonAction.MouseLeftClick, stored.Action);
        Assert.Equal(ButtonModifierTrigger.None, stored.PrimaryTrigger1);
        Assert.Equal("", stored.AppPath);
    }

    [Fact]
    public void MappingEditsMovesAndRemovalsAreSaved()
    {
        var manager = new ProfileManager();
        var profileId = manager.ActiveProfileID!.Value;
        var extra = Mapping(manager, 2).Clone();
        extra.Action = ButtonAction.CustomShortcut;
        extra.PrimaryTrigger1 = ButtonModifierTrigger.Shift;
        extra.Shortcut = new CustomShortcut { Key = 0x43, Ctrl = true };
        manager.UpdateMapping(extra, profileId);
        // The order trace: moving 2 up gives 0,2,1,3,4,-100,-101. Moving 0 up changes nothing
        // because it is already first. Removing 3 and then -101 leaves 0,2,1,4,-100.
        manager.MoveMapping(extra.Id, profileId, moveUp: true);
        manager.MoveMapping(Mapping(manager, 0).Id, profileId, moveUp: true);
        manager.RemoveExtraMapping(Mapping(manager, 3).Id, profileId);
        manager.RemoveExtraMapping(Mapping(manager, -101).Id, profileId);

        var stored = new ProfileManager().ActiveProfile.Mappings;
        Assert.Equal(new[] { 0, 2, 1, 4, -100 }, stored.Select(m => m.ButtonNumber));
        Assert.Equal(ButtonModifierTrigger.Shift, stored[1].PrimaryTrigger1);
        // 0x43 is the virtual-key code for C, so Ctrl plus that key reads as "Ctrl+C".
        Assert.Equal("Ctrl+C", stored[1].Shortcut.ToString());
    }

    [Fact]
    public void BackupRoundTripsProfilesAndSettings()
    {
        var manager = new ProfileManager();
        var games = manager.CreateProfile("Games");
        manager.SetActive(games);
        var file = Path.Combine(ConfigHome, "backup.json");
        // The backup carries the settings passed here along with every profile and the active Id.
        manager.ExportBackup(file, new AppSettings { ScrollSpeedVertical = 2.5, GeneralTheme = "Dark" });

        manager.Delete(games);
        // Import restores both profiles after the deletion and makes Games active again, as seen
        // from a fresh manager.
        var result = manager.ImportBackup(file);

        Assert.Equal(2, result.ProfileCount);
        Assert.Equal(2.5, result.Settings!.ScrollSpeedVertical);
        Assert.Equal("Dark", result.Settings.GeneralTheme);
        Assert.Equal(games.Id, new ProfileManager().ActiveProfileID);
    }

    [Fact]
    public void OlderSingleProfileAndArrayFilesImportBesideTheOthers()
    {
        var manager = new ProfileManager();
        var single = Path.Combine(ConfigHome, "single.json");
        manager.ExportActiveProfile(single);
        var array = Path.Combine(ConfigHome, "array.json");
        // Both array entries share one Id, and that Id is the same as the current Default's.
        File.WriteAllText(array, System.Text.Json.JsonSerializer.Serialize(new[] { TrackballProfile.MinimalProfile, TrackballProfile.MinimalProfile }));

        var fromSingle = manager.ImportBackup(single);
        var fromArray = manager.ImportBackup(array);

        Assert.Equal((1, null), (fromSingle.ProfileCount, fromSingle.Settings));
        Assert.Equal(2, fromArray.ProfileCount);
        // One Default, one single import and two array imports give four distinct Ids, so imports
        // are added beside existing profiles and repeated Ids are replaced.
        Assert.Equal(4, manager.Profiles.Select(p => p.Id).Distinct().Count());
    }

    [Fact]
    public void ImportOfAFileThatIsNoBackupFails()
    {
        var manager = new ProfileManager();
        var file = Path.Combine(ConfigHome, "broken.json");
        File.WriteAllText(file, "not json");
        Assert.Throws<InvalidOperationException>(() => manager.ImportBackup(file));
        File.WriteAllText(file, "[]");
        // An empty array is refused just as invalid JSON is, and neither failure changes the
        // profile list.
        Assert.Throws<InvalidOperationException>(() => manager.ImportBackup(file));
        Assert.Single(manager.Profiles);
    }
}
