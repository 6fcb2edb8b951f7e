/*
 * These tests save settings to settings.json and load them back, check that a broken file gives
 * the defaults, and check that profile changes are logged under the same app folder.
 */
using ClickForge.Core;
using ClickForge.Models;
using ClickForge.Services;

namespace ClickForge.Tests;

public class SettingsAndLogTests : TestFolders
{
    [Fact]
    public void SettingsAreWrittenToSettingsJsonAndReadBack()
    {
        var settings = SettingsPersistence.Load();
        settings.SwapScrollDirection = true;
        // Zero is used so the read-back shows that a zero value stays zero and is not swapped for
        // a default.
        settings.MouseAcceleration = 0;
        SettingsPersistence.Save(settings);

        Assert.True(File.Exists(Path.Combine(AppDir, "settings.json")));
        var loaded = SettingsPersistence.Load();
        Assert.True(loaded.SwapScrollDirection);
        Assert.Equal(0, loaded.MouseAcceleration);
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesTheDefaults()
    {
        Directory.CreateDirectory(AppDir);
        File.WriteAllText(Path.Combine(AppDir, "settings.json"), "{ broken");
        // A broken file gives the default of 1.0 rather than an exception.
        Assert.Equal(1.0, SettingsPersistence.Load().ScrollSpeedVertical);
    }

    [Fact]
    public void ProfileChangesAreLoggedUnderTheAppFolder()
    {
        new ProfileManager().CreateProfile("Logged");
        // Creating a profile is enough to write the log line.
        Assert.Contains("Profile created: 'Logged'", File.ReadAllText(Path.Combine(AppDir, "clickforge.log")));
    }
}
