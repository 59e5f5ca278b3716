using System.Text;

using System.Globalization;
namespace Outreach.Local.Core.Export;

/// <summary>
/// The iPico STK Lite raw datastream, for scoring packages that import iPico files.
///
/// <para>
/// Every line is exactly 38 characters, with no delimiters:
/// </para>
/// <list type="bullet">
/// <item><description>2 characters: <c>aa</c></description></item>
/// <item><description>2 characters: the loop, in hex</description></item>
/// <item><description>12 characters: the tag id, in hex</description></item>
/// <item><description>4 characters: channel counters</description></item>
/// <item><description>14 characters: <c>yyMMddHHmmss</c> and the hundredths in hex</description></item>
/// <item><description>2 characters: checksum</description></item>
/// <item><description>2 characters: trailer (<c>FS</c>)</description></item>
/// </list>
/// </summary>
public sealed class IpicoStkLitePreset : IExportPreset
{
    const string Trailer = "FS";

    const string ChannelCounters = "0001";

    public string Name => "iPico STK Lite";

    public string Description =>
        "38 character iPico raw datastream, for scoring packages that import iPico files. "
        + "iPico always writes the tag in hex. Set the base below to whatever your boxes are "
        + "producing -- decimal, normally.";

    /// <summary>The tag field holds any UHF code, or a six-character one of another kind.</summary>
    public bool CanWrite(ExportRead read) => read.IsUhf || read.ChipCode.Length == 6;

    /// <summary>
    /// Writes one read as a 38 character iPico line.
    /// </summary>
    /// <remarks>
    /// iPico always writes the tag in hex whatever the box's own base is, so a
    /// UHF code given in <paramref name="codeBase"/> is renumbered here rather
    /// than written as its digits.
    /// </remarks>
    public string Write(ExportRead read, ChipCodeBase codeBase)
    {
        ArgumentNullException.ThrowIfNull(read);

        // Holds the 32 characters between the aa prefix and the checksum: loop 2, tag 12, counters
        // 4, time 14.
        StringBuilder line = new(36);

        // The cast keeps only the low byte, so the field is always two digits. Loop 1 is 01, and
        // loop 300 is 2c.
        line.Append(((byte)read.Loop).ToString("x2", CultureInfo.InvariantCulture));
        line.Append(TagId(read, codeBase));
        line.Append(ChannelCounters);
        // Milliseconds become hundredths before going to hex: 340 ms is 34, written 22. The field
        // ends between 00 and 63.
        line.Append(DateTimeField(read.ReadTime));

        // The checksum is the low byte of the sum of the preceding characters.
        int sum = 0;
        // The sum covers those 32 characters only, not the aa prefix.
        foreach (char ch in line.ToString())
            sum += (byte)ch;

        return "aa" + line + (sum & 0xFF).ToString("x2", CultureInfo.InvariantCulture) + Trailer;
    }

    /// <summary>
    /// The tag id in hex.
    /// </summary>
    /// <remarks>
    /// A UHF code is read as a number in <paramref name="codeBase"/> (zero when
    /// it does not parse) and written as eight hex digits, zero-filled on the
    /// left to twelve. Any other code is written as the hex of its characters.
    /// </remarks>
    static string TagId(ExportRead read, ChipCodeBase codeBase)
    {
        if (!read.IsUhf)
        {
            // Each character as two lowercase hex digits.
            StringBuilder code = new(12);
            // Two digits per character, so the twelve-digit field takes a six-character code.
            foreach (char c in read.ChipCode)
                code.Append(((byte)c).ToString("x2", CultureInfo.InvariantCulture));
            return code.ToString();
        }

        uint value = PresetFormats.NumericCode(read.ChipCode, codeBase) ?? 0;
        // A uint needs at most eight hex digits, so the left four of the twelve are always zero.
        // Decimal 255 gives 0000000000ff.
        return value.ToString("x8", CultureInfo.InvariantCulture).PadLeft(12, '0');
    }

    /// <summary>
    /// <c>yyMMddHHmmss</c> on the reader's clock, followed by the hundredths of a
    /// second as two hex digits.
    /// </summary>
    static string DateTimeField(DateTime when)
        => when.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture)
           + (when.Millisecond / 10).ToString("x2", CultureInfo.InvariantCulture);
}
