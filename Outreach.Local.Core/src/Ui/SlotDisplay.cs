using Outreach.Protocol.Local;
using Outreach.Local.Core.Transport;

namespace Outreach.Local.Core.Ui;

/// <summary>The live state of one ReaderSlot, for the Readers page.</summary>
public static class SlotDisplay
{
    /// <summary>How the state column reads.</summary>
    public static string State(ReaderSlot slot, ConnectionStatus status)
    {
        // Both arguments are required; a null throws rather than producing a blank cell.
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(status);

        // A live connection is checked first, so a connected slot shows its activity even if it is
        // not enabled.
        if (status.Connected)
        {
            return Activity(status.ReaderMode, status.Reading);
        }

        // Enabled but not connected means a connection is still being sought; this has to come
        // after the connected check.
        if (slot.Enabled)
        {
            return "reconnecting";
        }

        // A slot that is neither enabled nor configured stays blank, so an empty row reads as
        // empty.
        return slot.IsConfigured ? "not connected" : string.Empty;
    }

    /// <summary>How a box's row reads, from whether it is connected and when it was last heard.</summary>
    public static string BoxState(BoxStatus box, bool connected)
    {
        ArgumentNullException.ThrowIfNull(box);

        // Not being connected outranks any heartbeat, so an old beat never makes a disconnected
        // box look alive.
        if (!connected)
        {
            return "not connected";
        }

        // No beat at all counts as not heard. The test is strict, so a beat exactly six seconds
        // old is still current.
        if (!box.LastHeartbeatUtc.HasValue
            || DateTimeOffset.UtcNow - box.LastHeartbeatUtc.Value > StaleAfter)
        {
            return "not heard";
        }

        return Activity(box.ReaderMode, box.Reading);
    }

    /// <summary>How long a box can go unheard before its beat is stale: six seconds.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(6);

