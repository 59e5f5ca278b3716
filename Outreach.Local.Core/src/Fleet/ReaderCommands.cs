using System.Globalization;
using Outreach.Protocol.Downlink;
using Outreach.Protocol.Local;

namespace Outreach.Local.Core.Fleet;

/// <summary>
/// The bytes of every command the fleet sends a box.
/// </summary>
/// <remarks>
/// A command is the box's one-byte <see cref="LocalCommand"/>, then its arguments. Arguments of
/// varying length end in CR LF, as the box's own setting lines do (a rewind's two bounds each end in
/// CR), so a command sent bare is as plain to the box as one the connection sends under a box's tag.
/// The beeper and forward-to-server switches go in a settings block, which is how every firmware
/// takes them.
/// </remarks>
public static class ReaderCommands
{
    private static readonly byte[] CrLf = [(byte)'\r', (byte)'\n'];

    public static ReadOnlyMemory<byte> StartReading { get; } = new[] { LocalCommand.StartReading };
    public static ReadOnlyMemory<byte> StopReading { get; } = new[] { LocalCommand.StopReading };
    public static ReadOnlyMemory<byte> RequestReadingStatus { get; } = new[] { LocalCommand.GetReadingStatus };
    public static ReadOnlyMemory<byte> RequestTime { get; } = new[] { LocalCommand.GetTime };
    public static ReadOnlyMemory<byte> RequestSettings { get; } = new[] { LocalCommand.GetSettings };
    public static ReadOnlyMemory<byte> StopRewind { get; } = new[] { LocalCommand.StopRewind };

    /// <summary>
    /// What a relay master forwards to a box hanging off it: start, stop, the buzzer and a rewind
    /// by time.
    /// </summary>
    public static bool IsRelaySlaveCommand(ReadOnlySpan<byte> command) =>
        !command.IsEmpty && (command[0] is LocalCommand.StartReading or LocalCommand.StopReading
            or LocalCommand.RewindByDateTime
            || command.Length > 1 && command[0] == LocalCommand.SetSettings && command[1] == SettingsCommand.Beeper);

    /// <summary>The most bytes one frame of the link carries, e.g. "P244" CR LF.</summary>
    public static byte[] FrameSize(int bytes) => Text(LocalCommand.SetFrameSize, Number((uint)bytes));

    /// <summary>The last record this computer holds, e.g. "OK0000042" CR LF.</summary>
    public static byte[] Acknowledge(uint upToRecordNo)
    {
        Span<byte> buffer = stackalloc byte[OutreachAck.StandardLength + 4];
        OutreachAck.TryWrite(buffer, upToRecordNo, out var written);
        return buffer[..written].ToArray();
    }

    /// <summary>One setting as its own request: 'u', the code, the payload, CR LF.</summary>
    public static byte[] SetSettingDirect(byte code, ReadOnlySpan<byte> payload)
    {
        var command = new byte[2 + payload.Length + CrLf.Length];
        command[0] = LocalCommand.SetSettings;
        command[1] = code;
        payload.CopyTo(command.AsSpan(2));
        CrLf.CopyTo(command, 2 + payload.Length);
        return command;
    }

    /// <summary>Makes the settings written one by one stick.</summary>
    public static byte[] CommitSettings() => SetSettingDirect(SettingsCommand.Commit, []);

    /// <summary>Makes the box take its new network settings.</summary>
    public static byte[] ApplyNetworkSettings() => SetSettingDirect(SettingsCommand.ApplyNetwork, []);

    /// <summary>The buzzer of a box behind a relay master, which the master forwards by name.</summary>
    public static byte[] RelaySlaveBeeper(bool on) => SetSettingDirect(SettingsCommand.Beeper, [on ? (byte)'1' : (byte)'0']);

    public static byte[] SetBeeper(bool on) => new SettingsBlockBuilder().SetBeeper(on ? (byte)1 : (byte)0).Build();

    public static byte[] SetSendToRemote(bool enabled) => new SettingsBlockBuilder().SetSendDataToRemote(enabled).Build();

    /// <summary>"t HH:mm:ss dd-MM-yyyy", the reader's own local time.</summary>
    public static byte[] SetClock(DateTime readerTime)
    {
        var command = new byte[LocalCommand.SetTimeLength];
        if (!LocalCommand.TryWriteSetTime(command, readerTime, out _))
            throw new ArgumentOutOfRangeException(nameof(readerTime), readerTime, "The reader's clock cannot show this time.");
        return command;
    }

    /// <summary>
    /// Replay the reads logged between two reader times, in seconds from 1980; 0 leaves that end
    /// open. Each bound is decimal with CR after it, as in a settings block's rewind.
    /// </summary>
    public static byte[] RewindByTime(uint fromSeconds, uint toSeconds) =>
        Text(LocalCommand.RewindByDateTime, Number(fromSeconds) + "\r" + Number(toSeconds) + "\r", terminate: false);

    /// <summary>Replay the whole log: record numbers from 0 with an open end.</summary>
    public static byte[] RewindEverything() => Text(LocalCommand.RewindByRecordNumber, "0\r0\r", terminate: false);

    /// <summary>Send chip codes in hex ('1') or decimal ('0').</summary>
    public static byte[] SetOutputType(bool hex) => [LocalCommand.SetOutputType, hex ? (byte)'1' : (byte)'0'];

    private static string Number(uint value) => value.ToString(CultureInfo.InvariantCulture);

    private static byte[] Text(byte command, string arguments, bool terminate = true) =>
        [command, .. System.Text.Encoding.ASCII.GetBytes(arguments), .. terminate ? CrLf : Array.Empty<byte>()];
}
