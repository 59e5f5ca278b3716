using System.Globalization;
using System.Text;

namespace Outreach.Local.Core.Export;

/// <summary>The presets that write their own file format, and the helpers they write with.</summary>
public static class PresetFormats
{
    public static IReadOnlyList<IExportPreset> All { get; } = new IExportPreset[]
    {
        new IpicoStkLitePreset(),
    };

    public static IExportPreset? ByName(string name)
        => All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A chip code as a number: read as hex when that base is chosen or the code holds a hex letter,
    /// otherwise as decimal. <c>null</c> when it does not parse.
    /// </summary>
    public static uint? NumericCode(string chipCode, ChipCodeBase codeBase)
    {
        ArgumentNullException.ThrowIfNull(chipCode);

        // A code with a hex letter is read as hex even when decimal is chosen. For example, "1A"
        // gives 26, while "26" gives 26 as decimal and 38 as hex.
        if (chipCode.Any(c => c is (>= 'a' and <= 'f') or (>= 'A' and <= 'F')) || codeBase == ChipCodeBase.Hex)
        {
            // HexNumber takes no "0x" prefix, so "0x1A" gives null.
            return uint.TryParse(chipCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)
                ? hex : null;
        }

        // A negative value, or one above uint.MaxValue, does not parse and gives null.
        return uint.TryParse(chipCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dec)
            ? dec : null;
    }

    /// <summary>
    /// Every read the preset accepts, one a line, with the count of those it cannot take - returned
    /// rather than dropped silently.
    /// </summary>
    public static string Format(
        IExportPreset preset, IEnumerable<ExportRead> reads, ChipCodeBase codeBase, out int skipped)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(reads);

        var body = new StringBuilder();
        skipped = 0;

        foreach (var read in reads)
        {
            if (!preset.CanWrite(read)) { skipped++; continue; }
            // Every line, the last included, ends in CRLF.
            body.Append(preset.Write(read, codeBase)).Append(ExportFormatter.LineEnding);
        }

        return body.ToString();
    }
}
