using Reloaded.Hooks.Definitions;

namespace AccessKit.Core;

/// <summary>A game's reader: installs its hooks once, then speaks once a frame.</summary>
public interface IGameReader
{
    string Name { get; }

    /// <summary>Finds the game's functions and hooks them. False when the reader cannot work.</summary>
    bool TryInstall(IReloadedHooks hooks);

    void OnFrame();
}
