using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AccessKit.Core;

/// <summary>The keyboard, read once a frame. KeyDown and Focused are the seams to the OS.</summary>
public static class Hotkeys
{
    private static readonly Dictionary<int, bool> WasDown = new();

    /// <summary>Whether the virtual key is held: GetAsyncKeyState's high bit.</summary>
    public static Func<int, bool> KeyDown = vk => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>Whether the foreground window belongs to this process.</summary>
    public static Func<bool> Focused = () =>
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        return pid == (uint)Environment.ProcessId;
    };

    public static bool AppHasFocus() => Focused();

    /// <summary>True once when the key goes down: held on this call, not on the last call for it.</summary>
    public static bool Pressed(int vk)
    {
        bool down = KeyDown(vk);
        lock (WasDown)
        {
            WasDown.TryGetValue(vk, out bool was);
            WasDown[vk] = down;
            return down && !was;
        }
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
