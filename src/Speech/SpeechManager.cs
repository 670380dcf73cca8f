using System;
using System.Speech.Synthesis;
using AccessKit.Core;

namespace AccessKit.Speech;

/// <summary>Speaks the reader's lines. Output is the seam to the speech engine.</summary>
public sealed class SpeechManager
{
    private static SpeechSynthesizer? _synth;

    public static SpeechManager? Instance { get; private set; }

    /// <summary>Windows SAPI through System.Speech; interrupt cancels what is still being said.</summary>
    public static Action<string, bool> Output = (text, interrupt) =>
    {
        _synth ??= new SpeechSynthesizer();
        if (interrupt) _synth.SpeakAsyncCancelAll();
        _synth.SpeakAsync(text);
    };

    public static void Start() => Instance = new SpeechManager();

    /// <summary>Blank text is ignored; any other line is logged and handed to Output.</summary>
    public void Speak(string text, bool interrupt)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        Logger.Info("Speech", text);
        Output(text, interrupt);
    }
}
