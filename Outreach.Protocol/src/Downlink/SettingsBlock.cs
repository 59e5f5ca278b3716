using System.Globalization;
using Outreach.Protocol.Framing;

namespace Outreach.Protocol.Downlink;

/// <summary>
/// Builds the settings block the workstation sends to the relay: <c>ETX</c>, a
/// two-byte big-endian total length, the commands, an optional rewind range,
/// then <c>ETX</c> <c>CR</c> <c>LF</c>.
/// <para>
/// Value encodings: antenna/mode/gating/beeper/channel commands carry 1 byte;
/// reader power and gating interval 2 bytes big-endian; rewind-from and
/// rewind-to are decimal ASCII strings with CR after each.
/// </para></summary>
public sealed class SettingsBlockBuilder
{
    /// <summary>
    /// The six fixed bytes are ETX, two length bytes, then ETX, CR and LF, so an empty block is 6
    /// bytes, as in Keepalive.
    /// </summary>
    private const int FrameOverhead = 6; // ETX + length(2) + ... + ETX + CR + LF

    private readonly List<byte> _commands = [];
    private byte[]? _rewind;

    /// <summary>A settings block with no commands.</summary>
    public static ReadOnlySpan<byte> Keepalive => [0x03, 0x00, 0x06, 0x03, 0x0D, 0x0A];

    /// <summary>Antenna 1-4 on one reader, with its state byte.</summary>
    public SettingsBlockBuilder SetAntenna(ReaderNumber reader, int antenna, byte state)
    {
        // The antenna is 1-based. For example, reader 2, antenna 3 sends command 16 + 2 = 18.
        ArgumentOutOfRangeException.ThrowIfLessThan(antenna, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(antenna, 4);

        byte baseCommand = reader == ReaderNumber.Reader1
            ? SettingsCommand.Reader1Antenna1
            : SettingsCommand.Reader2Antenna1;
        return Add((byte)(baseCommand + antenna - 1), state);
    }

    /// <summary>One reader's mode byte.</summary>
    /// <param name="reader">Which reader's mode to send.</param>
    /// <param name="mode">The mode byte.</param>
    public SettingsBlockBuilder SetReaderMode(ReaderNumber reader, byte mode)
        => Add(reader == ReaderNumber.Reader1
            ? SettingsCommand.Reader1Mode
            : SettingsCommand.Reader2Mode, mode);

    /// <summary>One reader's power, 2 bytes big-endian.</summary>
    /// <param name="reader">Which reader's power to send.</param>
    /// <param name="power">The power value.</param>
    public SettingsBlockBuilder SetReaderPower(ReaderNumber reader, ushort power)
        => AddBigEndian(reader == ReaderNumber.Reader1
            ? SettingsCommand.Reader1Power
            : SettingsCommand.Reader2Power, power);

    /// <summary>Whether this reader's 4th antenna port is a backup antenna.</summary>
    public SettingsBlockBuilder SetAntenna4IsBackup(ReaderNumber reader, bool isBackup)
        => Add(reader == ReaderNumber.Reader1
            ? SettingsCommand.Reader1Antenna4Backup
            : SettingsCommand.Reader2Antenna4Backup, isBackup ? (byte)1 : (byte)0);

    /// <summary>The beeper's level.</summary>
    public SettingsBlockBuilder SetBeeper(byte level)
        => Add(SettingsCommand.Beeper, level);

    /// <summary>The gating mode.</summary>
    public SettingsBlockBuilder SetGatingMode(byte mode)
        => Add(SettingsCommand.GatingMode, mode);

    /// <summary>The gating interval, 2 bytes big-endian.</summary>
    public SettingsBlockBuilder SetGatingInterval(ushort interval)
        => AddBigEndian(SettingsCommand.GatingInterval, interval);

    /// <summary>The Wi-Fi channel.</summary>
    public SettingsBlockBuilder SetChannel(byte channel)
        => Add(SettingsCommand.Channel, channel);

    /// <summary>Whether the relay forwards its reads to the remote side.</summary>
    public SettingsBlockBuilder SetSendDataToRemote(bool enabled)
        => Add(SettingsCommand.SendDataToRemote, enabled ? (byte)1 : (byte)0);

    /// <summary>Tells the readers to start reading.</summary>
    public SettingsBlockBuilder StartReading()
    {
        // Start and stop reading carry no value byte, unlike every other command.
        _commands.Add(SettingsCommand.StartReading);
        return this;
    }

    /// <summary>Tells the readers to stop reading.</summary>
    public SettingsBlockBuilder StopReading()
    {
        _commands.Add(SettingsCommand.StopReading);
        return this;
    }

    /// <summary>Asks the relay to resend the records
    /// <paramref name="from"/>..<paramref name="to"/>.</summary>
    /// <param name="from">First record number of the range.</param>
    /// <param name="to">Last record number of the range; not below
    /// <paramref name="from"/>.</param>
    /// <param name="localConnection">Whether the workstation is connected locally
    /// rather than remotely; selects the rewind command byte.</param>
    public SettingsBlockBuilder Rewind(uint from, uint to, bool localConnection = false)
    {
        // from equal to to is allowed and resends a single record.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(from, to);

        string fromText = from.ToString(CultureInfo.InvariantCulture);
        string toText = to.ToString(CultureInfo.InvariantCulture);
        List<byte> bytes =
        [
            localConnection
                ? SettingsCommand.RewindLocal
                : SettingsCommand.RewindRemote,
            0,
            0,
        ];
        foreach (char c in fromText)
        {
            bytes.Add((byte)c);
        }

        bytes.Add(OutreachFramer.Cr);

        foreach (char c in toText)
        {
            bytes.Add((byte)c);
        }

        bytes.Add(OutreachFramer.Cr);
        // Calling Rewind again replaces the earlier range; only one rewind is sent per block.
        _rewind = [.. bytes];
        return this;
    }

    /// <summary>The framed block: the commands, then the rewind range if one was set.</summary>
    public byte[] Build()
    {
        // Commands are written in call order, and a rewind range always follows them regardless of
        // when it was set.
        int innerLength = _commands.Count + (_rewind?.Length ?? 0);
        int totalLength = innerLength + FrameOverhead;
        if (totalLength > ushort.MaxValue)
        {
            // The 2-byte length field cannot represent this block; silently
            // truncating it would emit an internally inconsistent frame.
            throw new InvalidOperationException(
                $"Settings block is {totalLength} bytes; the length field holds at most {ushort.MaxValue}.");
        }

        var block = new byte[totalLength];
        block[0] = OutreachFramer.Etx;
        // The total length is big-endian and counts the whole block. For example, an empty block
        // is 0x00 0x06.
        block[1] = (byte)(totalLength >> 8);
        block[2] = (byte)totalLength;
        _commands.CopyTo(block, 3);
        _rewind?.CopyTo(block, 3 + _commands.Count);
        block[totalLength - 3] = OutreachFramer.Etx;
        block[totalLength - 2] = OutreachFramer.Cr;
        block[totalLength - 1] = OutreachFramer.Lf;
        return block;
    }

    private SettingsBlockBuilder Add(byte command, byte value)
    {
        _commands.Add(command);
        _commands.Add(value);
        return this;
    }

    private SettingsBlockBuilder AddBigEndian(byte command, ushort value)
    {
        _commands.Add(command);
        // The high byte goes first. For example, a value of 300 is sent as 0x01 0x2C.
        _commands.Add((byte)(value >> 8));
        _commands.Add((byte)value);
        return this;
    }
}

/// <summary>Which of the device's two readers a command targets.</summary>
public enum ReaderNumber : byte
{
    /// <summary>The first reader.</summary>
    Reader1 = 1,

