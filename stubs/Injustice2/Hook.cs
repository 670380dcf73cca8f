// Part of the stand-in game (see Game.cs): the loader's hook engine's hook. Not the real engine:
// no code is patched; the stand-in game asks its table of hooks before it calls its own function.
using System;
using Reloaded.Hooks.Definitions;

namespace Injustice2;

public sealed class Hook<T> : IHook<T> where T : Delegate
{
    private readonly T _detour;
    private readonly long _address;
    private readonly Action<long, Func<Delegate?>> _register;
    private volatile bool _enabled;

    internal Hook(T detour, long address, Delegate own, Action<long, Func<Delegate?>> register)
    {
        _detour = detour;
        _address = address;
        _register = register;
        OriginalFunction = (T)Delegate.CreateDelegate(typeof(T), own.Target, own.Method);
    }

    /// <summary>The game's own function at the hooked address.</summary>
    public T OriginalFunction { get; }

    /// <summary>Registers the hook: from now on the game's calls at its address ask it for the
    /// detour, which it hands out while enabled.</summary>
    public IHook<T> Activate()
    {
        _register(_address, () => _enabled ? _detour : null);
        return this;
    }

    public void Enable() => _enabled = true;

    public void Disable() => _enabled = false;
}
