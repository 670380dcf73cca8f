using System;
using System.Collections.Generic;
using System.IO;

namespace AccessKit.Core;

/// <summary>The diagnostic field dump, AccessKit_dump.log beside the log. Off by default; F10
/// switches it. Only NoteAlways writes while it is off.</summary>
public static class Dump
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> LastNoted = new();
    private static volatile bool _enabled;

    internal static string DumpPath => Path.Combine(AppContext.BaseDirectory, "AccessKit_dump.log");

    public static bool Enabled => _enabled;

    public static void SetEnabled(bool on) => _enabled = on;

    /// <summary>One painted field, for example "[Name] _root.menu.Cell_0.FocusText0.Text = STORY".</summary>
    public static void Pair(string kind, string key, string value)
    {
        if (_enabled) Write($"[{kind}] {key} = {value}");
    }

    public static void Note(string line)
    {
        if (_enabled) Write(line);
    }

    /// <summary>Writes the line unless the same key was noted less than ms ago.</summary>
    public static void NoteThrottled(string key, string line, int ms)
    {
        if (!_enabled) return;
        int now = Environment.TickCount;
        lock (Gate)
        {
            if (LastNoted.TryGetValue(key, out int last) && now - last < ms) return;
            LastNoted[key] = now;
        }
        Write(line);
    }

    /// <summary>Writes even while the dump is off; with toLog the line goes to the log too.</summary>
    public static void NoteAlways(string line, bool toLog)
    {
        Write(line);
        if (toLog) Logger.Info("Dump", line);
    }

    private static void Write(string line) => Logger.Append(DumpPath, line);
}
