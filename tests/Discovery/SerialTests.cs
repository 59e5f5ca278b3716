/*
 * Runs serial code over socat pseudo-terminals in place of real ports. It covers dongle probing
 * with a talking port and with a silent one, and opening a box through the registered serial
 * transport, including a check of how port names and host names are told apart.
 */
using System.Text;
using Outreach.Local.Core.Discovery;
using Outreach.Local.Core.Transport;
using Outreach.Local.Desktop;
using Outreach.Protocol.Local;
using Xunit;

namespace Outreach.Tests.Discovery;

public class SerialTests
{
    [Fact]
    public async Task A_dongle_on_a_pseudo_terminal_is_found_with_its_battery_and_boxes()
    {
        using var dongle = new Socat();

        var probe = SerialDongleDiscovery.ProbeAsync(dongle.Port, TimeSpan.FromSeconds(1));
        // The lines are written again every 200 ms until the probe finishes, so they are on the
        // port whenever the probe is listening.
        while (!probe.IsCompleted)
        {
            // The untagged V=87 is the dongle's battery; the tagged lines give box 6300D3 mode A
            // and battery 64.
            dongle.Write("V=87\r\n001A2B6300D3|R=A\r\n001A2B6300D3|V=64\r\n");
            await Task.Delay(200);
        }

        var found = await probe;
        Assert.NotNull(found);
        Assert.Equal(87, found!.BatteryPercent);
        Assert.Equal(new DongleBox("6300D3", 64, ReaderMode.Active), Assert.Single(found.Boxes));
    }

    [Fact]
    public async Task A_silent_port_is_no_dongle()
    {
        using var silent = new Socat();

        // With nothing written for 500 ms, the probe returns null.
        Assert.Null(await SerialDongleDiscovery.ProbeAsync(silent.Port, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task A_box_is_opened_through_the_registered_serial_transport()
    {
        using var box = new Socat();
        // Factory is static, and the Open call below goes through it.
        SerialTransports.Factory = name => new SerialPortTransport(name);
        Assert.Equal(TransportKind.Usb, Transports.Of("COM3"));
        // A host name that begins with com is a network host, not a port.
        Assert.Equal(TransportKind.Network, Transports.Of("Company-finish"));

        await using var transport = SerialTransports.Open(box.Port);
        await transport.ConnectAsync(CancellationToken.None);
        await transport.WriteAsync(Encoding.ASCII.GetBytes("R?"), CancellationToken.None);
        // What the transport wrote comes out of the other end of the pseudo-terminal.
        Assert.Equal("R?", box.Read(2));

        box.Write("V=87\r\n");
        var buffer = new byte[6];
        var read = 0;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // ReadAsync can return fewer bytes than asked for, so reading goes on until all six
        // arrive; the 5 s token stops a hang.
        while (read < buffer.Length)
            read += await transport.ReadAsync(buffer.AsMemory(read), timeout.Token);
        Assert.Equal("V=87\r\n", Encoding.ASCII.GetString(buffer));
    }
}
