using System.Text;

using System.Globalization;

namespace Outreach.Local.Core.Export;

/// <summary>
/// Renders reads into text, driven by templates.
///
/// <para>
/// A template is an ordinary string. Anything not between braces is copied
/// through untouched, so a template can carry headers, separators and the
/// names of people without any markup to escape. A token between braces is
/// replaced with the read being rendered:
/// </para>
///
/// <code>
/// {time:dd/MM/yyyy HH:mm:ss}   01/08/2026 15:09:34
/// {elapsed:hms}                1:39:32
/// {device}                     6300D3
/// </code>
///
/// <para>
/// The text after the colon is a <em>format specification</em>, not a literal
/// to echo back out. For <c>time</c> and <c>received</c> it is passed straight
/// to the date/time formatter; for <c>elapsed</c> it selects a variant of the
/// value (see the individual tokens in <see cref="Tokens"/>).
/// Specifications may therefore contain colons, which is what makes
/// <c>{time:HH:mm:ss}</c> possible.
/// </para>
///
/// <para>
/// Two braces together render one brace, so a template can always carry a
/// literal one. A token that is not recognised is left exactly as it is
/// written, which makes a typo visible in the output instead of silently
/// swallowed.
/// </para>
///
/// <para>
/// Everything here is invariant culture. An export must look identical on an
/// English laptop and a Dutch one, and the day culture leaks in it shows up
/// Monday morning as a file the timing system will not read.
/// </para>
/// </summary>
public static class ExportFormatter
{
    /// <summary>
    /// The timestamp used when a template does not supply one. ISO-style
    /// ordering survives a string sort, which matters the day someone
    /// concatenates two exports.
    /// </summary>
    public const string DefaultTimeFormat = "HH:mm:ss.fff";

    /// <summary>Every token the formatter understands, with what it produces.</summary>
    public static IReadOnlyDictionary<string, string> Tokens { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["chip"] = "Transponder code, as the reader formatted it",
        ["time"] = "Crossing time on the reader's clock. Takes a format, e.g. {time:HH:mm:ss.fff}",
        ["elapsed"] = "Time since the start. Needs a start time; takes hms, seconds or ms",
        ["received"] = "When this machine received the read. Takes a format",
        ["point"] = "Timing point the box was bound to when the read arrived",
        ["device"] = "Six hex digit device key of the box",
        ["record"] = "The reader's own record number, or 0 when unknown",
        ["loop"] = "Loop or channel identifier",
        ["rssi"] = "Peak signal strength",
        ["rewind"] = "1 when the read only ever arrived by replay, otherwise 0",
    };

    /// <summary>
    /// Tokens in <paramref name="template"/> that the formatter does not
    /// recognise, in order of first appearance and without duplicates. Empty
    /// when the template is clean.
    /// </summary>
    /// <remarks>
    /// An unknown token is <em>left in the output</em> rather than rejected,
    /// so a typo shows up in the export instead of silently vanishing. That
    /// makes the export safe, but it does mean a misspelt <c>{devcie}</c> is
    /// quietly written into the file - so the view calls this and says so.
    /// </remarks>
    public static IReadOnlyList<string> UnknownTokens(string template)
    {
        ArgumentNullException.ThrowIfNull(template);
        List<string> found = new();
        // This walks the template with the same rules as Format, so the names it reports are
        // exactly the tokens Format leaves in place. Change one scanner and the other must follow.
        // A misspelling repeated in another case, such as {Devcie} and {devcie}, is reported once,
        // under its first spelling.
        foreach ((string name, _) in EnumerateTokens(template))
            if (!Tokens.ContainsKey(name) && !found.Contains(name, StringComparer.OrdinalIgnoreCase))
                found.Add(name);
        return found;
    }

