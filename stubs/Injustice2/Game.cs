// The stand-in game: a plain stand-in for the game's process and what surrounds it, for machines
// where the game (Windows only) cannot run. It holds the game's code image with the seven
// functions the reader looks for, the loader's hook engine, the UI memory the reader reads, the
// keyboard and window focus, the gamepad, the frame and the screen reader's voice. It draws
// nothing: there is no renderer. All that the mod says comes from what a script paints here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using AccessKit.Core;
using AccessKit.Speech;
using Reloaded.Hooks.Definitions;

namespace Injustice2;

public sealed unsafe class Game : IReloadedHooks
{
    private const int PageSize = 4096;
    // Where each of the game's functions starts in its code image, and its first bytes ("??" in
    // the reader's signatures stands for operands that differ between builds, here 0).
    private const int GainFocusIndexAt = 0x000, GainFocusCoordAt = 0x100, SelectedAt = 0x200;
    private const int SetTextAt = 0x300, CellGetterAt = 0x400, UpdateVisualStateAt = 0x500, LocalizeAt = 0x600;
    private static readonly (int Offset, string Code)[] Functions =
    {
        (GainFocusIndexAt, "48 89 5C 24 08 48 89 6C 24 10 48 89 74 24 18 57 48 83 EC 20 48 8B 79 20 33 F6 4C 8B 59 30 48 8B E9 44 8B 49 38 44 8B C6"),
        (GainFocusCoordAt, "40 53 48 83 EC 20 41 8B D0 45 8B C1 E8 00 00 00 00 48 8B D8 48 85 C0 74 1F F6 80 90 00 00 00 02"),
        (SelectedAt, "48 89 5C 24 08 48 89 6C 24 10 48 89 74 24 18 48 89 7C 24 20 41 56 48 83 EC 20 41 8B F0 41 8B F9 8B D6 45 8B C1 48 8B D9"),
        (SetTextAt, "40 57 48 83 EC 30 48 C7 44 24 20 FE FF FF FF 48 89 5C 24 48 48 89 74 24 50 48 8B FA 48 8B D9 48 8B 49 30 48 85 C9"),
        (CellGetterAt, "48 89 74 24 10 57 48 83 EC 40 48 8B F1 E8 00 00 00 00 8B F8 85 C0 0F 88 BB 00 00 00 3B 86 B8 00 00 00"),
        (UpdateVisualStateAt, "40 57 48 83 EC 30 48 C7 44 24 20 FE FF FF FF 48 89 5C 24 48 48 89 74 24 50 48 8B F2 48 8B F9 83 79 38 00 74 56"),
        (LocalizeAt, "48 89 5C 24 08 48 89 6C 24 10 48 89 74 24 18 57 48 83 EC 20 48 83 3D 00 00 00 00 00 49 8B E9"),
    };

    // UI memory as the game lays it out: an element has its vtable pointer at +0 and its ANSI
    // path at the pointer at +32, length at +40. A grid has its slot count at +40, at +80 a
    // pointer to one int flag per slot (0 a real cell, 1 an empty placeholder) and at +88 a
    // pointer to the slots' elements (0 for an empty slot).
    private const int ElemNamePtr = 32, ElemNameLen = 40, GridCount = 40, GridFlags = 80, GridCells = 88;
    private const int ObjectSize = 192;

    private readonly nint _vtable = Zeroed(64);
    private readonly Dictionary<string, nint> _elements = new();
    private readonly Dictionary<string, nint> _grids = new();
    private readonly Dictionary<long, Delegate> _own = new();
    private readonly ConcurrentDictionary<long, Func<Delegate?>> _hooks = new();
    // Presses not yet read, by virtual key; a press reads as down once, then as up once.
    private readonly Dictionary<int, int> _presses = new();
    private readonly HashSet<int> _released = new();
    private int _padRepeat;

