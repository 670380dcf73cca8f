using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Injustice2;
using Xunit;

namespace AccessKit.Tests;

/// <summary>A test that starts the mod in the stand-in game as the program does, and stops it after.</summary>
public abstract class GameTest : IDisposable
{
    protected static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "AccessKit.log");
    protected readonly Game Game = new();
    private readonly long _logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
    private int _heard;

    protected GameTest(bool start = true)
    {
        if (!start) return;
        Assert.True(Mod.Start(Game, Game.Module, Game.ModuleSize));
        Game.Start();
        // A few frames, so that keys still down in the framework from the last test read as up.
        Thread.Sleep(50);
    }

    public void Dispose() => Mod.Stop();

    /// <summary>Waits for the line among what is spoken from now on; returns its interrupt flag.</summary>
    protected bool Says(string line) => Heard(text => text == line, line).Interrupt;

    /// <summary>Waits for a line that matches, after the last one heard.</summary>
    protected (string Text, bool Interrupt) Heard(Func<string, bool> match, string what)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 3000)
        {
            var heard = Game.Spoken.ToArray();
            for (int i = _heard; i < heard.Length; i++)
            {
                if (!match(heard[i].Text)) continue;
                _heard = i + 1;
                return heard[i];
            }
            Thread.Sleep(10);
        }
        Assert.Fail($"not said: '{what}'; said: {string.Join(" | ", Game.Spoken.Select(s => s.Text))}");
        return default;
    }

    /// <summary>Asserts that nothing is spoken for ms.</summary>
    protected void SaysNothing(int ms = 700)
    {
        int before = Game.Spoken.Count;
        Thread.Sleep(ms);
        var heard = Game.Spoken.Skip(before).Select(s => s.Text).ToArray();
        Assert.True(heard.Length == 0, "said: " + string.Join(" | ", heard));
        _heard = Game.Spoken.Count;
    }

    /// <summary>What the log got since the test began.</summary>
    protected string LogSinceStart()
    {
        using var log = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        log.Seek(_logStart, SeekOrigin.Begin);
        return new StreamReader(log).ReadToEnd();
    }
}
