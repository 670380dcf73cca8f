using System;
using System.Threading;
using AccessKit.Core;
using AccessKit.Games.Injustice2;
using AccessKit.Speech;
using Reloaded.Hooks.Definitions;

namespace AccessKit;

/// <summary>What the host calls once the mod is inside the game: installs the reader and runs its
/// OnFrame about every 16 ms on a frame thread.</summary>
public static class Mod
{
    private static Injustice2MenuReader? _reader;
    private static Thread? _frameThread;
    private static volatile bool _stopping;

    /// <summary>False when the reader could not install; its hooks are then disabled.</summary>
    public static bool Start(IReloadedHooks hooks, nint module, int moduleSize)
    {
        SigScan.Init(module, moduleSize);
        SpeechManager.Start();
        var reader = new Injustice2MenuReader();
        Logger.Info("Mod", "starting " + reader.Name);
        if (!reader.TryInstall(hooks))
        {
            Logger.Info("Mod", reader.Name + " did not install");
            reader.Dispose();
            return false;
        }
        _reader = reader;
        _stopping = false;
        _frameThread = new Thread(() => FrameLoop(reader)) { IsBackground = true, Name = "AccessKit frame" };
        _frameThread.Start();
        return true;
    }

    /// <summary>Ends and joins the frame thread and disposes the reader, which disables its hooks.</summary>
    public static void Stop()
    {
        _stopping = true;
        _frameThread?.Join();
        _frameThread = null;
        _reader?.Dispose();
        _reader = null;
    }

    private static void FrameLoop(IGameReader reader)
    {
        while (!_stopping)
        {
            try
            {
                reader.OnFrame();
            }
            catch (Exception ex)
            {
                Logger.Info("Mod", "frame failed: " + ex);
            }
            Thread.Sleep(16);
        }
    }
}
