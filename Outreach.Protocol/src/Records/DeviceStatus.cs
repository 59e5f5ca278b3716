using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Outreach.Protocol.Records;

/// <summary>
/// The device-status record (<c>MSG_TYPE = 3</c>), returned by a poll. It is
/// decoded into named fields.
/// </summary>
/// <remarks>
/// Every offset below is a 0-based index into the <b>full record frame</b>,
/// which starts at the two-byte record envelope: <c>[MSG_TYPE]
/// [LEN]</c>.
/// </remarks>
public sealed record DeviceStatus
{
    /// <summary>
    /// The length byte from offset 1, either 66 or 101; only 101 fills the GPS text and device-type
    /// marker.
    /// </summary>
    public required int DeclaredLength { get; init; }

    /// <summary>Reader 1 settings.</summary>
    public required ReaderSettings Reader1 { get; init; }

    /// <summary>Reader 2 settings.</summary>
    public required ReaderSettings Reader2 { get; init; }

    /// <summary>Offset 18: <c>0</c> = off, <c>1</c> = low, <c>2</c> = high.</summary>
    public required byte Beeper { get; init; }

    /// <summary>Offset 27: gating interval, seconds; <c>0</c> disables gating.</summary>
    public required uint GatingInterval { get; init; }

    /// <summary>
    /// Offset 31: <c>0</c> = first occurrence, <c>1</c> = total,
    /// <c>3</c> = random occurrence.
    /// </summary>
    public required byte GatingMode { get; init; }

    /// <summary>Offset 32 (<c>Channel</c>).</summary>
    public required byte Channel { get; init; }

    /// <summary>Offset 33 (<c>ULTRA_ID</c>).</summary>
    public required ushort UltraId { get; init; }

    /// <summary>Offset 35: GMT offset, in hours.</summary>
    public required short TimeZone { get; init; }

    /// <summary>Offset 39: device clock, in seconds. See <see cref="ClockTime"/>.</summary>
    public required uint Seconds { get; init; }

    /// <summary>Offset 43: battery level.</summary>
    public required short BatteryLevel { get; init; }

    /// <summary>Offset 45: battery type.</summary>
    public required byte BatteryType { get; init; }

    /// <summary>Offset 46: <c>0</c> = stopped, <c>1</c> = started.</summary>
    public required byte ProgramState { get; init; }

    /// <summary>Offset 47 (<c>REMOTE</c>): whether the device sends its data to a remote.</summary>
    public required bool SendDataToRemote { get; init; }

    /// <summary>Offsets 48–51, unsigned, big-endian.</summary>
    public required uint IpAddress { get; init; }

    /// <summary>Offsets 52–54, three bytes, big-endian: the low 24 bits of the device MAC.</summary>
    public required uint DeviceMac { get; init; }

    /// <summary>
    /// Offsets 63–96, 34 bytes of ASCII text. <c>null</c> for the 66-byte
    /// layout, or when the field is empty or not printable ASCII.
    /// </summary>
    public string? GpsCoordinates { get; init; }

    /// <summary>Offset 97: device-type marker. <c>null</c> for the 66-byte layout.</summary>
    public byte? DeviceTypeMarker { get; init; }

    /// <summary>Offset 38: the transponder mode.</summary>
    public TransponderMode TransponderMode { get; init; }

    /// <summary>The device clock — <see cref="Seconds"/> resolved to a <see cref="DateTime"/>.</summary>
    public DateTime ClockTime => OutreachTime.ToDateTime(Seconds, 0);

    /// <summary><see cref="DeviceMac"/> as exactly 6 uppercase hex digits.</summary>
    public string FormatDeviceMac() => DeviceMac.ToString("X6", CultureInfo.InvariantCulture);

    /// <summary><see cref="IpAddress"/> as dotted decimal.</summary>
    public string FormatIpAddress() =>
        FormattableString.Invariant(
            $"{IpAddress >> 24 & 0xFF}.{IpAddress >> 16 & 0xFF}.{IpAddress >> 8 & 0xFF}.{IpAddress & 0xFF}");
}

