using System;
using System.Globalization;

namespace AccessKit.Core;

/// <summary>Finds the game's functions by byte signature in its main module.</summary>
public static class SigScan
{
    private static nint _module;
    private static int _size;

    public static void Init(nint module, int size)
    {
        _module = module;
        _size = size;
    }

    /// <summary>The absolute address of the first match, else 0. The pattern is hex bytes split by
    /// spaces, "??" matching any byte: "48 8B ?? 20" matches 48 8B 05 20.</summary>
    public static unsafe nuint Find(string name, string pattern)
    {
        string[] tokens = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var bytes = new byte[tokens.Length];
        var any = new bool[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            any[i] = tokens[i] == "??";
            if (!any[i]) bytes[i] = byte.Parse(tokens[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        byte* module = (byte*)_module;
        if (module != null && tokens.Length > 0)
        {
            for (int at = 0; at <= _size - tokens.Length; at++)
            {
                int i = 0;
                while (i < tokens.Length && (any[i] || module[at + i] == bytes[i])) i++;
                if (i < tokens.Length) continue;
                nuint address = (nuint)(module + at);
                Logger.Info("SigScan", $"{name} at 0x{address:X}");
                return address;
            }
        }
        Logger.Info("SigScan", $"{name} not found");
        return 0;
    }
}
