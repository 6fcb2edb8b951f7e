/*
 * Info, Warning and Error differ only in the level tag. Each call appends one line holding the
 * local time to the millisecond, the bracketed level and the message, and creates the folder
 * first.
 */
namespace ClickForge.Core;

/// <summary>
/// Writes timestamped lines to %APPDATA%\ClickForge\clickforge.log. A failed write never throws.
/// </summary>
public static class AppLogger
{
    private static readonly object Gate = new();

    private static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClickForge", "clickforge.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warning(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            // The lock keeps lines written from different threads of this process from
            // interleaving.
            lock (Gate)
            {
                // The folder is created on every write, so a folder removed while the app runs is
                // made again.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the app.
        }
    }
}
