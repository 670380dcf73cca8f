// Stand-in for the interface of that name in the NuGet package Reloaded.Hooks.Definitions,
// which is not served here: only the members the reader calls.
using System;

namespace Reloaded.Hooks.Definitions;

public interface IHook<T> where T : Delegate
{
    /// <summary>Calls the hooked function as it was before the hook.</summary>
    T OriginalFunction { get; }

    /// <summary>Puts the hook in place; returns the hook itself, so Enable can follow.</summary>
    IHook<T> Activate();

    void Enable();

    void Disable();
}
