using System;
using System.IO;

namespace AccessKit.Core;

/// <summary>One line a message, "HH:mm:ss.fff INFO [tag] message", appended to AccessKit.log in
/// the mod's folder. A failed write is dropped: logging never breaks the game.</summary>
public static class Logger
{
    private static readonly object Gate = new();

    internal static string LogPath => Path.Combine(AppContext.BaseDirectory, "AccessKit.log");

    public static void Info(string tag, string message) => Append(LogPath, $"INFO [{tag}] {message}");

    public static void Debug(string tag, string message) => Append(LogPath, $"DEBUG [{tag}] {message}");

    /// <summary>Appends "HH:mm:ss.fff line" to the file; the log and the dump both write here.</summary>
    internal static void Append(string path, string line)
    {
        try
        {
            lock (Gate) File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch { }
    }
}
