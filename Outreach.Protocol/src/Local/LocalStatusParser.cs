using System.Buffers.Text;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Outreach.Protocol.Local;

/// <summary>
/// Parser for the relay's status lines (<c>V=</c> battery, <c>L=</c> per-slave
/// link) and the connection banner the relay prints when something connects
/// to it.
/// </summary>
public static class LocalStatusParser
{
    private const int MacHexDigits = 12;

    /// <summary><c>V=NN</c> - the relay's own battery percentage.</summary>
    public static bool IsBatteryLine(ReadOnlySpan<byte> line)
        => line.Length >= 2 && line[0] == (byte)'V' && line[1] == (byte)'=';

    /// <summary>Battery percentage; false when <paramref name="line"/> is no battery line or the
    /// value does not parse.</summary>
    public static bool TryParseBattery(ReadOnlySpan<byte> line, out int percent)
    {
        // A false return still leaves percent at 0, so callers must check the result rather than
        // the value.
        percent = 0;
        // The terminator is trimmed before the prefix test so that "V=85\r\n" parses. A line of
        // only "V=" then leaves no digits and fails.
        line = LocalChipReadParser.TrimTerminator(line);
        if (!IsBatteryLine(line))
        {
            return false;
        }

        ReadOnlySpan<byte> digits = line[2..];
        // Requiring every byte to be consumed rejects trailing text such as "85%". The value is
        // not range-checked, so a percentage above 100 or a signed value passes.
        return
            Utf8Parser.TryParse(digits, out percent, out int consumed) &&
            consumed == digits.Length;
    }

    /// <summary><c>R=X</c> - a slave's reader mode.</summary>
    public static bool IsReaderModeLine(ReadOnlySpan<byte> line)
        => line.Length >= 2 && line[0] == (byte)'R' && line[1] == (byte)'=';

    /// <summary>Which reader mode a <c>R=X</c> line carries (<c>A</c>/<c>a</c> active,
    /// <c>U</c>/<c>u</c> UHF); false on non-<c>R=</c> lines or an unknown mode byte
    /// (<see cref="ReaderMode.Unknown"/>).</summary>
    public static bool TryParseReaderMode(ReadOnlySpan<byte> line, out ReaderMode mode)
    {
        mode = ReaderMode.Unknown;
        // strip every trailing CR, LF and NUL
        while (!line.IsEmpty)
        {
            byte tail = line[^1];
            if (tail != LocalChipReadParser.CarriageReturn &&
                tail != LocalChipReadParser.LineFeed &&
                tail != LocalChipReadParser.Nul)
            {
                break;
            }

            line = line[..^1];
        }

        // The length must be exactly 3, so "R=AU" or a bare "R=" is rejected rather than read from
        // its first byte.
        if (!IsReaderModeLine(line) || line.Length != 3)
        {
            return false;
        }

        byte value = line[2];
        mode = value switch
        {
            (byte)'A' or (byte)'a' => ReaderMode.Active,
            (byte)'U' or (byte)'u' => ReaderMode.Uhf,
            _ => ReaderMode.Unknown,
        };

        // An unrecognised mode byte fails the parse and still leaves mode as Unknown, so callers
        // cannot tell it apart from a line that was never a reader-mode line.
        return mode != ReaderMode.Unknown;
    }

    /// <summary><c>M=XXXXXXXXXXXX</c> - the relay's own MAC.</summary>
    public static bool IsDeviceMacLine(ReadOnlySpan<byte> line)
        => line.Length >= 2 && line[0] == (byte)'M' && line[1] == (byte)'=';

    /// <summary>The device key a <c>M=XXXXXXXXXXXX</c> line carries: the last six of its twelve
    /// hex digits, uppercased, as <see cref="DongleTaggedLine"/> keys a MAC tag; false on any other
    /// line.</summary>
    public static bool TryParseDeviceMac(ReadOnlySpan<byte> line, out string deviceMac)
    {
        deviceMac = string.Empty;
        line = LocalChipReadParser.TrimTerminator(line);
        return IsDeviceMacLine(line) && line.Length == 2 + MacHexDigits
            && DongleTaggedLine.TryParseMacTag(line[2..], out deviceMac);
    }

    /// <summary><c>L=...</c> - a relay status line, see
    /// <see cref="TryParseRelay"/>.</summary>
    public static bool IsRelayLine(ReadOnlySpan<byte> line)
        => line.Length >= 2 && line[0] == (byte)'L' && line[1] == (byte)'=';