/// <summary>
/// One reader's configuration — Reader 1 or Reader 2.
/// </summary>
public sealed record ReaderSettings
{
    /// <summary>
    /// Offsets 2/4/6/8 for Reader 1 and 10/12/14/16 for Reader 2, signed 16-bit little-endian.
    /// </summary>
    public required short Antenna1 { get; init; }
    public required short Antenna2 { get; init; }
    public required short Antenna3 { get; init; }
    public required short Antenna4 { get; init; }

    /// <summary>Transmit power.</summary>
    public required short Power { get; init; }
    /// <summary>
    /// Offset 23 for Reader 1, 25 for Reader 2.
    /// </summary>
    public required short Mode { get; init; }

    /// <summary>Whether antenna 4 is a backup antenna.</summary>
    public required bool Antenna4IsBackup { get; init; }

    /// <summary>The device's own read counter for this reader.</summary>
    public required uint ChipReadCount { get; init; }
}

/// <summary>
/// Byte 38 — the device's transponder mode. Not the same as byte 97
/// (<see cref="DeviceStatus.DeviceTypeMarker"/>).
/// </summary>
public enum TransponderMode : byte
{
    /// <summary>Byte 38 held a value other than a known mode.</summary>
    Unreported = 0,

    /// <summary>MT / active.</summary>
    Active = 16,

    /// <summary>RFID.</summary>
    Uhf = 17
}

/// <summary>Result of <see cref="DeviceStatusDecoder.TryDecode"/>.</summary>
public enum DeviceStatusDecodeStatus
{
    /// <summary>
    /// status is non-null only with this result; every other result leaves it null.
    /// </summary>
    Ok,

    /// <summary>Byte 0 was not <c>3</c>.</summary>
    NotADeviceStatusFrame,

    /// <summary>Not enough bytes for the fixed status block.</summary>
    FrameTooShort,

    /// <summary>
    /// Length byte was neither <see cref="DeviceStatusDecoder.LegacyLength"/> nor
    /// <see cref="DeviceStatusDecoder.CurrentLength"/>.
    /// </summary>
    UnsupportedRecordLength
}

/// <summary>
/// Decodes the fixed-size device-status block. Operates on the record frame
/// alone (<c>[0]</c> == record type, <c>[1]</c> == record length), not the
/// enclosing message envelope.
/// </summary>
public static class DeviceStatusDecoder
{
    /// <summary>Used when an empty string is sent in for Ultra ID.</summary>
    public const byte LegacyLength = 66;

    /// <summary>Used when a non-empty string is sent in for Ultra ID.</summary>
    public const byte CurrentLength = 101;

    /// <summary>
    /// Spans offsets 63 through 96. Byte 97 is read separately as the device-type marker.
    /// </summary>
    private const int GpsOffset = 63;
    private const int GpsCoordinateBytes = 34;

