using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace AccessKit.Core;

/// <summary>Checks memory before the reader dereferences the game's pointers.</summary>
public static class SafeMemory
{
    private const uint MEM_COMMIT = 0x1000;
    private const uint PAGE_NOACCESS = 0x01;
    private const uint PAGE_GUARD = 0x100;
    // PAGE_READONLY, READWRITE, WRITECOPY, EXECUTE_READ, EXECUTE_READWRITE, EXECUTE_WRITECOPY
    private const uint PAGE_READABLE = 0x02 | 0x04 | 0x08 | 0x20 | 0x40 | 0x80;

    /// <summary>True when the whole range lies in committed readable memory; false for address 0
    /// or size &lt;= 0. A range may span several regions.</summary>
    public static bool IsReadable(nint address, int size)
    {
        if (address == 0 || size <= 0) return false;
        try
        {
            ulong start = (ulong)address;
            ulong end = start + (ulong)size;
            return OperatingSystem.IsWindows() ? WindowsReadable(start, end) : MapsReadable(start, end);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>An object is live when it is readable and its vtable pointer, the first 8 bytes,
    /// is not 0 and points at readable memory.</summary>
    public static unsafe bool IsLiveObject(nint obj)
    {
        if (!IsReadable(obj, 8)) return false;
        nint vtable = *(nint*)obj;
        return vtable != 0 && IsReadable(vtable, 8);
    }

    private static unsafe bool WindowsReadable(ulong start, ulong end)
    {
        ulong at = start;
        while (at < end)
        {
            if (VirtualQuery((nint)at, out var info, (nuint)sizeof(MemoryBasicInformation)) == 0) return false;
            if (info.State != MEM_COMMIT || (info.Protect & PAGE_READABLE) == 0
                || (info.Protect & (PAGE_GUARD | PAGE_NOACCESS)) != 0) return false;
            at = (ulong)info.BaseAddress + (ulong)info.RegionSize;
        }
        return true;
    }

    /// <summary>Walks /proc/self/maps, whose lines read "7f00-7f80 r-xp ...", in address order.</summary>
    private static bool MapsReadable(ulong start, ulong end)
    {
        ulong at = start;
        foreach (string line in File.ReadLines("/proc/self/maps"))
        {
            int dash = line.IndexOf('-');
            int space = line.IndexOf(' ');
            if (dash < 0 || space < dash) continue;
            ulong lo = ulong.Parse(line.AsSpan(0, dash), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            ulong hi = ulong.Parse(line.AsSpan(dash + 1, space - dash - 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hi <= at) continue;
            if (lo > at || line[space + 1] != 'r') return false;
            at = hi;
            if (at >= end) return true;
        }
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nuint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [DllImport("kernel32.dll")]
    private static extern nuint VirtualQuery(nint address, out MemoryBasicInformation buffer, nuint length);
}
