using System.Buffers.Binary;
using Outreach.Protocol.Framing;

namespace Outreach.Protocol.Records;

/// <summary>
/// Decodes the two chip-read record layouts the reader produces: a frame starting <c>02h</c>
/// with 28 data bytes (UHF) or 30 data bytes (Echo ACTIVE).
/// </summary>
public static class ChipReadDecoder
{
    /// <summary>Ordinary UHF: a 32-bit code.</summary>
    public const byte UhfDataLength = 28;

    /// <summary>Echo ACTIVE: a 48-bit code.</summary>
    public const byte EchoActiveDataLength = 30;

    /// <summary>
    /// Needs frame[0] = 02h, frame[1] = 28 or 30, and at least that many data bytes plus three.
    /// </summary>
    public static ChipReadStatus TryDecode(ReadOnlySpan<byte> frame, out ChipRead read)
    {
        read = default;

        if (frame.Length < 2)
            return ChipReadStatus.FrameTooShort;

        if (frame[0] != OutreachFramer.Stx)
            return ChipReadStatus.NotAChipReadFrame;

        // The length byte alone picks the layout: 28 means a 4-byte code, 30 a 6-byte code.
        var (kind, codeLength) = frame[1] switch
        {
            UhfDataLength => (ChipCodeKind.Uhf, 4),
            EchoActiveDataLength => (ChipCodeKind.EchoActive, ChipCodes.EchoActiveLength),
            _ => (default(ChipCodeKind), 0),
        };

        if (codeLength == 0)
            return ChipReadStatus.UnsupportedRecordLength;

        // 02 | length | data | lrc — the trailing LRC is deliberately not verified.
        if (frame.Length < frame[1] + 3)
            return ChipReadStatus.FrameTooShort;

        // Data layout: reader, record (4), code (4 or 6), seconds (4), ms (2), MAC (3), channel,
        // reader time (8), antenna.
        var offset = 2;

        // Counted: 1+4+4+4+2+3+1+8+1 = 28 bytes, or 30 with a 6-byte code, matching the length
        // checks above.
        var readerNo = frame[offset++];
        var recordNo = BinaryPrimitives.ReadUInt32LittleEndian(frame[offset..]);
        offset += 4;

        // A UHF code reads little-endian like the other integer fields. An Echo ACTIVE code is
        // six bytes kept in read order, most significant byte first.
        ulong chipCode;

        if (kind == ChipCodeKind.Uhf)
            chipCode = BinaryPrimitives.ReadUInt32LittleEndian(frame[offset..]);
        else
        {
            chipCode = 0;

            // Shifting a byte at a time leaves the first frame byte most significant, the order
            // FormatChipCode reverses.
            for (var i = 0; i < codeLength; i++)
                chipCode = chipCode << 8 | frame[offset + i];
        }

        offset += codeLength;

        var seconds = BinaryPrimitives.ReadUInt32LittleEndian(frame[offset..]);
        offset += 4;

        var milliseconds = BinaryPrimitives.ReadUInt16LittleEndian(frame[offset..]);
        offset += 2;

        // The MAC is three bytes, most significant first.
        var deviceMac = ((uint)frame[offset] << 16) | ((uint)frame[offset + 1] << 8) | frame[offset + 2];
        offset += 3;

        var channelId = frame[offset++];
        // Unlike the other integers, the reader time is read big-endian.
        var readerTime = BinaryPrimitives.ReadUInt64BigEndian(frame[offset..]);
        offset += 8;

        // Last data byte; the LRC that follows is never read.
        var antennaNo = frame[offset];

        read = new ChipRead
        {
            ReaderNo = readerNo,
            RecordNo = recordNo,
            CodeKind = kind,
            ChipCode = chipCode,
            Seconds = seconds,
            Milliseconds = milliseconds,
            DeviceMac = deviceMac,
            ChannelId = channelId,
            AntennaNo = antennaNo,
            ReaderTime = readerTime,
        };

        return ChipReadStatus.Ok;
    }
}
