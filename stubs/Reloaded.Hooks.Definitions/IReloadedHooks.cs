// Stand-in for the interface of that name in the NuGet package Reloaded.Hooks.Definitions,
// which is not served here: only the member the reader calls. The mod's host hands in the
// engine that implements it (on these machines the stand-in game, stubs/Injustice2).
using System;

namespace Reloaded.Hooks.Definitions;

public interface IReloadedHooks
{
    /// <summary>A hook that sends calls of the native function at functionAddress to
    /// function once it is activated and enabled.</summary>
    IHook<T> CreateHook<T>(T function, long functionAddress) where T : Delegate;
}