    public Game()
    {
        Module = mmap(0, PageSize, 7 /* read, write, execute */, 0x22 /* private, anonymous */, -1, 0);
        if (Module == -1) throw new InvalidOperationException("mmap failed: " + Marshal.GetLastPInvokeError());
        foreach (var (offset, code) in Functions)
        {
            string[] bytes = code.Split(' ');
            for (int i = 0; i < bytes.Length; i++) ((byte*)Module)[offset + i] = Convert.ToByte(bytes[i], 16);
        }
        _own[Address(GainFocusIndexAt)] = new Action<nint, nint, nint, nint>(Painter);
        _own[Address(GainFocusCoordAt)] = new Action<nint, nint, nint, nint>(Painter);
        _own[Address(SelectedAt)] = new Action<nint, nint, nint, nint>(Painter);
        _own[Address(SetTextAt)] = new Action<nint, nint>(DrawText);
        _own[Address(UpdateVisualStateAt)] = new Action<nint, nint>(ShowState);
        _own[Address(LocalizeAt)] = new Func<nint, nint, nint, nint, nint>(LocalizeText);

        SpeechManager.Output = (text, interrupt) =>
        {
            Spoken.Enqueue((text, interrupt));
            Said?.Invoke(text, interrupt);
        };
        Hotkeys.KeyDown = vk =>
        {
            lock (_presses)
            {
                if (_released.Remove(vk) || !_presses.TryGetValue(vk, out int left) || left == 0) return false;
                _presses[vk] = left - 1;
                return _released.Add(vk);
            }
        };
        Hotkeys.Focused = () => true;
        Controller.Buttons = () => Interlocked.Exchange(ref _padRepeat, 0) == 1 ? 0x0040 | 0x0080 : 0;
        ScreenCapture.Grab = () => (320, 180, new byte[320 * 180 * 4]);
    }

    /// <summary>The game's main module: its code image.</summary>
    public nint Module { get; }

    public int ModuleSize => PageSize;

    /// <summary>Every line the screen reader was handed, with its interrupt flag.</summary>
    public ConcurrentQueue<(string Text, bool Interrupt)> Spoken { get; } = new();

    public event Action<string, bool>? Said;

    public IHook<T> CreateHook<T>(T function, long functionAddress) where T : Delegate =>
        new Hook<T>(function, functionAddress, _own[functionAddress], (address, detour) => _hooks[address] = detour);

    /// <summary>The game starts running: its cell getter reaches the cell lookup below through a
    /// jump written at the function's start. Called after Mod.Start, whose scan needs the
    /// function's own bytes.</summary>
    public void Start()
    {
        byte* site = (byte*)Module + CellGetterAt;
        nint lookup = (nint)(delegate* unmanaged<nint, int, int, nint>)&CellAt;
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
        {
            *(uint*)site = 0x58000050;         // ldr x16, #8
            *(uint*)(site + 4) = 0xD61F0200;   // br x16
            *(nint*)(site + 8) = lookup;
            __clear_cache((nint)site, (nint)(site + 16));
        }
        else
        {
            site[0] = 0x48;                    // mov rax, imm64
            site[1] = 0xB8;
            *(nint*)(site + 2) = lookup;
            site[10] = 0xFF;                   // jmp rax
            site[11] = 0xE0;
        }
    }

    /// <summary>The game's SetText: paints text (UTF-16) into the element at path.</summary>
    public void SetText(string path, string text) =>
        Call(SetTextAt, Element(path), Marshal.StringToHGlobalUni(text));

    /// <summary>Builds a grid of cells; a null cell path is an empty placeholder slot.</summary>
    public void Grid(string id, params string?[] cells)
    {
        nint grid = Object();
        nint flags = Zeroed(cells.Length * 4 + 4);
        nint slots = Zeroed(cells.Length * 8 + 8);
        for (int i = 0; i < cells.Length; i++)
        {
            ((int*)flags)[i] = cells[i] == null ? 1 : 0;
            ((nint*)slots)[i] = cells[i] == null ? 0 : Element(cells[i]!);
        }
        *(int*)(grid + GridCount) = cells.Length;
        *(nint*)(grid + GridFlags) = flags;
        *(nint*)(grid + GridCells) = slots;
        _grids[id] = grid;
    }