    public static DeviceStatusDecodeStatus TryDecode(ReadOnlySpan<byte> frame, out DeviceStatus? status)
    {
        status = null;
        if (frame.Length < 2)
            return DeviceStatusDecodeStatus.FrameTooShort;
        if (frame[0] != 3)
            return DeviceStatusDecodeStatus.NotADeviceStatusFrame;

        // Checked before any field read, so every fixed offset below lies inside the frame. With
        // 66 bytes, offsets 0–62 are readable, and the last read is the four-byte count at 59–62.
        var declaredLength = frame[1];
        if (declaredLength != LegacyLength && declaredLength != CurrentLength)
            return DeviceStatusDecodeStatus.UnsupportedRecordLength;
        // Extra bytes past the declared length are accepted and ignored; only a short frame is
        // refused.
        if (frame.Length < declaredLength)
            return DeviceStatusDecodeStatus.FrameTooShort;

        var reader1 = new ReaderSettings
        {
            Antenna1 = ReadInt16(frame, 2),
            Antenna2 = ReadInt16(frame, 4),
            Antenna3 = ReadInt16(frame, 6),
            Antenna4 = ReadInt16(frame, 8),
            Power = ReadInt16(frame, 19),
            Mode = ReadInt16(frame, 23),
            Antenna4IsBackup = frame[37] != 0,
            ChipReadCount = ReadUInt32(frame, 55)
        };

        // Byte 38 does two jobs. A known mode value (16 or 17) is the transponder mode. Any other
        // non-zero value sets Reader 2's backup-antenna flag, and zero clears it.
        var transponderByte = frame[38];
        var transponderMode = transponderByte switch
        {
            (byte)TransponderMode.Active => TransponderMode.Active,
            (byte)TransponderMode.Uhf => TransponderMode.Uhf,
            _ => TransponderMode.Unreported
        };
        // Reader 2 fields are interleaved with Reader 1's: antennas at 10–16, power 21, mode 25,
        // count 59. Reader 1's are at 2–8, 19, 23 and 55.
        var reader2 = new ReaderSettings
        {
            Antenna1 = ReadInt16(frame, 10),
            Antenna2 = ReadInt16(frame, 12),
            Antenna3 = ReadInt16(frame, 14),
            Antenna4 = ReadInt16(frame, 16),
            Power = ReadInt16(frame, 21),
            Mode = ReadInt16(frame, 25),
            Antenna4IsBackup = transponderByte != 0 && transponderMode == TransponderMode.Unreported,
            ChipReadCount = ReadUInt32(frame, 59)
        };

        // Both stay null for the 66-byte layout, because offsets 63–97 are beyond that frame.
        string? gpsCoordinates = null;
        byte? deviceTypeMarker = null;
        if (declaredLength == CurrentLength)
        {
            // Offsets 63–96. The bytes after the NUL are not inspected.
            gpsCoordinates = ReadAsciiToNull(frame.Slice(GpsOffset, GpsCoordinateBytes));
            deviceTypeMarker = frame[97];
        }

        status = new DeviceStatus
        {
            DeclaredLength = declaredLength,
            Reader1 = reader1,
            Reader2 = reader2,
            Beeper = frame[18],
            GatingInterval = ReadUInt32(frame, 27),
            GatingMode = frame[31],
            Channel = frame[32],
            UltraId = ReadUInt16(frame, 33),
            TimeZone = ReadInt16(frame, 35),
            Seconds = ReadUInt32(frame, 39),
            BatteryLevel = ReadInt16(frame, 43),
            BatteryType = frame[45],
            ProgramState = frame[46],
            SendDataToRemote = frame[47] != 0,
            IpAddress = (uint)frame[48] << 24 | (uint)frame[49] << 16 | (uint)frame[50] << 8 | frame[51],
            DeviceMac = (uint)frame[52] << 16 | (uint)frame[53] << 8 | frame[54],
            GpsCoordinates = gpsCoordinates,
            DeviceTypeMarker = deviceTypeMarker,
            TransponderMode = transponderMode
        };
        return DeviceStatusDecodeStatus.Ok;
    }

    /// <summary>
    /// Takes the text up to the first NUL and trims trailing whitespace.
    /// Returns <c>null</c> if those bytes are not printable ASCII, or if
    /// nothing is left.
    /// </summary>
    private static string? ReadAsciiToNull(ReadOnlySpan<byte> bytes)
    {
        // With no NUL, all 34 bytes are taken as text.
        var nul = bytes.IndexOf((byte)0);
        if (nul < 0)
            nul = bytes.Length;
        var trimmed = bytes[..nul];
        foreach (var b in trimmed)
        {
            // Any control or non-ASCII byte before the NUL rejects the whole field rather than
            // dropping the bad bytes.
            if (b is < 32 or > 126)
                return null;
        }

        // Trailing spaces are padding. A field of only spaces ends up empty and returns null.
        var text = Encoding.ASCII.GetString(trimmed).TrimEnd();
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// All integer helpers are little-endian. Each reads from offset onward and relies on the
    /// earlier length check for bounds.
    /// </summary>
    private static short ReadInt16(ReadOnlySpan<byte> frame, int offset) =>
        BinaryPrimitives.ReadInt16LittleEndian(frame.Slice(offset));

    private static ushort ReadUInt16(ReadOnlySpan<byte> frame, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(offset));

    private static uint ReadUInt32(ReadOnlySpan<byte> frame, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(offset));
}
