namespace Outreach.Local.Core.Discovery;

/// <summary>
/// A box as a dongle sees it: one reader behind an adapter, rather than one
/// box that happens to be reading over its own network hardware.
///
/// <para>
/// This is what makes a combo box with both radios in it - two readers on one
/// physical unit - renderable at all. Discovery and <see cref="DiscoveredReader"/>
/// see only the host, because the host is what is on the network; the dongle
/// protocol is what tells it it actually holds two.
/// </para>
///
/// <para>
/// Deduping dongle and discovery results is keyed on <see cref="DeviceKey"/>,
/// which a plain box shows on both sides: discovery has the mac, the dongle
/// frame has its last six hex digits. A combo box has two keys (one per
/// reader), so a combo is the place this matching is weakest.
/// </para>
/// </summary>
public sealed record DongleBox(string DeviceKey, int? BatteryPercent, Outreach.Protocol.Local.ReaderMode? Mode);
