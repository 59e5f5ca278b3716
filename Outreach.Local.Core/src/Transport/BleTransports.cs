namespace Outreach.Local.Core.Transport;

/// <summary>
/// How a Bluetooth LE address is turned into a transport.
/// </summary>
public static class BleTransports
{
    /// <summary>
    /// Recognises a Bluetooth LE address (<c>XX:XX:XX:XX:XX:XX</c> hexadecimal), the way a serial-port
    /// name is recognised by <see cref="SerialTransports.LooksLikePortName"/>.
    /// </summary>
    public static bool LooksLikeAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) { return false; }

        // Whitespace round the whole string is allowed, but the separator must be ':' and there
        // must be exactly six groups of two hex digits in either case: "01:23:45:67:89:ab" passes,
        // "01-23-45-67-89-ab" and "1:23:45:67:89:ab" do not.
        var pairs = value.Trim().Split(':');
        return pairs.Length == 6 && pairs.All(p => p.Length == 2 && p.All(char.IsAsciiHexDigit));
    }

    /// <summary>The registered Bluetooth LE transport factory, or <c>null</c>.</summary>
    public static Func<string, IReaderTransport>? Factory { get; set; }

    /// <summary>Whether this build can open a Bluetooth LE transport at all.</summary>
    public static bool Available => Factory is not null;

    /// <summary>Open a transport to the reader at <paramref name="address"/>.</summary>
    /// <exception cref="PlatformNotSupportedException">
    /// This build has no registered Bluetooth LE implementation.
    /// </exception>
    public static IReaderTransport Open(string address) =>
        (Factory ?? throw new PlatformNotSupportedException(
            $"'{address}' is a Bluetooth address and this build cannot open one. Bluetooth to a box is "
            + "the phone's job; a desktop reaches a reader over the network or a dongle on a serial port.")).Invoke(address);
}