    /// <summary>
    /// What kind of box a row is.
    /// </summary>
    /// <remarks>
    /// A MODEL wins over the type marker. An Ultra and a Joey report the same marker, so the
    /// marker alone can only ever say "Ultra/Joey". A box with no model that is reached over
    /// Bluetooth is an Echo.
    /// </remarks>
    public static string BoxType(string model, byte? typeMarker, TransportKind link = TransportKind.Unknown)
    {
        // Checked before the marker, so a Bluetooth box with no model reads Echo even if its
        // marker is 0.
        if (string.IsNullOrWhiteSpace(model) && link == TransportKind.Bluetooth)
        {
            return "Echo";
        }

        if (!string.IsNullOrWhiteSpace(model))
        {
            switch (BoxModel.FamilyOf(model))
            {
                case BoxFamily.Ultra: return "Ultra";
                case BoxFamily.Joey: return "Joey";
                case BoxFamily.Echo: return "Echo";
                // An unrecognised model shows its first word, e.g. "Foo 2" gives "Foo". The model
                // is not blank here, so the split always yields at least one entry.
                default: return model.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            }
        }

        // The marker is used only when there is no model. A null or unlisted marker gives a blank
        // cell.
        return typeMarker switch
        {
            0 => "Ultra/Joey",
            2 => "Echo",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Where a box stands in its relay group, for the Readers page and for anything else that
    /// needs to say one box in one group says the same thing however it is asked.
    /// </summary>
    /// <remarks>
    /// Blank once the relay's own announcements have stopped arriving for longer than
    /// <see cref="StaleAfter"/>.
    /// </remarks>
    public static string Relay(BoxStatus box)
    {
        ArgumentNullException.ThrowIfNull(box);
        // A box whose relay announcements have gone stale reads blank, whatever role it last
        // reported.
        if (!InRelay(box))
        {
            return string.Empty;
        }

        if (box.RelayRole == RelayRole.Master)
        {
            // A count of 1 gives "Master (1 slave)"; 0 or 3 gives "Master (0 slaves)" or "Master
            // (3 slaves)".
            return "Master (" + box.RelaySlaves.ToString(System.Globalization.CultureInfo.CurrentCulture) + " " + (box.RelaySlaves == 1 ? "slave" : "slaves") + ")";
        }

        // The signal is optional; with a reading of -85 this gives "Slave of " plus the master and
        // " (-85 dBm)".
        return box.RelayRssi is { } rssi
            ? "Slave of " + box.RelayMaster + " (" + rssi.ToString(System.Globalization.CultureInfo.CurrentCulture) + " dBm)"
            : "Slave of " + box.RelayMaster;
    }

    /// <summary>
    /// Whether the box is a relay slave heard within the staleness window.
    /// </summary>
    public static bool IsRelaySlave(BoxStatus box)
    {
        ArgumentNullException.ThrowIfNull(box);
        // The role alone is not enough: a slave whose announcements have gone stale is not
        // counted.
        return box.RelayRole == RelayRole.Slave && InRelay(box);
    }

    /// <summary>The grade a slave's reported signal earns.</summary>
    /// <remarks>
    /// No reading grades as <see cref="RelaySignal.None"/>; at or above
    /// <see cref="RelayGoodFromDbm"/> is good, above <see cref="RelayNearLimitFromDbm"/> is
    /// marginal, and anything weaker is near the limit.
    /// </remarks>
    public static RelaySignal GradeRelaySignal(int? rssi) => rssi switch
    {
        null => RelaySignal.None,
        >= RelayGoodFromDbm => RelaySignal.Good,
        > RelayNearLimitFromDbm => RelaySignal.Marginal,
        _ => RelaySignal.NearLimit,
    };

    /// <summary>
    /// Worked bands: -82 and stronger is Good, -83 to -92 is Marginal, and -93 and weaker is
    /// NearLimit.
    /// </summary>
    public const int RelayGoodFromDbm = -82;
    public const int RelayNearLimitFromDbm = -93;

    /// <summary>
    /// What a box's link to its master reads as RIGHT NOW: <see cref="RelaySignal.None"/> for
    /// anything that is not a relay slave heard recently, and otherwise the grade of the signal
    /// the slave reports.
    /// </summary>
    public static RelaySignal RelaySignalOf(BoxStatus box)
    {
        ArgumentNullException.ThrowIfNull(box);
        if (!IsRelaySlave(box))
        {
            return RelaySignal.None;
        }

        // A current slave that reports no signal still grades as None.
        return GradeRelaySignal(box.RelayRssi);
    }

    /// <summary>Whether this box is a relay box whose announcements are still arriving.</summary>
    public static bool InRelay(BoxStatus box)
    {
        ArgumentNullException.ThrowIfNull(box);
        // Inclusive at six seconds, matching the strict test in BeatIsStale, so at exactly six
        // seconds a box is both in relay and not stale.
        return box.RelayRole != RelayRole.None
            && box.RelaySeenUtc is { } seen
            && DateTimeOffset.UtcNow - seen <= StaleAfter;
    }

    /// <summary>
    /// Reader mode as a name; blank for any other mode.
    /// </summary>
    public static string Mode(ReaderMode mode) => mode switch
    {
        ReaderMode.Active => "Active",
        ReaderMode.Uhf => "UHF",
        _ => string.Empty,
    };

    /// <summary>The live busy/idle reading, named the way the Review app's Readers list names it.</summary>
    /// <remarks>
    /// A box in Active mode always reads as reading; in any other mode the reading flag decides,
    /// and an unknown flag says nothing.
    /// </remarks>
    public static string Activity(ReaderMode mode, bool? reading) =>
        mode == ReaderMode.Active ? "reading" : reading switch { true => "reading", false => "idle", _ => string.Empty };

    /// <summary>
    /// How recently the box was heard, for the between-session grid.
    /// </summary>
    /// <remarks>
    /// <para>A day on, the time alone cannot say WHICH day a read was - so those get the date
    /// too. Today's keep the bare time, which is all they need.</para>
    /// <para>The comparison is of LOCAL dates, and it has to be: a second before midnight here is
    /// already tomorrow in UTC, so converting first would print tomorrow's date for yesterday's
    /// read. The timestamp is converted back to local BEFORE its date is taken.</para>
    /// </remarks>
    public static string LastRead(DateTimeOffset? last)
    {
        // No read yet leaves the cell blank.
        if (last is null)
        {
            return string.Empty;
        }

        // .DateTime drops the offset, leaving a local wall-clock time to compare with
        // DateTime.Today.
        DateTime local = last.Value.ToLocalTime().DateTime;
        return local.Date == DateTime.Today
            ? local.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture)
            : local.ToString("d MMM HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>How long ago the last read was, h:mm:ss from an hour on and mm:ss below it.</summary>
    public static string Elapsed(DateTimeOffset? last)
    {
        // No read yet leaves the cell blank.
        if (last is null)
        {
            return string.Empty;
        }

        // A stamp later than this PC's clock would give a negative span; it is shown as 00:00
        // instead.
        var elapsed = DateTimeOffset.UtcNow - last.Value;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Whole hours are counted past a day rather than wrapping back to zero.
        return elapsed.TotalHours >= 1
            ? ((long)elapsed.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + elapsed.ToString(@"\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : elapsed.ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Whether the box has been quiet long enough for its figures to stop being theirs.</summary>
    public static bool BeatIsStale(DateTimeOffset? last) => last is { } stamp && DateTimeOffset.UtcNow - stamp > StaleAfter;

    /// <summary>The battery reading for the review view, which is what a box in the field will die of.</summary>
    public static string Battery(int? percent) =>
        percent is { } value ? $"{value}%" : string.Empty;
}

/// <summary>One traffic-light colour, as three bytes - what every sink here can take whole.</summary>
/// <remarks>
/// NOT a <c>System.Drawing.Color</c>, so this Core library needs no drawing reference.
/// </remarks>
public readonly record struct Ink(byte R, byte G, byte B)
{
    /// <summary>The colour in the hex form every sink here can read.</summary>
    public string Hex => $"#{R:X2}{G:X2}{B:X2}";
}
