using Outreach.Local.Core.Export;

namespace Outreach.Local.Core.Push;

/// <summary>Writes chip reads somewhere. The pusher never learns the engine.</summary>
public interface IChipPushTarget
{
    /// <summary>
    /// Proves the connection works and prepares the destination.
    /// </summary>
    /// <returns>A single line describing what was found, for the dialog to show.</returns>
    Task<string> TestAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes the reads, reporting the outcome.
    /// </summary>
    Task<PushResult> PushAsync(IEnumerable<ExportRead> reads, Func<ExportRead, Task>? onPushed = null, CancellationToken cancellationToken = default);
}
