using Outreach.Local.Core.Export;

namespace Outreach.Local.Core.Push;

/// <summary>Writes chip reads somewhere. The pusher never learns the engine.</summary>
public interface IChipPushTarget
{
    /// <summary>
    /// Proves the connection works and the sign-in is accepted.
    /// </summary>
    /// <returns>Null when it works; otherwise a single line describing what was found, for the dialog to show.</returns>
    Task<string?> TestAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes the reads, reporting the outcome.
    /// </summary>
    Task<PushResult> PushAsync(IEnumerable<ExportRead> reads, Func<ExportRead, Task>? onPushed = null, CancellationToken cancellationToken = default);
}