    /// <summary>Parses a <c>L=M</c> line: <c>L=M</c> alone (no reports), or followed by
    /// comma-prefixed reports of the form
    /// <c>addr:rssi:batt[:mode:reading[:beep[:clock]]]</c>. Trailing CR, LF and NUL
    /// bytes are ignored. False on any malformed report.</summary>
    public static bool TryParseRelay(ReadOnlySpan<byte> line, out RelayStatus status)
    {
        // Failure paths return this empty status rather than null, so callers always get a
        // non-null Slaves list.
        status = new RelayStatus { Slaves = Array.Empty<RelayPeer>() };
        while (!line.IsEmpty)
        {
            byte tail = line[^1];
            if (tail != LocalChipReadParser.CarriageReturn &&
                tail != LocalChipReadParser.LineFeed &&
                tail != LocalChipReadParser.Nul)
            {
                break;
            }

            line = line[..^1];
        }

        // The prefix must be "L=M"; any other third byte, such as "L=X", is not a relay line.
        if (!IsRelayLine(line) || line.Length < 3 || line[2] != (byte)'M')
        {
            return false;
        }

        // `L=M` then the reports, each one comma-prefixed
        string report = Encoding.ASCII.GetString(line[3..]);

        // A bare "L=M" is a valid status with zero reports.
        if (report.Length == 0)
        {
            return true; // no fresh data this cycle - valid, just nothing
        }

        // The first report must be comma-prefixed; "L=MABC" fails instead of being read as a
        // report.
        if (report[0] != ',')
        {
            return false;
        }

        var slaves = new List<RelayPeer>();
        // A trailing comma or a doubled comma yields an empty report, which has one field and
        // fails the count check.
        foreach (string slaveReport in report[1..].Split(','))
        {
            string[] fields = slaveReport.Split(':');
            // The accepted field counts are 3, 5, 6 and 7. Four fields fail, because mode never
            // arrives without reading.
            if (fields.Length != 3 &&
                (fields.Length < 5 || fields.Length > 7))
            {
                return false;
            }

            // The address must be exactly six hex digits. Signed RSSI is accepted, for example
            // "-62".
            if (fields[0].Length != 6 ||
                !fields[0].All(Uri.IsHexDigit) ||
                !int.TryParse(fields[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int rssi))
            {
                return false;
            }

            int? batteryPercent = null;
            if (fields[2].Length > 0)
            {
                // NumberStyles.None rejects signs and spaces, so the battery is 0-100 or the field
                // is empty (null). A value of 101 fails the whole line.
                if (!int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ||
                    parsed > 100)
                {
                    return false;
                }

                batteryPercent = parsed;
            }

            ReaderMode mode = ReaderMode.Unknown;
            bool? reading = null;
            // mode and reading only ever arrive as a pair
            if (fields.Length >= 5)
            {
                mode = fields[3] switch
                {
                    "" => ReaderMode.Unknown,
                    "U" or "u" => ReaderMode.Uhf,
                    "A" or "a" => ReaderMode.Active,
                    _ => (ReaderMode)(-1), // anything else is malformed, not "unknown"
                };
                reading = fields[4] switch
                {
                    "" => null,
                    "1" => true,
                    "0" => false,
                    _ => null,
                };
                // An empty reading field stays null. Any text other than "0" or "1" fails the
                // line.
                if (mode == (ReaderMode)(-1) || (fields[4].Length > 0 && reading is null))
                {
                    return false;
                }
            }

            bool? beeperOn = null;
            if (fields.Length >= 6)
            {
                beeperOn = fields[5] switch
                {
                    "1" => true,
                    "0" => false,
                    _ => null,
                };
                if (fields[5].Length > 0 && beeperOn is null)
                {
                    return false;
                }
            }

            DateTime? clock = null;
            // An empty clock field stays null. Zero means no valid clock and also gives null, so
            // only a positive epoch produces a DateTime.
            if (fields.Length == 7 && fields[6].Length > 0)
            {
                if (!uint.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out uint epochSeconds))
                {
                    return false;
                }

                if (epochSeconds > 0)
                {
                    clock = OutreachTime.ToDateTime(epochSeconds, 0);
                }
            }

            // Addresses are upper-cased so that "abc123" and "ABC123" give the same DeviceKey.
            slaves.Add(new RelayPeer(
                fields[0].ToUpperInvariant(), rssi, batteryPercent, mode, reading, beeperOn, clock));
        }

        // One bad report discards the whole line. Slaves already parsed are never returned on
        // failure.
        status = new RelayStatus { Slaves = slaves };
        return true;
    }

    /// <summary>The relay's connection banner: a line starting with
    /// <c>Connected,</c>.</summary>
    public static bool IsConnectedLine(ReadOnlySpan<byte> line)
        => LocalChipReadParser.TrimTerminator(line).StartsWith("Connected,"u8);
}

/// <summary>One status block's <c>L=M...</c> payload - one report per
/// slave the relay heard from.</summary>
/// <remarks>A report is <c>addr:rssi:batt</c>, optionally extended by
/// <c>:mode:reading</c>, then <c>:beep</c>, then <c>:clock</c> (UTC epoch
/// seconds, 0 meaning no valid clock).</remarks>
public sealed record RelayStatus
{
    /// <summary>The slaves' reports. An empty list simply means no slave reported on
    /// that cycle.</summary>
    public required IReadOnlyList<RelayPeer> Slaves { get; init; }
}

/// <summary>One slave's report from a relay status block.</summary>
/// <param name="DeviceKey">The slave's address, upper-cased hex.</param>
/// <param name="Rssi">Signal strength.</param>
/// <param name="BatteryPercent">0-100, or <c>null</c> when the field is empty.</param>
/// <param name="Mode">The slave's reader mode; <see cref="ReaderMode.Unknown"/> when
/// not reported.</param>
/// <param name="Reading">Whether the reader is reading; <c>null</c> when not
/// reported.</param>
/// <param name="BeeperOn">Whether the beeper is on; <c>null</c> when not
/// reported.</param>
/// <param name="Clock">The slave's clock in UTC; <c>null</c> when not reported or
/// reported as 0.</param>
public readonly record struct RelayPeer(
    string DeviceKey,
    int Rssi,
    int? BatteryPercent,
    ReaderMode Mode = ReaderMode.Unknown,
    bool? Reading = null,
    bool? BeeperOn = null,
    DateTime? Clock = null);
