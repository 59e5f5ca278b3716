// Stand-in for System.Speech, which Mono does not have. It speaks through espeak-ng where that
// is installed, and otherwise writes the words to the log (standard error), so an alarm is never
// silent without a trace.
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace System.Speech.Synthesis;

/// <summary>A voice the synthesizer can speak with.</summary>
public sealed class InstalledVoice
{
    internal InstalledVoice(string name) => Name = name;

    public string Name { get; }
}

/// <summary>The members of System.Speech's SpeechSynthesizer that the program calls.</summary>
public sealed class SpeechSynthesizer : IDisposable
{
    /// <summary>The espeak-ng program, or null when it is not installed.</summary>
    private static readonly string? Espeak = new[] { "/usr/bin/espeak-ng", "/usr/local/bin/espeak-ng" }
        .FirstOrDefault(File.Exists);

    private readonly object _gate = new();
    private Process? _speaking;
    private bool _disposed;

    /// <summary>One voice: espeak-ng's, or the log's when espeak-ng is missing.</summary>
    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        => new(new[] { new InstalledVoice(Espeak is null ? "log" : "espeak-ng") });

    /// <summary>Sound goes to the default device already; nothing to choose.</summary>
    public void SetOutputToDefaultAudioDevice()
    {
    }

    /// <summary>Starts saying the words and returns at once.</summary>
    public void SpeakAsync(string textToSpeak)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SpeechSynthesizer));
        }

        if (Espeak is null)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} speech: {textToSpeak}");
            return;
        }

        var start = new ProcessStartInfo(Espeak) { UseShellExecute = false, RedirectStandardInput = true };
        lock (_gate)
        {
            // The words go on standard input, so nothing in them is read as an option.
            _speaking = Process.Start(start);
            _speaking?.StandardInput.Write(textToSpeak);
            _speaking?.StandardInput.Close();
        }
    }

    /// <summary>Stops whatever is still being said.</summary>
    public void SpeakAsyncCancelAll()
    {
        lock (_gate)
        {
            try
            {
                if (_speaking is { HasExited: false })
                {
                    _speaking.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // It ended on its own in between.
            }

            _speaking?.Dispose();
            _speaking = null;
        }
    }

    public void Dispose()
    {
        SpeakAsyncCancelAll();
        _disposed = true;
    }
}
