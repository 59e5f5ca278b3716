using System.Diagnostics.CodeAnalysis;

namespace Outreach.Local.Core;

/// <summary>
/// A reader ↔ slot ↔ timing point instance, keyed by slot number.
/// </summary>
/// <remarks>
/// The port is deliberately absent: one TM-6 instance per device, a fixed
/// per-model index (<c>0x11</c>-based), and the handshake verifies both the
/// index and the port — so a device's port is derived constant, not stored.
/// </remarks>
public sealed record ReaderSlot
{
    /// <summary>Reader slot number (2..n; 0 and 1 are reserved physically —
    /// slot 0 draws the Registration-server port 51000, slot 1 is the CLI).
    /// Primary key.</summary>
    public required int Number { get; init; }

    /// <summary>Stable device identity the operator pastes from the radar USB
    /// panel. NULL for a slot row holding legacy identity: the reader
    /// layer ignores such rows.</summary>
    public string? DeviceKey { get; init; }

    /// <summary>Device IPv4 address (dotted-quad); <c>null</c> until the
    /// operator configures the slot.</summary>
    public string? Address { get; init; }

    /// <summary>Timing point / gate displayed at configure time.</summary>
    public string? TimingPoint { get; init; }

    /// <summary>Device model string displayed at configure time.</summary>
    public string? Model { get; init; }

    /// <summary>Whether a session for this slot should be running.</summary>
    public bool Enabled { get; init; }

    /// <summary>Manual ordering; null → ordered by number.</summary>
    public int? SortOrder { get; init; }

    /// <summary>True when an address has been provided (the reader layer has
    /// something to dial). A device-key-only slot — identity recorded first,
    /// address discovered and entered later — is not configured
    /// in this sense.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Address);
}
