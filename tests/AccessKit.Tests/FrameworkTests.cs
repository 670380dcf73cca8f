/*
 * Checks the framework helpers with no game running: text cleaning, signature scanning, guarded
 * memory reads, edge-triggered keys and the pad gesture, and the diagnostic dump. Parallel runs
 * are off for the whole assembly because Hotkeys, Controller, Dump and Mod are reached through
 * static members and every test shares the same log files.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AccessKit.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessKit.Tests;

/// <summary>The framework rules the jobs rest on, without the game.</summary>
public class FrameworkTests
{
    [Fact]
    public void CleanStripsMarkupDecodesEntitiesAndFoldsSpaces()
    {
        Assert.Equal("130 up", TextProcessor.Clean("<font color='#FFD700'>130</font>&nbsp;up"));
        // Tags are dropped, &amp; becomes &, the tab run folds to one space, and both break tags
        // plus the newline after them end as a single line break, with the ends trimmed.
        Assert.Equal("A & B\nC", TextProcessor.Clean("  <b>A</b> &amp;\t\tB <br><br/>\n  C  "));
        Assert.Equal("Hold [Away] to block", TextProcessor.Clean("Hold   [Away] to block"));
        // Input that is only markup and spaces cleans to an empty string.
        Assert.Equal("", TextProcessor.Clean(" <br> "));
    }

    [Fact]
    public void FindMatchesWildcardsAndReportsMisses()
    {
        nint block = Marshal.AllocHGlobal(64);
        try
        {
            // Each byte holds its own offset, so a match's first byte names where it starts: 0A is
            // offset 10.
            for (int i = 0; i < 64; i++) Marshal.WriteByte(block, i, (byte)i);
            SigScan.Init(block, 64);
            Assert.Equal((nuint)(block + 10), SigScan.Find("wild", "0A ?? 0C 0D"));
            Assert.Equal((nuint)0, SigScan.Find("missing", "0A 0C"));
            // A match may not run past the module's end.
            Assert.Equal((nuint)0, SigScan.Find("tail", "3F 40"));
        }
        finally
        {
            Marshal.FreeHGlobal(block);
        }
    }

    [Fact]
    public unsafe void SafeMemoryTellsReadableFromUnreadable()
    {
        nint block = Marshal.AllocHGlobal(32);
        nint vtable = Marshal.AllocHGlobal(8);
        try
        {
            Assert.True(SafeMemory.IsReadable(block, 32));
            Assert.False(SafeMemory.IsReadable(0, 8));
            Assert.False(SafeMemory.IsReadable(block, 0));
            // A low address the test expects to be unmapped must read as unreadable, like null and
            // a zero length.
            Assert.False(SafeMemory.IsReadable(0x1000, 8));
            *(nint*)block = 0;
            // IsLiveObject reads the first pointer-sized word as a table pointer: zero fails, an
            // unreadable 0x1000 fails, and only a pointer to the allocated 8 bytes counts as live.
            Assert.False(SafeMemory.IsLiveObject(block));
            *(nint*)block = 0x1000;
            Assert.False(SafeMemory.IsLiveObject(block));
            *(nint*)block = vtable;
            Assert.True(SafeMemory.IsLiveObject(block));
        }
        finally
        {
            Marshal.FreeHGlobal(block);
            Marshal.FreeHGlobal(vtable);
        }
    }

    [Fact]
    public void KeysAndPadGestureFireOncePerPress()
    {
        bool down = true;
        Hotkeys.KeyDown = _ => down;
        // Pressed fires on the first read while the key is down, stays false while it is held, and
        // rearms only after a read sees it up.
        Assert.True(Hotkeys.Pressed(0x41));
        Assert.False(Hotkeys.Pressed(0x41));
        down = false;
        Assert.False(Hotkeys.Pressed(0x41));
        down = true;
        Assert.True(Hotkeys.Pressed(0x41));

        int buttons = 0x0040;
        Controller.Buttons = () => buttons;
        Assert.False(Controller.RepeatGesturePressed());
        buttons = 0x00C0;
        // 0x0040 alone does not fire; adding 0x0080 fires once, holding does not repeat, and after
        // release 0x00C1 fires again, so an extra bit does not block the gesture.
        Assert.True(Controller.RepeatGesturePressed());
        Assert.False(Controller.RepeatGesturePressed());
        buttons = 0;
        Assert.False(Controller.RepeatGesturePressed());
        buttons = 0x00C1;
        Assert.True(Controller.RepeatGesturePressed());
    }

    [Fact]
    public void DumpWritesOnlyWhileOnThrottlesAndNotesAlways()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "AccessKit_dump.log");
        string mark = Guid.NewGuid().ToString("N");
        Dump.SetEnabled(false);
        Dump.Note(mark + " off");
        // This note is written while the dump is off; the last assert also finds it in
        // AccessKit.log with a [Dump] tag.
        Dump.NoteAlways(mark + " always", true);
        Dump.SetEnabled(true);
        Dump.Pair("Name", mark + ".path", "STORY");
        Dump.NoteThrottled(mark, mark + " first", 60000);
        // The same key falls inside its 60000 ms window, so only the first note is written.
        Dump.NoteThrottled(mark, mark + " second", 60000);
        Dump.SetEnabled(false);
        string dump = File.ReadAllText(path);
        Assert.DoesNotContain(mark + " off", dump);
        Assert.Contains(mark + " always", dump);
        Assert.Contains("[Name] " + mark + ".path = STORY", dump);
        Assert.Contains(mark + " first", dump);
        Assert.DoesNotContain(mark + " second", dump);
        Assert.Contains("[Dump] " + mark + " always", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AccessKit.log")));
    }
}
