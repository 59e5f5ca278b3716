// Stand-in for WinForms members that the .NET Framework 4.8 reference lists and Mono's own
// System.Windows.Forms lacks. The window is built against Mono's implementation, so the calls bind
// to these extension methods instead.
namespace System.Windows.Forms;

/// <summary>
/// Control.LogicalToDeviceUnits for Mono. Mono's WinForms lays every window out at 96 dpi and does
/// not scale per monitor, so a logical unit is one device pixel.
/// </summary>
public static class ControlScaling
{
    /// <summary>A length given at 96 dpi, in the control's device pixels.</summary>
    public static int LogicalToDeviceUnits(this Control control, int value) => value;

    /// <summary>A size given at 96 dpi, in the control's device pixels.</summary>
    public static Size LogicalToDeviceUnits(this Control control, Size value)
        => new(control.LogicalToDeviceUnits(value.Width), control.LogicalToDeviceUnits(value.Height));
}