    /// <summary>
    /// Renders <paramref name="template"/> against one read.
    /// </summary>
    /// <param name="start">
    /// The start of the timing, in the reader's clock. Anchoring <c>elapsed</c>
    /// on the earliest read means a rewound buffer would produce nonsense, and
    /// the start genuinely is settable after the event.
    /// </param>
    /// <param name="codeBase">
    /// The base the read is rendered in - what the chip column actually reads.
    /// </param>
    /// <remarks>
    /// The code is held verbatim at ingestion, so the base a read was
    /// <em>decoded</em> in is converted to the requested one, with
    /// <see cref="ChipCodeBase.Hex"/> as the default.
    ///
    /// Something that is not a number in the requested base is written as it
    /// came: silently writing garbage is how the wrong name ends up on a medal.
    /// </remarks>
    public static string Format(string template, ExportRead read, DateTime? start = null, ChipCodeBase codeBase = ChipCodeBase.Hex)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(read);

        StringBuilder result = new(template.Length + 32);
        int i = 0;
        while (i < template.Length)
        {
            char c = template[i];

            // {{ and }} are how a template says one brace.
            if ((c is '{' or '}') && i + 1 < template.Length && template[i + 1] == c)
            {
                result.Append(c);
                i += 2;
                continue;
            }

            if (c != '{')
            {
                result.Append(c);
                i++;
                continue;
            }

            // The first closing brace ends the token, so a specification can never contain one. A
            // lone closing brace outside a token never reaches here, because the branch above
            // copies it as text.
            int end = template.IndexOf('}', i + 1);
            if (end < 0)
            {
                // An unterminated brace is copied verbatim. Dropping it would
                // be a quieter way of getting the same wrong answer.
                result.Append(template, i, template.Length - i);
                break;
            }

            (string name, string? argument) = Split(template[(i + 1)..end]);
            // Only the first colon separates name from specification. {time:HH:mm:ss} gives the
            // name time and the specification HH:mm:ss.
            string? value;
            try { value = Render(name, argument, read, start, codeBase); }
            catch (FormatException) { value = null; }

            // An unknown token, or a time format the formatter refuses, is left in place so the
            // mistake is visible in the output rather than quietly swallowed.
            result.Append(value ?? template.Substring(i, end + 1 - i));
            i = end + 1;
        }

