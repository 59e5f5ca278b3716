using System.Net;
using Outreach.Local.Core.Discovery;

namespace Outreach.Local.Core.Transport;

/// <summary>
/// What a connection string names: a serial port, a Bluetooth LE address or a network host.
/// </summary>
public static class Transports
{
    /// <summary>
    /// What the string names, decided on its shape and nothing else.
    /// </summary>
    public static TransportKind Of(string? address)
    {
        // Null, empty or blank is Unknown rather than an error.
        if (string.IsNullOrWhiteSpace(address)) { return TransportKind.Unknown; }

        // Every test below sees the trimmed value, so padding does not change the answer.
        var value = address.Trim();
        // Serial is tested first because a port name such as COM3 would also pass the host-name
        // test and be reported as Network.
        if (SerialTransports.LooksLikePortName(value)) { return TransportKind.Usb; }
        if (BleTransports.LooksLikeAddress(value)) { return TransportKind.Bluetooth; }

        // "Looks like an address" is decided on shape, not on resolution.
        return IPAddress.TryParse(value, out _) || LooksLikeHostName(value)
            ? TransportKind.Network
            : TransportKind.Unknown;
    }

    /// <summary>
    /// What the string names, with a serial port told apart by the kind discovery reported for it.
    /// </summary>
    public static TransportKind Of(string? address, SerialPortKind portKind) =>
        Of(address) switch
        {
            TransportKind.Usb => portKind switch
            {
                SerialPortKind.UsbSerial => TransportKind.Usb,
                SerialPortKind.Bluetooth => TransportKind.Bluetooth,
                _ => TransportKind.Usb,
            },
            var kind => kind,
        };

    /// <summary>The one-word form, for places that show a connection's route.</summary>
    public static string Describe(TransportKind kind) => kind switch
    {
        TransportKind.Network => "LAN",
        TransportKind.Usb => "USB",
        TransportKind.Bluetooth => "Bluetooth",
        TransportKind.Remote => "4G via server",
        _ => string.Empty,
    };

    /// <summary>A name that could be a DNS name: letters, digits, hyphen, dot, underscore, no spaces.</summary>
    private static bool LooksLikeHostName(string value) =>
        value.Length > 0
        && !value.Contains(' ', StringComparison.Ordinal)
        && value.All(character => char.IsLetterOrDigit(character)
            || character is '-' or '.' or '_');
}
