using System;
using System.IO;

namespace CalriNor.Services;

/// <summary>Diagnostic log: timestamped lines in a file in the data folder,
/// safe to call from any thread.</summary>
public static class DiagLog
{
    static readonly object _lock = new();

    static string LogPath => Path.Combine(AppConfig.DataDir, "diag.log");

    /// <summary>Creates the data folder and the log file.</summary>
    public static void Init()
    {
        Directory.CreateDirectory(AppConfig.DataDir);
        // Appending an empty string creates the file without truncating an existing log.
        lock (_lock) File.AppendAllText(LogPath, "");
    }

    /// <summary>Appends one timestamped line to the log file.</summary>
    public static void Log(string message)
    {
        // The lock keeps lines from interleaving when threads write at once. Times are local, to
        // the millisecond.
        lock (_lock) File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
    }
}
