namespace Outreach.Protocol.Local;

/// <summary>The outcome of scanning the start of a local-port buffer.</summary>
public enum LocalScanStatus
{
    /// <summary>The buffer ends mid-message.</summary>
    NeedMoreData = 0,

    /// <summary>A message starts at the buffer's first byte.</summary>
    Message = 1,

    /// <summary>Leading bytes start nothing and are to be discarded.</summary>
    Discard = 2,

    /// <summary>Leading padding bytes are to be skipped.</summary>
    Padding = 3,
}
