/*
 * Names the transport an address uses, in plain words; a blank address gives null.
 */
using Outreach.Local.Core.Transport;

namespace Outreach.Local.Core.Push;

public static class HelpTransport
{
    public static string? Describe(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        // This check runs before the Bluetooth one, so a serial match wins; any address matching
        // neither counts as the network.
        if (SerialTransports.LooksLikePortName(address))
        {
            return "the USB dongle";
        }

        return BleTransports.LooksLikeAddress(address) ? "Bluetooth" : "the network";
    }
}
