/*
 * These tests check the trial and activation rules of LicenseService against its real license
 * file. The file's path is read from the service itself, and the file is deleted before and after
 * each test, so every test starts as a new install unless it writes a record first.
 * TrialStartedDaysAgo writes a record whose trial began a given number of days back, which sets
 * the expected plan, days left and install code.
 */
using System.Reflection;
using System.Text.Json;
using ClickForge.Models;
using ClickForge.Services;

namespace ClickForge.Tests;

/// <summary>
/// LicenseService keeps license.json under CommonApplicationData when it can write there; each test removes it after.
/// </summary>
public class LicenseServiceTests : TestFolders, IDisposable
{
    /// <summary>
    /// Reflection reads the private path from a throwaway instance, so the tests write and delete
    /// exactly the file the service reads.
    /// </summary>
    private readonly string LicenseFile = (string)typeof(LicenseService)
        .GetField("_storageFile", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(new LicenseService())!;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts without a stored license.
    /// </summary>
    public LicenseServiceTests() => File.Delete(LicenseFile);

    public void Dispose()
    {
        File.Delete(LicenseFile);
        var dir = Path.GetDirectoryName(LicenseFile)!;
        // The folder is removed only when empty, so anything else kept there survives.
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
    }

    private void TrialStartedDaysAgo(int days) => File.WriteAllText(LicenseFile, JsonSerializer.Serialize(
        new LicenseRecord { InstallId = "0123456789abcdef0123456789abcdef", TrialStartUtc = DateTime.UtcNow.AddDays(-days) }));

    [Fact]
    public void ANewInstallStartsAFourteenDayTrial()
    {
        var snapshot = new LicenseService().GetSnapshot();
        Assert.Equal(LicensePlan.Trial, snapshot.Plan);
        Assert.Equal(14, snapshot.TrialDaysRemaining);
        Assert.Matches("^[0-9A-F]{8}$", snapshot.InstallCode);
        // A second service reports the same code, which shows the code is stored and not made anew
        // each time.
        Assert.Equal(snapshot.InstallCode, new LicenseService().GetSnapshot().InstallCode);
    }

    /// <summary>
    /// Started 3 days ago leaves 14 - 3 = 11 days; started 15 days ago is past 14, so the plan is
    /// Expired with 0 left.
    /// </summary>
    [Theory]
    [InlineData(3, LicensePlan.Trial, 11)]
    [InlineData(15, LicensePlan.Expired, 0)]
    public void TrialDaysAreCountedFromItsStart(int daysAgo, LicensePlan plan, int daysLeft)
    {
        TrialStartedDaysAgo(daysAgo);
        var snapshot = new LicenseService().GetSnapshot();
        // The expected code matches the first eight characters of the InstallId written by
        // TrialStartedDaysAgo.
        Assert.Equal((plan, daysLeft, "01234567"), (snapshot.Plan, snapshot.TrialDaysRemaining, snapshot.InstallCode));
    }

    [Theory]
    [InlineData("")]
    [InlineData("CF-PLUS-01234567")]
    [InlineData("CF-GOLD-01234567-0123456789")]
    [InlineData("CF-PLUS-89ABCDEF-0123456789")]
    [InlineData("CF-PLUS-01234567-0123456789")]
    public void AnyKeyNotSignedForThisInstallIsRefused(string key)
    {
        // An expired trial lets the test see that a refused key leaves the plan unchanged, both in
        // the returned snapshot and in a later GetSnapshot.
        TrialStartedDaysAgo(15);
        var service = new LicenseService();
        Assert.False(service.TryActivate(key, out var snapshot, out var message));
        Assert.Equal("Invalid license key.", message);
        Assert.Equal(LicensePlan.Expired, snapshot.Plan);
        Assert.Equal(LicensePlan.Expired, service.GetSnapshot().Plan);
    }
}
