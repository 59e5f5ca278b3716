namespace Outreach.Local.Core;

/// <summary>Tuning knobs for a reader session.</summary>
public sealed record ReaderSessionOptions
{
    /// <summary>How long the reconnect loop waits between dial attempts after a
    /// connect failure or a dropped established session (5 s fixed, no
    /// backoff).</summary>
    public TimeSpan ReconnectDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long an established session tolerates silence before being
    /// declared dead (3x the 5 s device heartbeat). Checked on a timer, not only
    /// between reads, so a silent socket is noticed while the next recv would
    /// otherwise block forever.</summary>
    public TimeSpan HeartbeatTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Socket receive buffer size; larger than a frame's 64 B minimum
    /// to amortize syscalls, and &lt;= the device's 8 KB RX buffer
    /// (<c>TM6_CFG_DMA_MAX_RX</c>) so a full read fits.</summary>
    public int ReadBufferSize { get; init; } = 8 * 1024;

    /// <summary>The configured device MAC (<c>"MAC"</c> line) for session-level log
    /// attribution. READ frames themselves carry no MAC —
    /// only the slot is known at the transport layer — so this is attached to
    /// every attributed read row; <c>null</c> inserts SQL NULL.</summary>
    public string? KnownDeviceMac { get; init; }

    /// <summary>Bound on the read-before-slot value buffer:
    /// the single socket is shared across all slots, so a READ frame that
    /// arrives before its slot is configured cannot be attributed; it is held
    /// until the slot is configured (or evicted by the resulting draining
    /// retirement) or dropped when the bound is exceeded.</summary>
    public int MaxPendingUnattributedReads { get; init; } = 2000;

    /// <summary>Whether to frame-switch to NET-NORM and register as an Outreach
    /// client after each (re)connect, as the box's startup sequence has it.
    /// <c>false</c> leaves the session passive — READ frames arrive encrypted and are
    /// counted but not decoded.</summary>
    public bool RegisterAsOutreachClient { get; init; } = true;
}
