using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClickForge.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a temporary folder before any app class loads,
/// so that no test touches the user's own files. Each test starts with an empty ClickForge folder.
/// </summary>
public abstract class TestFolders
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "clickforge-tests-" + Environment.ProcessId);
    public static string AppDir => Path.Combine(ConfigHome, "ClickForge");

    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigHome, true);
    }

    protected TestFolders()
    {
        if (Directory.Exists(AppDir)) Directory.Delete(AppDir, true);
    }
}
