namespace Outreach.Local.Core.Discovery;

/// <summary>
/// A reader found on the local network, either by being told of it or by
/// listening to the point box broadcast.
///
/// <para>
/// <b>No serial number.</b> The only identity a box offers is its MAC, so that
/// is what <see cref="DeviceKey"/> is derived from.
/// </para>
/// </summary>
public sealed record DiscoveredReader(
    System.Net.IPAddress Address,
    string Model,
    string MacAddress)
{
    /// <summary>
    /// The six hex digit device key the dongle protocol reports as
    /// <c>dname</c>: the last six hex digits of the MAC, uppercase. That is
    /// why a reader discovered directly and one seen through dongle traffic
    /// can be matched by key rather than by address.
    /// </summary>
    public string DeviceKey
    {
        get
        {
            // Only colons are removed, so 00:1A:2B:63:00:D3 becomes 001A2B6300D3 and the key
            // 6300D3. If fewer than six characters remain, Substring throws.
            string mac = MacAddress.Replace(":", string.Empty);
            return mac.Substring(mac.Length - 6).ToUpperInvariant();
        }
    }
}