    /// <summary>The second reader.</summary>
    Reader2 = 2,
}

/// <summary>The command bytes of a settings block.</summary>
public static class SettingsCommand
{
    /// <summary>Antenna 1 on reader 1 (antennas 2-4 follow at +1..+3).</summary>
    public const byte Reader1Antenna1 = 12;

    /// <summary>Antenna 1 on reader 2 (antennas 2-4 follow at +1..+3).</summary>
    public const byte Reader2Antenna1 = 16;

    /// <summary>Reader 1 mode.</summary>
    public const byte Reader1Mode = 20;

    /// <summary>Reader 2 mode.</summary>
    public const byte Reader2Mode = 21;

    /// <summary>Reader 1 power, 2 bytes big-endian.</summary>
    public const byte Reader1Power = 24;

    /// <summary>Reader 2 power, 2 bytes big-endian.</summary>
    public const byte Reader2Power = 25;

    /// <summary>Gating mode.</summary>
    public const byte GatingMode = 29;

    /// <summary>Gating interval, 2 bytes big-endian.</summary>
    public const byte GatingInterval = 30;

    /// <summary>Wi-Fi channel.</summary>
    public const byte Channel = 31;

    /// <summary>Beeper level.</summary>
    public const byte Beeper = 33;

    /// <summary>Reader 1's antenna 4 backup flag.</summary>
    public const byte Reader1Antenna4Backup = 38;

    /// <summary>Reader 2's antenna 4 backup flag.</summary>
    public const byte Reader2Antenna4Backup = 39;

    /// <summary>Whether the relay forwards its reads to the remote side.</summary>
    public const byte SendDataToRemote = 46;

    /// <summary>Rewind from..to over a local connection.</summary>
    public const byte RewindLocal = 56;

    /// <summary>Rewind from..to over a remote connection.</summary>
    public const byte RewindRemote = 57;

    /// <summary>Start reading.</summary>
    public const byte StartReading = 82;

    /// <summary>Stop reading.</summary>
    public const byte StopReading = 83;

    /// <summary>Remote type.</summary>
    public const byte RemoteType = 0x01;

    /// <summary>Set the device clock from GPS.</summary>
    public const byte AutoGpsTime = 0x22;

    /// <summary>Gateway address.</summary>
    public const byte Gateway = 0x2A;

    /// <summary>DNS address.</summary>
    public const byte Dns = 0x2B;

    /// <summary>The device's own IP address.</summary>
    public const byte BoxIp = 0x2C;

    /// <summary>Apply the network settings.</summary>
    public const byte ApplyNetwork = 0x2D;

    /// <summary>GPS coordinates.</summary>
    public const byte GpsCoords = 0x32;

    /// <summary>Commit.</summary>
    public const byte Commit = 0xFF;
}
