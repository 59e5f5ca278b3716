namespace Outreach.Local.Core.Remote;

/// <summary>
/// Where remote chip reads come from. Abstracted so that different stores are the same thing to the puller.
/// </summary>
public interface IRemoteChipFeed
{
    /// <summary>Where these rows come from, for the log.</summary>
    string Source { get; }

    /// <summary>Everything with a key greater than <paramref name="afterKey"/>, capped at <paramref name="maxRows"/>.</summary>
    Task<IReadOnlyList<RemoteChipRow>> FetchAsync(long afterKey, int maxRows, CancellationToken cancellationToken);

    /// <summary>Which boards have reported in.</summary>
    Task<IReadOnlyList<RemoteDeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The highest key in the store.
    /// </summary>
    Task<long> GetLatestKeyAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gives the board with the given MAC a friendly name.
    /// </summary>
    Task SetDeviceNameAsync(string deviceMac, string deviceName, CancellationToken cancellationToken);
}
