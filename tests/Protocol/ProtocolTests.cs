/*
 * Builds binary frames and text lines by hand and checks the framer, the chip-read and
 * device-status decoders, and the local text parsers, then the settings-block, ack and set-time
 * writers. The two helpers place each field at a fixed byte offset, and the expected values in the
 * tests follow from those bytes.
 */
using System.Text;
using Outreach.Protocol;
using Outreach.Protocol.Downlink;
using Outreach.Protocol.Framing;
using Outreach.Protocol.Local;
using Outreach.Protocol.Records;
using Xunit;

namespace Outreach.Tests.Protocol;

public class ProtocolTests
{
    /// <summary>A 28-byte UHF chip-read frame: reader 1, record 7, chip 123456, MAC 0A0B0C.</summary>
    private static byte[] UhfChipRead()
    {
        // Byte 0 is 0x02 and byte 1 the length; bytes 2 to 29 hold the record, and ETX sits at
        // byte 30.
        var frame = new byte[31];
        frame[0] = 0x02;
        frame[1] = ChipReadDecoder.UhfDataLength;
        frame[2] = 1;
        BitConverter.GetBytes(7u).CopyTo(frame, 3);
        BitConverter.GetBytes(123456u).CopyTo(frame, 7);
        // 100 seconds at offset 11 and 250 ms at offset 15 decode to 1 Jan 1980 00:01:40.250.
        BitConverter.GetBytes(100u).CopyTo(frame, 11);
        BitConverter.GetBytes((ushort)250).CopyTo(frame, 15);
        // Bytes 17 to 19 become the MAC text 0A0B0C.
        frame[17] = 0x0A; frame[18] = 0x0B; frame[19] = 0x0C;
        frame[29] = 4;
        frame[30] = OutreachFramer.Etx;
        return frame;
    }

    private static byte[] DeviceStatusFrame(byte length)
    {
        var frame = new byte[length];
        // Byte 0 is 3, byte 1 is the length, byte 18 the beeper (2), offset 43 the battery (85),
        // and bytes 52 to 54 the MAC 123456.
        frame[0] = 3;
        frame[1] = length;
        frame[18] = 2;
        BitConverter.GetBytes((short)85).CopyTo(frame, 43);
        frame[38] = 17;
        frame[52] = 0x12; frame[53] = 0x34; frame[54] = 0x56;
        // GPS text is only placed in the longer, current-length record, so the 66-byte record
        // decodes with no coordinates.
        if (length == DeviceStatusDecoder.CurrentLength)
            Encoding.ASCII.GetBytes("51.5,-0.1").CopyTo(frame, 63);
        return frame;
    }

    [Fact]
    public void FrameScan_cuts_junk_then_a_chip_read_then_waits_for_more()
    {
        var chip = UhfChipRead();
        // Two junk bytes ('A', 'B') come first, then the full chip frame, then just the start and
        // length bytes of another frame.
        var stream = new byte[] { 0x41, 0x42 }.Concat(chip).Concat(new byte[] { 0x02, 28 }).ToArray();

        Assert.Equal(FrameScan.Junk(2), OutreachFramer.Scan(stream));
        Assert.Equal(FrameScan.Found(OutreachFrameKind.ChipRead, 31), OutreachFramer.Scan(stream.AsSpan(2)));
        // At offset 33 only the two trailing bytes remain, so the scan waits for more.
        Assert.Equal(FrameScan.Incomplete, OutreachFramer.Scan(stream.AsSpan(33)));

        // A six-byte status frame: kind 3, length 6, ending in CR LF.
        var status = new byte[] { 0x03, 6, 0x55, 0x03, 0x0D, 0x0A };
        Assert.Equal(FrameScan.Found(OutreachFrameKind.DeviceStatus, 6), OutreachFramer.Scan(status));
    }

    [Fact]
    public void ChipRead_decodes_a_uhf_record()
    {
        Assert.Equal(ChipReadStatus.Ok, ChipReadDecoder.TryDecode(UhfChipRead(), out var read));

        Assert.Equal(ChipCodeKind.Uhf, read.CodeKind);
        Assert.Equal(7u, read.RecordNo);
        // The chip code is shown as the decimal number 123456.
        Assert.Equal("123456", read.FormatChipCode());
        Assert.Equal("0A0B0C", read.FormatDeviceMac());
        Assert.Equal(new DateTime(1980, 1, 1, 0, 1, 40, 250), read.ReadTime);
        Assert.Equal(4, read.AntennaNo);
    }

