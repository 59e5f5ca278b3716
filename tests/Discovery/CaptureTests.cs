/*
 * Writes raw capture blocks and reads them back, both from a file and from a memory stream. It
 * also checks that a capture cut short yields only its whole blocks, and that input which is not a
 * capture is refused.
 */
using System.Text;
using Outreach.Local.Core.Capture;
using Xunit;

namespace Outreach.Tests.Discovery;

public class CaptureTests
{
    [Fact]
    public void A_capture_file_reads_back_block_by_block()
    {
        var before = DateTimeOffset.UtcNow.AddSeconds(-1);
        string path;
        // The writer is given a name with the plain extension, but the path it ends with has the
        // compressed extension (checked below).
        using (var writer = new RawCaptureWriter(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + RawCaptureWriter.PlainExtension)))
        {
            writer.Write("V=87\r\n"u8);
            // An empty block is written, but it does not come back as a block.
            writer.Write([]);
            writer.Write("M=001A2B6300D3\r\n"u8);
            // The path is taken before the writer is disposed; the file is read only after
            // disposal, once everything has been written out.
            path = writer.Path;
        }

        using var file = File.OpenRead(path);
        var blocks = RawCaptureReader.Read(file).ToList();

        Assert.EndsWith(RawCaptureWriter.CompressedExtension, path);
        Assert.Equal(["V=87\r\n", "M=001A2B6300D3\r\n"], blocks.Select(b => Encoding.ASCII.GetString(b.Bytes)));
        Assert.All(blocks, b => Assert.InRange(b.ReceivedUtc, before, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void A_plain_capture_cut_mid_block_gives_its_whole_blocks()
    {
        var stream = new MemoryStream();
        using (var writer = new RawCaptureWriter(stream))
        {
            writer.Write("V=87\r\n"u8);
            writer.Write("R=A\r\n"u8);
        }

        // Dropping the last two bytes cuts the second block short, so only the first block's bytes
        // come back.
        var cut = new MemoryStream(stream.ToArray(), 0, (int)stream.Length - 2);

        Assert.Equal("V=87\r\n"u8.ToArray(), RawCaptureReader.ReadAllBytes(cut));
    }

    [Fact]
    public void A_file_that_is_no_capture_is_refused()
    {
        // ToList forces the lazy reader to run, so plain text with no capture format throws here.
        Assert.Throws<InvalidDataException>(() => RawCaptureReader.Read(new MemoryStream("V=87\r\nR=A\r\n"u8.ToArray())).ToList());
    }
}