        return result.ToString();
    }

    /// <summary>
    /// Renders a whole stream of reads: the header once, every line, the footer
    /// once. The header is omitted entirely when it is empty.
    /// </summary>
    public static string Format(ExportTemplate template, IEnumerable<ExportRead> reads, DateTime? start = null, ChipCodeBase codeBase = ChipCodeBase.Hex)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(reads);

        StringBuilder result = new();
        // Header and footer are written as they stand, not rendered. Tokens and doubled braces in
        // them reach the output unchanged.
        if (!string.IsNullOrEmpty(template.Header))
            result.Append(template.Header).Append(LineEnding);

        foreach (ExportRead read in reads)
            result.Append(Format(template.Line, read, start, codeBase)).Append(LineEnding);

        if (!string.IsNullOrEmpty(template.Footer))
            result.Append(template.Footer).Append(LineEnding);

        return result.ToString();
    }

    /// <summary>
    /// A fixed CRLF rather than Environment.NewLine, so a file built on any platform has the same
    /// bytes.
    /// </summary>
    public const string LineEnding = "\r\n";

    /// <summary>
    /// The transponder code as text, in the base the caller rendered it in.
    ///
    /// When the stored base already is the output base the stored string is
    /// returned as it is. Otherwise the code is reparsed, and the digits
    /// themselves are kept when they do not parse: the tag is what scores.
    /// </summary>
    private static string ChipText(string chipCode, ChipCodeBase? storedBase, ChipCodeBase outputBase)
    {
        // ASCII tap-puck text is what it is; no renumbering applies.
        if (storedBase == ChipCodeBase.Ascii)
            return chipCode;

        // With matching bases the stored digits go out untouched, keeping any leading zeros and
        // letter case the reader used.
        if (storedBase == outputBase)
            return chipCode;

        // A read whose stored base is unknown is parsed in the output base.
        uint? value = PresetFormats.NumericCode(chipCode, storedBase ?? outputBase);
        if (value is null)
            return chipCode;

        // Hex output is uppercase with no padding: decimal 255 becomes FF, and 000123 becomes 7B.
        // When the stored base was unknown the code already parsed as hex, so its own digits are
        // returned.
        return outputBase switch
        {
            ChipCodeBase.Decimal => value.Value.ToString(CultureInfo.InvariantCulture),
            _ => storedBase.HasValue ? value.Value.ToString("X", CultureInfo.InvariantCulture) : chipCode,
        };
    }

    static (string Name, string? Argument) Split(string token)
    {
        int colon = token.IndexOf(':');
        return colon < 0 ? (token, null) : (token[..colon], token[(colon + 1)..]);
    }

    /// <summary>
    /// Names match case-insensitively, like the Tokens dictionary. A name added to Tokens but not
    /// here renders as unknown and stays in the line, while UnknownTokens does not warn about it.
    /// </summary>
    static string? Render(string name, string? argument, ExportRead read, DateTime? start, ChipCodeBase codeBase) => name.ToLowerInvariant() switch
    {
        "chip" => ChipText(read.ChipCode, read.CodeBase, codeBase),

        "time" => read.ReadTime.ToString(string.IsNullOrEmpty(argument) ? DefaultTimeFormat : argument, CultureInfo.InvariantCulture),

        "elapsed" => Elapsed(read.ReadTime, start, argument),

        "received" => read.ReceivedUtc.ToString(string.IsNullOrEmpty(argument) ? DefaultTimeFormat : argument, CultureInfo.InvariantCulture),

        "point" => read.TimingPoint ?? string.Empty,

        "device" => read.DeviceMac,

        "record" => read.RecordNumber.ToString(CultureInfo.InvariantCulture),

        "loop" => read.Loop.ToString(CultureInfo.InvariantCulture),

        "rssi" => read.Rssi.ToString(CultureInfo.InvariantCulture),

        "rewind" => read.IsRewind ? "1" : "0",

        _ => null,
    };

    /// <summary>
    /// Elapsed time from <paramref name="start"/> to a read, rendered per the
    /// given format (see <see cref="Tokens"/>).
    ///
    /// <para>
    /// A read taken before the start is negative rather than clamped to zero.
    /// Bunching both together hides the one mistake - a start set to the wrong
    /// side of zero - that this token is most likely to be exposing.
    /// </para>
    /// </summary>
    static string Elapsed(DateTime readTime, DateTime? start, string? argument)
    {
        if (start is null)
            return string.Empty;

        // The sign is split off and the rest formatted from the magnitude, since the components of
        // a negative span each carry a minus. A read 90.5 seconds before the start renders as
        // -0:01:30.500.
        TimeSpan ago = readTime - start.Value;
        string sign = ago < TimeSpan.Zero ? "-" : string.Empty;
        TimeSpan magnitude = ago.Duration();

        // The specification is case-insensitive, and an unrecognised one, or none, falls through
        // to the default. Hours come from TotalHours, so they run past 24: 25 hours is
        // 25:00:00.000. hms and ms truncate rather than round, so 1:39:32.999 is 1:39:32 under
        // hms.
        return (argument ?? string.Empty).ToLowerInvariant() switch
        {
            "seconds" => sign + magnitude.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture),
            "ms" => sign + ((long)magnitude.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
            "hms" => FormattableString.Invariant($"{sign}{(int)magnitude.TotalHours}:{magnitude.Minutes:00}:{magnitude.Seconds:00}"),

            // h:mm:ss.fff - the default.
            _ => FormattableString.Invariant($"{sign}{(int)magnitude.TotalHours}:{magnitude.Minutes:00}:{magnitude.Seconds:00}.{magnitude.Milliseconds:000}"),
        };
    }

    static IEnumerable<(string Name, string? Argument)> EnumerateTokens(string template)
    {
        int i = 0;
        while (i < template.Length)
        {
            char c = template[i];
            if (c is '{' or '}' && i + 1 < template.Length && template[i + 1] == c) { i += 2; continue; }
            if (c != '{') { i++; continue; }
            int close = template.IndexOf('}', i + 1);
            // An unterminated brace ends the scan unreported, matching Format, which copies it
            // through as text.
            if (close < 0) yield break;
            yield return Split(template[(i + 1)..close]);
            i = close + 1;
        }
    }
}
