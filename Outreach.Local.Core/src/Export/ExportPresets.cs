/*
 * Holds the built-in export formats as static read-only templates, each with a name, a line
 * pattern and sometimes a header. Fields go in braces, with an optional format after a colon.
 * ExportFormatStore.All lists these before saved formats, skipping any a saved format of the same
 * name shadows.
 */
namespace Outreach.Local.Core.Export;

/// <summary>Formats that ship with the console and show in the format list.</summary>
public static class ExportPresets
{
    public static ExportTemplate ChipAndTime { get; } = new(
        "Chip and time", "{chip},{time:HH:mm:ss.fff}", BuiltIn: true);

    /// <summary>
    /// This is the only preset with a header line; its columns follow the pattern's order.
    /// </summary>
    public static ExportTemplate FullCsv { get; } = new(
        "Full CSV", "{chip},{time:yyyy-MM-dd HH:mm:ss.fff},{point},{device},{record},{loop},{rssi},{rewind}",
        Header: "chip,time,timing_point,device,record,loop,rssi,rewind", BuiltIn: true);

    public static ExportTemplate WithTimingPoint { get; } = new(
        "Chip, time and timing point", "{chip},{time:HH:mm:ss.fff},{point}", BuiltIn: true);

    public static ExportTemplate ChipAndDateTime { get; } = new(
        "Chip and full date and time", "{chip},{time:yyyy-MM-dd HH:mm:ss.fff}", BuiltIn: true);

    public static ExportTemplate ChipAndElapsed { get; } = new(
        "Chip and elapsed from start", "{chip},{elapsed}", BuiltIn: true);

    public static ExportTemplate ElapsedAndClock { get; } = new(
        "Chip, elapsed and clock time", "{chip},{elapsed},{time:HH:mm:ss.fff},{point}", BuiltIn: true);

    /// <summary>
    /// The pattern separates fields with tab characters, not commas.
    /// </summary>
    public static ExportTemplate TabSeparated { get; } = new(
        "Tab separated", "{chip}\t{time:HH:mm:ss.fff}\t{point}", BuiltIn: true);

    /// <summary>
    /// The list's order decides the format list's order, not declaration order, so ChipAndTime is
    /// the first entry here. ExportFormatStore.Default falls back to the first entry when nothing
    /// is shadowed.
    /// </summary>
    public static IReadOnlyList<ExportTemplate> All { get; } = new[]
    {
        ChipAndTime,
        ChipAndDateTime,
        ChipAndElapsed,
        ElapsedAndClock,
        WithTimingPoint,
        FullCsv,
        TabSeparated,
    };
}