    /// <summary>GainFocus, index overload: the grid's slot index moves the focus.</summary>
    public void Focus(string id, int index) => Call(GainFocusIndexAt, _grids[id], (nint)index, (nint)0, (nint)0);

    /// <summary>GainFocus, coordinate overload: the focused cell's element, then x and y.</summary>
    public void FocusAt(string id, int x, int y)
    {
        nint grid = _grids[id];
        Call(GainFocusCoordAt, grid, Cell(grid, x), (nint)x, (nint)y);
    }

    /// <summary>UpdateVisualState: the element at path enters the (ANSI) state.</summary>
    public void SetState(string path, string state) =>
        Call(UpdateVisualStateAt, Element(path), Marshal.StringToHGlobalAnsi(state));

    /// <summary>The game's Localize call for section and key; the game's own function returns
    /// text, the string it found, as UTF-16.</summary>
    public void Localize(string section, string key, string text) =>
        Call(LocalizeAt, Marshal.StringToHGlobalAnsi(section), Marshal.StringToHGlobalAnsi(key),
            Marshal.StringToHGlobalAnsi(text), (nint)0);

    /// <summary>The virtual key reads as down once, then as up.</summary>
    public void Press(int vk)
    {
        lock (_presses) _presses[vk] = _presses.GetValueOrDefault(vk) + 1;
    }

    /// <summary>Both stick clicks read as held once.</summary>
    public void PadRepeat() => Interlocked.Exchange(ref _padRepeat, 1);

    /// <summary>The game's cell lookup: slot x's element, 0 for an empty slot or one outside the grid.</summary>
    [UnmanagedCallersOnly]
    private static nint CellAt(nint grid, int x, int y) => Cell(grid, x);

    private static nint Cell(nint grid, int x)
    {
        if (x < 0 || x >= *(int*)(grid + GridCount)) return 0;
        return (*(nint**)(grid + GridCells))[x];
    }

    private long Address(int offset) => (long)(Module + offset);

    /// <summary>A call of the game's function at offset: to an enabled hook's detour, else to the
    /// game's own function.</summary>
    private void Call(int offset, params object[] args)
    {
        long address = Address(offset);
        Delegate? detour = _hooks.TryGetValue(address, out var current) ? current() : null;
        (detour ?? _own[address]).DynamicInvoke(args);
    }

    private nint Element(string path)
    {
        if (_elements.TryGetValue(path, out nint elem)) return elem;
        elem = Object();
        *(nint*)(elem + ElemNamePtr) = Marshal.StringToHGlobalAnsi(path);
        *(int*)(elem + ElemNameLen) = path.Length;
        return _elements[path] = elem;
    }

    private nint Object()
    {
        nint obj = Zeroed(ObjectSize);
        *(nint*)obj = _vtable;
        return obj;
    }

    private static nint Zeroed(int size)
    {
        nint block = Marshal.AllocHGlobal(size);
        new Span<byte>((void*)block, size).Clear();
        return block;
    }

    // The game's own functions: nothing is drawn, there is no renderer.
    private static void Painter(nint grid, nint a2, nint a3, nint a4) { }

    private static void DrawText(nint textItem, nint str) { }

    private static void ShowState(nint elem, nint state) { }

    private static nint LocalizeText(nint section, nint key, nint def, nint package) =>
        Marshal.StringToHGlobalUni(Marshal.PtrToStringAnsi(def));

    [DllImport("libc", SetLastError = true)]
    private static extern nint mmap(nint address, nuint length, int protection, int flags, int fd, nint offset);

    [DllImport("libgcc_s.so.1")]
    private static extern void __clear_cache(nint start, nint end);
}
