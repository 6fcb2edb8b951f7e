/*
 * Turns launch at login on or off by writing or deleting a "ClickForge" value under the current
 * user's Run registry key. The value holds the quoted executable path chosen by GetExePath.
 * IsEnabled checks only that the value exists, not what path it holds, and Toggle flips that
 * state.
 */
using System.Reflection;
using Microsoft.Win32;

namespace ClickForge.Core;

/// <summary>
/// Manages launch-at-login via HKCU\...\Run registry key.
/// </summary>
public sealed class StartupManager
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "ClickForge";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(AppName) != null;
        }
    }

    public void SetEnabled(bool enabled)
    {
        // When the Run key does not exist, nothing is created or written.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key == null) return;

        if (enabled)
        {
            var exePath = GetExePath();
            if (exePath != null)
            {
                // Quoting keeps a path that contains spaces as a single command.
                key.SetValue(AppName, $"\"{exePath}\"");
                AppLogger.Info($"Launch at login enabled: {exePath}");
            }
        }
        else
        {
            // Passing false means deleting a value that is not there throws no exception.
            key.DeleteValue(AppName, false);
            AppLogger.Info("Launch at login disabled");
        }
    }

    public void Toggle() => SetEnabled(!IsEnabled);

    private static string? GetExePath()
    {
        // Location is empty when the assembly is bundled into a single-file app, and that case
        // skips to the next check.
        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrEmpty(assemblyLocation))
        {
            // Check for ClickForge.exe in the same directory
            var exePath = Path.ChangeExtension(assemblyLocation, ".exe");
            if (File.Exists(exePath)) return exePath;
        }

        // Fallback: use Environment.ProcessPath
        var processPath = Environment.ProcessPath;
        // The process path is accepted only when it is ClickForge.exe, so a host process such as
        // dotnet.exe is not registered here.
        if (!string.IsNullOrEmpty(processPath) && processPath.EndsWith("ClickForge.exe", StringComparison.OrdinalIgnoreCase))
            return processPath;

        // Last resort: check in the app base directory
        var appDir = AppContext.BaseDirectory;
        var directPath = Path.Combine(appDir, "ClickForge.exe");
        // As a last step this returns the process path, whatever it is. A null result means
        // SetEnabled writes nothing.
        return File.Exists(directPath) ? directPath : processPath;
    }
}
