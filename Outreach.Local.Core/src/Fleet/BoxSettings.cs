using Outreach.Protocol.Local;

namespace Outreach.Local.Core.Fleet;

/// <summary>
/// The settings a box reports, and how each one is written.
///
/// ReadOnly here means the box reports the value and nothing here writes it.
///
/// The beeper (33) and forward-to-server (46) are written only through the
/// settings block, for every known firmware.
/// </summary>
public static class BoxSettings
{
    /// <summary>
    /// Settings EchoActive accepts only through the settings block.
    /// </summary>
    private static readonly byte[] EchoBlockWrites = [33, 46];

    /// <summary>
    /// The settings a legacy box is written through the settings block.
    /// </summary>
    private static readonly byte[] LegacyBlockWrites =
    [
        33, 46, 31, 29, 30, 24, 25, 38, 39,
        12, 13, 14, 15, 16, 17, 18, 19, 20
    ];

    /// <summary>
    /// The settings a legacy box takes as their own request.
    /// </summary>
    private static readonly byte[] LegacyDirectWrites =
    [
        1, 2, 48, 49, 3, 4, 5, 6, 9, 26, 27, 34, 35, 36, 37, 40, 41, 42, 43, 44
    ];

    /// <summary>
    /// A Joey has no setter at all for the reader IPs.
    /// </summary>
    private static readonly byte[] JoeyHasNoDirectSetterFor = [26, 27];

    /// <summary>
    /// Settings written as ASCII digits when sent as their own request. Only the Direct route reads
    /// this list, so a code here that routes through the block is never sent as digits.
    /// </summary>
    private static readonly byte[] DirectTakesAsciiDigits = [3, 24, 25, 30, 35, 37];
    /// <summary>
    /// Settings for which the box must be stopped before it takes them as their own request.
    /// </summary>
    private static readonly byte[] DirectNeedsIdle = [2, 3, 4, 5, 6, 9, 26, 27, 41, 48, 49, 34, 42, 43, 44];
    /// <summary>
    /// Inside the settings block only the antenna bytes (12 to 19) and the gating mode (29) need
    /// the box stopped. The other block settings can be written while it runs.
    /// </summary>
    private static readonly byte[] BlockNeedsIdle = [12, 13, 14, 15, 16, 17, 18, 19, 29];

    /// <summary>
    /// All known settings, in page order and grouped by section.
    /// </summary>
    public static IReadOnlyList<BoxSettingDefinition> Known { get; } =
    [
        new(1,  "Talks to remote server",             BoxSettingKind.Switch,  "Server"),
        new(2,  "4G server 1",                        BoxSettingKind.Address, "Server"),
        new(3,  "4G server port",                     BoxSettingKind.Word,    "Server"),
        new(4,  "APN name",                           BoxSettingKind.String,  "Server"),
        new(5,  "APN user",                           BoxSettingKind.String,  "Server"),
        new(6,  "APN password",                       BoxSettingKind.String,  "Server"),
        new(9,  "Output type",                        BoxSettingKind.Byte,    "Server"),
        new(46, "Forward reads to server",            BoxSettingKind.Switch,  "Server"),
        new(48, "4G server 2",                        BoxSettingKind.Address, "Server"),
        new(49, "4G server 3",                        BoxSettingKind.Address, "Server"),

        new(12, "Reader 1 antenna 1",                 BoxSettingKind.Byte,    "Antennas"),
        new(13, "Reader 1 antenna 2",                 BoxSettingKind.Byte,    "Antennas"),
        new(14, "Reader 1 antenna 3",                 BoxSettingKind.Byte,    "Antennas"),
        new(15, "Reader 1 antenna 4",                 BoxSettingKind.Byte,    "Antennas"),
        new(16, "Reader 2 antenna 1",                 BoxSettingKind.Byte,    "Antennas"),
        new(17, "Reader 2 antenna 2",                 BoxSettingKind.Byte,    "Antennas"),
        new(18, "Reader 2 antenna 3",                 BoxSettingKind.Byte,    "Antennas"),
        new(19, "Reader 2 antenna 4",                 BoxSettingKind.Byte,    "Antennas"),
        new(38, "Reader 1 antenna 4 is backup",       BoxSettingKind.Switch,  "Antennas"),
        new(39, "Reader 2 antenna 4 is backup",       BoxSettingKind.Switch,  "Antennas"),

        new(20, "Reader 1 mode",                      BoxSettingKind.Byte,    "Reader"),
        new(21, "Reader 2 mode",                      BoxSettingKind.Byte,    "Reader"),
        new(22, "Reader 1 session",                   BoxSettingKind.Byte,    "Reader"),
        new(23, "Reader 2 session",                   BoxSettingKind.Byte,    "Reader"),
        new(24, "Reader 1 power",                     BoxSettingKind.Word,    "Reader"),
        new(25, "Reader 2 power",                     BoxSettingKind.Word,    "Reader"),
        new(26, "Reader 1 IP",                        BoxSettingKind.Address, "Reader"),
        new(27, "Reader 2 IP",                        BoxSettingKind.Address, "Reader"),

        new(29, "Gating mode",                        BoxSettingKind.Byte,    "Reading"),
        new(30, "Gating interval",                    BoxSettingKind.Word,    "Reading"),
        new(31, "Channel",                            BoxSettingKind.Byte,    "Reading"),
        new(33, "Beeper",                             BoxSettingKind.Switch,  "Reading"),
        new(34, "Set time from GPS",                  BoxSettingKind.Switch,  "Reading"),
        new(35, "Time zone",                          BoxSettingKind.Byte,    "Reading"),
        new(36, "Send data only on request",          BoxSettingKind.Switch,  "Reading"),
        new(37, "Box number",                         BoxSettingKind.Byte,    "Reading"),
        new(40, "Beep on first sighting",             BoxSettingKind.Switch,  "Reading"),

        new(42, "Gateway",                            BoxSettingKind.Address, "Network"),
        new(43, "DNS",                                BoxSettingKind.Address, "Network"),
        new(44, "Box IP address",                     BoxSettingKind.Address, "Network"),
        new(41, "LAN server",                         BoxSettingKind.String,  "Network"),

        new(50, "GPS position",                       BoxSettingKind.Text,    "Position")
    ];

