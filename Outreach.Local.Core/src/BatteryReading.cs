using System;

namespace Outreach.Local.Core;

/// <summary>
/// The battery value a reader reports is either a real percentage or a battery voltage, depending on the
/// reader. This class converts it to a percentage in one place, so that every consumer reads the same reader
/// in the same way.</summary>
public static class BatteryReading
{
    /// <summary>At or below this the pack is flat.</summary>
    public const int FlatVolts = 23;
    /// <summary>At or above this the pack is full.</summary>
    public const int FullVolts = 29;

    /// <summary>Voltage → percentage, linear between <see cref="FlatVolts"/> and <see cref="FullVolts"/>.</summary>
    public static int PercentFromVolts(int volts)
    {
        // Zero and negative voltages also land here, so the result never goes below 0.
        if (volts <= FlatVolts) return 0;
        if (volts >= FullVolts) return 100;
        // Integer volts give five steps: 24→17, 25→33, 26→50, 27→67, 28→83 (for example,
        // (26−23)×100/6 = 50).
        return (int) Math.Round((volts - FlatVolts) * 100.0 / (FullVolts - FlatVolts));
    }

    /// <summary>A received battery value for a reader that may carry voltage. The result is <c>null</c> when a
    /// voltage reader sent none (0 or less), the value itself when it is a percentage, and the conversion when
    /// it is a voltage.</summary>
    public static int? PercentFor(int reported, bool isVolts)
        => !isVolts ? reported : reported <= 0 ? null : PercentFromVolts(reported);

    /// <summary>Whether a reader of this battery type sends a battery <i>voltage</i> rather than a percentage.</summary>
    public static bool IsVolts(int batteryType) => batteryType == 0;

    /// <summary>Whether a box family sends a battery <i>voltage</i> rather than a percentage.</summary>
    public static bool IsVolts(BoxFamily family) => family == BoxFamily.Ultra;
}