    [Fact]
    public void Decoders_refuse_short_and_foreign_frames()
    {
        // Twenty bytes are too short for a chip read.
        Assert.Equal(ChipReadStatus.FrameTooShort, ChipReadDecoder.TryDecode(UhfChipRead().AsSpan(0, 20), out _));
        Assert.Equal(ChipReadStatus.NotAChipReadFrame, ChipReadDecoder.TryDecode(DeviceStatusFrame(66), out _));
        var odd = UhfChipRead();
        // A length byte of 29 is not a supported chip-record length.
        odd[1] = 29;
        Assert.Equal(ChipReadStatus.UnsupportedRecordLength, ChipReadDecoder.TryDecode(odd, out _));

        // When the decode fails, the out value is null.
        Assert.Equal(DeviceStatusDecodeStatus.FrameTooShort, DeviceStatusDecoder.TryDecode(DeviceStatusFrame(66).AsSpan(0, 40), out var none));
        Assert.Null(none);
        Assert.Equal(DeviceStatusDecodeStatus.NotADeviceStatusFrame, DeviceStatusDecoder.TryDecode(UhfChipRead(), out _));
        // Seventy is neither of the two status lengths that decode (66 and 101).
        Assert.Equal(DeviceStatusDecodeStatus.UnsupportedRecordLength, DeviceStatusDecoder.TryDecode(new byte[] { 3, 70, 0 }, out _));

        // The three text failures are too few fields, a non-number where a number is expected, and
        // a line with only CR LF.
        Assert.Equal(LocalChipReadStatus.WrongFieldCount, LocalChipReadParser.TryParse("1,2,3\r\n"u8, out _));
        Assert.Equal(LocalChipReadStatus.MalformedField, LocalChipReadParser.TryParse("1,X,100,1000,1,-60,0,1,9,0,0,5"u8, out _));
        Assert.Equal(LocalChipReadStatus.EmptyLine, LocalChipReadParser.TryParse("\r\n"u8, out _));
    }

    [Fact]
    public void DeviceStatus_decodes_both_record_lengths()
    {
        Assert.Equal(DeviceStatusDecodeStatus.Ok, DeviceStatusDecoder.TryDecode(DeviceStatusFrame(66), out var legacy));
        Assert.Equal(85, legacy!.BatteryLevel);
        Assert.Equal("123456", legacy.FormatDeviceMac());
        Assert.Equal(TransponderMode.Uhf, legacy.TransponderMode);
        Assert.Null(legacy.GpsCoordinates);

        Assert.Equal(DeviceStatusDecodeStatus.Ok, DeviceStatusDecoder.TryDecode(DeviceStatusFrame(101), out var current));
        Assert.Equal("51.5,-0.1", current!.GpsCoordinates);
        Assert.Equal((byte)2, current.Beeper);
    }

    [Fact]
    public void Dongle_tagged_line_gives_the_device_key_and_payload()
    {
        // The key is the last three bytes of the tagged MAC, without colons; the tag is the whole
        // text before '|'.
        Assert.True(DongleTaggedLine.TrySplit("00:1A:2B:3C:4D:5E|V=85"u8, out var key, out var tag, out var payload));
        Assert.Equal("3C4D5E", key);
        Assert.Equal("00:1A:2B:3C:4D:5E", tag);
        Assert.Equal("V=85", Encoding.ASCII.GetString(payload.ToArray()));

        // A tag that is not a MAC still splits, with an empty key.
        Assert.True(DongleTaggedLine.TrySplit("link3|R=U"u8, out key, out _));
        Assert.Equal(string.Empty, key);
        Assert.False(DongleTaggedLine.TrySplit("hello|x"u8, out _, out _));
        Assert.True(DongleTaggedLine.IsDongleBanner("DONGLE 001A2B3C4D5E\r\n"u8));
    }

    [Fact]
    public void Local_chip_read_line_parses_every_field()
    {
        // The 100 and 250 give the same 1980-based time as the binary frame; the 00000000000a1b2c
        // gives source MAC 0A1B2C.
        var line = "42,ABC123,100,250,2,-61,1,1,77,00000000000a1b2c,0,9001\r\n"u8;

        Assert.Equal(LocalChipReadStatus.Ok, LocalChipReadParser.TryParse(line, out var read));
        Assert.Equal(42u, read.RecordNo);
        Assert.Equal("ABC123", read.ChipCode);
        Assert.Equal(new DateTime(1980, 1, 1, 0, 1, 40, 250), read.ReadTime);
        Assert.True(read.IsRewind);
        Assert.True(read.IsUhf);
        Assert.Equal("0A1B2C", read.SourceMac);
        Assert.Equal(9001u, read.LogId);
    }