    /// <summary>
    /// False for every route but Direct, even for a listed code.
    /// </summary>
    public static bool TakesAsciiDigits(byte code, BoxSettingRoute route) =>
        route == BoxSettingRoute.Direct && Array.IndexOf(DirectTakesAsciiDigits, code) >= 0;

    /// <summary>
    /// Whether the box has to be stopped before this setting is written
    /// along the given route.
    /// </summary>
    public static bool NeedsBoxStopped(byte code, BoxSettingRoute route)
    {
        // ReadOnly, and any other route, never needs a stop, since nothing is written.
        return route switch
        {
            BoxSettingRoute.SettingsBlock => Array.IndexOf(BlockNeedsIdle, code) >= 0,

            BoxSettingRoute.Direct => Array.IndexOf(DirectNeedsIdle, code) >= 0,

            _ => false
        };
    }

    /// <summary>
    /// Which request a setting is written with: inside the settings block,
    /// as its own request, or not at all.
    /// </summary>
    public static BoxSettingRoute RouteFor(ReaderFirmware firmware, byte code,
        BoxFamily family = BoxFamily.Unknown)
    {
        // Every firmware but EchoActive, Unknown included, selects the legacy block list. Unknown
        // is then ruled out just below.
        var block = firmware is ReaderFirmware.Echo ? EchoBlockWrites : LegacyBlockWrites;

        // With firmware Unknown nothing goes through the block. The block lists hold neither 26
        // nor 27, so checking the block before the Joey rule does not change the Joey result.
        if (firmware != ReaderFirmware.Unknown && Array.IndexOf(block, code) >= 0)
        {
            return BoxSettingRoute.SettingsBlock;
        }

        // A Joey has no direct setter for the reader IPs.
        if (family == BoxFamily.Joey && Array.IndexOf(JoeyHasNoDirectSetterFor, code) >= 0)
            return BoxSettingRoute.ReadOnly;

        // Only LegacyCollector has direct writes. For example, code 1 on EchoActive ends as
        // ReadOnly.
        var direct = firmware == ReaderFirmware.Legacy ? LegacyDirectWrites : Array.Empty<byte>();
        return Array.IndexOf(direct, code) >= 0 ? BoxSettingRoute.Direct : BoxSettingRoute.ReadOnly;
    }

    /// <summary>
    /// Says, in the box's words, why one of its settings cannot be changed
    /// here.
    /// </summary>
    public static string ReasonReadOnly(ReaderFirmware firmware, byte code,
        BoxFamily family = BoxFamily.Unknown)
    {
        // Checked first, so it outranks the firmware.
        if (family == BoxFamily.Joey && Array.IndexOf(JoeyHasNoDirectSetterFor, code) >= 0)
            return "A Joey has no setter for the reader IPs. Set them on the reader itself.";

        // For EchoActive, codes in the legacy block list get their own wording, because that
        // firmware parses them and discards them. Every other firmware falls to the generic
        // message.
        return firmware switch
        {
            ReaderFirmware.Unknown => "Ask the box for its settings first.",

            ReaderFirmware.Echo => Array.IndexOf(LegacyBlockWrites, code) >= 0
                ? "EchoActive parses this and discards it. Set it on the box's own screen."
                : "EchoActive has no setter for this. Set it on the box's own screen.",

            _ => "Nothing writes this setting; it is shown because the box reports it."
        };
    }

    /// <summary>
    /// Codes missing from Known get a hex label, so code 10 shows as "Setting 0x0A".
    /// </summary>
    public static string LabelFor(byte code) =>
        Known.FirstOrDefault(s => s.Code == code)?.Label ?? $"Setting 0x{code:X2}";

    /// <summary>
    /// Null for a code missing from Known.
    /// </summary>
    public static BoxSettingDefinition? Definition(byte code) =>
        Known.FirstOrDefault(s => s.Code == code);
}
