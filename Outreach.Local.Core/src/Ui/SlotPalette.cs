namespace Outreach.Local.Core.Ui;

/// <summary>The colours a slot is drawn in.</summary>
public static class SlotPalette
{
    /// <summary>A slot is collecting.</summary>
    public static readonly Ink Collecting = new(0x2E, 0x7D, 0x32);

    /// <summary>A slot is not collecting: red.</summary>
    public static readonly Ink NotCollecting = new(0xC6, 0x28, 0x28);

    /// <summary>White, for the chip name drawn on a filled diamond.</summary>
    public static readonly Ink OnColour = new(0xFF, 0xFF, 0xFF);

    /// <summary>Grey: nothing has been said about the slot.</summary>
    public static readonly Ink Unsaid = new(0x60, 0x60, 0x60);
}