    [Fact]
    public void Local_status_and_settings_responses_parse()
    {
        Assert.True(LocalStatusParser.TryParseBattery("V=85\r\n"u8, out var percent));
        Assert.Equal(85, percent);
        // A trailing % makes the battery line fail.
        Assert.False(LocalStatusParser.TryParseBattery("V=85%"u8, out _));

        // A trailing CR LF and NUL are accepted after the mode letter.
        Assert.True(LocalStatusParser.TryParseReaderMode("R=U\r\n\0"u8, out var mode));
        Assert.Equal(ReaderMode.Uhf, mode);
        Assert.False(LocalStatusParser.TryParseReaderMode("R=X"u8, out _));

        // After L=M the slaves are separated by commas and their fields by colons; the second
        // slave's empty battery becomes null.
        Assert.True(LocalStatusParser.TryParseRelay("L=M,0A0B0C:-62:80:A:1:0:0,D0E0F0:-70:\r\n"u8, out var relay));
        Assert.Equal(2, relay.Slaves.Count);
        Assert.Equal(ReaderMode.Active, relay.Slaves[0].Mode);
        Assert.Equal(true, relay.Slaves[0].Reading);
        Assert.Equal(false, relay.Slaves[0].BeeperOn);
        Assert.Null(relay.Slaves[1].BatteryPercent);
        // A battery of 101 makes the relay line fail.
        Assert.False(LocalStatusParser.TryParseRelay("L=M,0A0B0C:-62:101"u8, out _));

        Assert.True(LocalResponseParser.TryParseReadingStatus("S=10\r\n"u8, out var reading));
        Assert.Equal(new ReadingStatus(true, false), reading);
        // Single-digit hour, minute and second are accepted; 31 Feb is refused.
        Assert.True(LocalResponseParser.TryParseTime("9:5:0 31-12-2024\r\n"u8, out var rtc));
        Assert.Equal(new DateTime(2024, 12, 31, 9, 5, 0), rtc);
        Assert.False(LocalResponseParser.TryParseTime("9:5:0 31-02-2024"u8, out _));

        // The setting is 'U', then the code byte 44, then the text "10" and CR LF.
        Assert.True(LocalSettingsParser.TryParseSetting(new byte[] { (byte)'U', 44, (byte)'1', (byte)'0', 13, 10 }, out var code, out var value));
        Assert.Equal(44, code);
        Assert.Equal("10", value);
        Assert.Equal(ReaderFirmware.Legacy, LocalSettingsParser.IdentifyFirmware(new byte[] { 1, 12 }));
        Assert.Equal(ReaderFirmware.Echo, LocalSettingsParser.IdentifyFirmware(new byte[] { 1, 2 }));
    }

    [Fact]
    public void Settings_block_and_ack_are_framed()
    {
        // The block starts with 3, 0 and its total length of 20 bytes. The gating interval of 300
        // is written as 0x01 0x2C (256 + 44), and each rewind number ends in CR. The block ends
        // with 3, CR, LF.
        var block = new SettingsBlockBuilder().SetBeeper(1).SetGatingInterval(300).StartReading().Rewind(5, 12).Build();
        Assert.Equal(
            new byte[] { 3, 0, 20, SettingsCommand.Beeper, 1, SettingsCommand.GatingInterval, 1, 0x2C, SettingsCommand.StartReading,
                SettingsCommand.RewindRemote, 0, 0, (byte)'5', 13, (byte)'1', (byte)'2', 13, 3, 13, 10 },
            block);
        // A builder with nothing set gives the keepalive block.
        Assert.Equal(SettingsBlockBuilder.Keepalive.ToArray(), new SettingsBlockBuilder().Build());

        var ack = new byte[OutreachAck.StandardLength];
        Assert.True(OutreachAck.TryWrite(ack, 42, out var written));
        // The ack is OK, the number padded to seven digits, then CR LF.
        Assert.Equal("OK0000042\r\n", Encoding.ASCII.GetString(ack, 0, written));
        // A five-byte buffer is too small, so nothing is written and written is 0.
        Assert.False(OutreachAck.TryWrite(new byte[5], 42, out written));
        Assert.Equal(0, written);

        var setTime = new byte[LocalCommand.SetTimeLength];
        Assert.True(LocalCommand.TryWriteSetTime(setTime, new DateTime(2024, 12, 31, 9, 5, 0), out _));
        Assert.Equal("t 09:05:00 31-12-2024", Encoding.ASCII.GetString(setTime));
    }
}
