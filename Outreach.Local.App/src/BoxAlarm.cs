using System;
using System.Media;
using System.Speech.Synthesis;

namespace Outreach.Local.App;

/// An audible alarm in two layers: a system sound, then the words spoken aloud.
/// A failure in either layer is caught and absorbed, never raised to the caller.
public sealed class BoxAlarm : IDisposable
{
    /// Created lazily and reused. Each new utterance cancels whatever is still
    /// being said, so the latest words are the ones heard.
    private SpeechSynthesizer? _voice;
    private bool _speechFailed;
    private bool _disposed;

    /// False once speech turns out to be unavailable.
    public bool CanSpeak => !_speechFailed;

    /// Plays the exclamation sound, then speaks the words.
    public void Raise(string words) {
        if (_disposed) return;

        // A failed sound is ignored so that the words are still spoken.
        try { SystemSounds.Exclamation.Play(); } catch (InvalidOperationException) { }
        Speak(words);
    }

    /// Speech alone, without the sound.
    public void Speak(string words) {
        // Blank or whitespace words return before any voice is created, so they never trigger the
        // installed-voice check.
        if (_disposed || _speechFailed || string.IsNullOrWhiteSpace(words)) return;

        try {
            // A null result also sets _speechFailed, so creation is tried only once. After that,
            // every call returns at the guard above.
            _voice ??= CreateVoice();
            if (_voice is null) return;

            _voice.SpeakAsyncCancelAll();
            _voice.SpeakAsync(words);
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException) {
            // From here on Speak always returns early. The alarm keeps only its sound layer.
            _speechFailed = true;
            _voice?.Dispose();
            _voice = null;
        }
    }

    /// Stops any speech in progress.
    public void Hush() {
        if (_disposed) return;
        try { _voice?.SpeakAsyncCancelAll(); }
        catch (InvalidOperationException) { }
    }

    /// Returns null, and turns speech off, when no voice is installed.
    private SpeechSynthesizer? CreateVoice() {
        var voice = new SpeechSynthesizer();

        if (voice.GetInstalledVoices().Count == 0) {
            _speechFailed = true;
            // Disposed here because the caller receives null and never holds this instance.
            voice.Dispose();
            return null;
        }

        voice.SetOutputToDefaultAudioDevice();
        return voice;
    }

    public void Dispose() {
        if (_disposed) return;
        // Set before cleanup, so a repeat Dispose does nothing and Raise, Speak and Hush all
        // return early.
        _disposed = true;

        // Silence first, then dispose.
        try { _voice?.SpeakAsyncCancelAll(); }
        catch (InvalidOperationException) { }

        _voice?.Dispose();
        _voice = null;
    }
}
