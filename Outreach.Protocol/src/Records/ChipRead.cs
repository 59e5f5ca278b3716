using System.Globalization;

namespace Outreach.Protocol.Records;

/// <remarks>All of <see cref="ChipCode"/> as stored: every spare bit is 0.</remarks>
public readonly record struct ChipRead
{
    public byte ReaderNo { get; init; }

    public uint RecordNo { get; init; }

    public ChipCodeKind CodeKind { get; init; }

    public ulong ChipCode { get; init; }

    public uint Seconds { get; init; }

    public ushort Milliseconds { get; init; }

    public uint DeviceMac { get; init; }

    public byte ChannelId { get; init; }

    public byte AntennaNo { get; init; }

    public ulong ReaderTime { get; init; }

    /// <summary>The local read time.</summary>
    public DateTime ReadTime => OutreachTime.ToDateTime(Seconds, Milliseconds);

    /// <summary>
    /// Pads to at least six hex digits; the MAC is three bytes, so it is exactly six.
    /// </summary>
    public string FormatDeviceMac() => DeviceMac.ToString("X6", CultureInfo.InvariantCulture);

    /// <remarks>
    /// An Echo ACTIVE code is six ASCII bytes, big-endian.
    /// </remarks>
    public string FormatChipCode()
    {
        if (CodeKind == ChipCodeKind.Uhf)
            return ChipCode.ToString(CultureInfo.InvariantCulture);

        // Takes the low 48 bits, most significant byte first, one byte per character.
        Span<char> chars = stackalloc char[ChipCodes.EchoActiveLength];

        for (var i = 0; i < ChipCodes.EchoActiveLength; i++)
            chars[i] = (char)(byte)(ChipCode >> (8 * (ChipCodes.EchoActiveLength - 1 - i)));

        return chars.ToString();
    }
}
