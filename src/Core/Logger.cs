using System;
using System.IO;

namespace AccessKit.Core;

/// <summary>One line a message, "HH:mm:ss.fff INFO [tag] message", appended to AccessKit.log in
/// the mod's folder. A failed write is dropped: logging never breaks the game.</summary>
public static class Logger
{
    private static readonly object Gate = new();

    internal static string LogPath => Path.Combine(AppContext.BaseDirectory, "AccessKit.log");

    public static void Info(string tag, string message) => Write("INFO", tag, message);

    public static void Debug(string tag, string message) => Write("DEBUG", tag, message);

    private static void Write(string level, string tag, string message)
    {
        try
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {level} [{tag}] {message}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(LogPath, line);
        }
        catch { }
    }
}
