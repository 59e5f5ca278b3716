// Stand-in for System.Media's system sounds. Mono has them, but where no sound card answers (as
// under Xvfb here) Mono's player never returns: each Play keeps a pool thread spinning for good, so
// the lost-reader alarm, repeated every five seconds, soon starves the readers' own work and the
// window. This one writes the sound to the log (standard error), as the speech stand-in does
// without espeak-ng. Being compiled into the window, it is taken before System.dll's (CS0436).
namespace System.Media;

/// <summary>The system sounds the program plays.</summary>
public static class SystemSounds
{
    /// <summary>The sound an alarm starts with.</summary>
    public static SystemSound Exclamation { get; } = new("exclamation");
}

/// <summary>One system sound.</summary>
public sealed class SystemSound
{
    private readonly string _name;

    internal SystemSound(string name) => _name = name;

    /// <summary>Writes the sound to the log and returns at once.</summary>
    public void Play() => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} sound: {_name}");
}
