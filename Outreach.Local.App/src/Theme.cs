namespace Outreach.Local.App;

/// <summary>
/// Brand palette for the desktop app.
/// </summary>
internal static class Brand
{
    // Block colours: the top bar and the tab bar are both Ink; Red is the title block and the
    // rule under the active tab.
    internal static readonly Color Ink = Color.FromArgb(34, 30, 31);
    /// <summary>
    /// Red and RedDark are a pair, darker for pressed or hover states where used.
    /// </summary>
    internal static readonly Color Red = Color.FromArgb(193, 39, 46);
    internal static readonly Color RedDark = Color.FromArgb(154, 29, 34);
    internal static readonly Color Paper = Color.White;
    internal static readonly Color Mist = Color.FromArgb(245, 246, 248);
    internal static readonly Color Line = Color.FromArgb(201, 204, 209);
    internal static readonly Color LineSoft = Color.FromArgb(232, 234, 237);
    internal static readonly Color Muted = Color.FromArgb(92, 100, 112);

    // Text that sits on Ink.
    internal static readonly Color OnInk = Color.White;
    internal static readonly Color OnInkMuted = Color.FromArgb(160, 160, 162);

    // Status colours.
    internal static readonly Color Green = Color.FromArgb(46, 125, 50);
    internal static readonly Color GreenDark = Color.FromArgb(27, 94, 32);
}

/// <summary>Base form that adopts the brand palette in OnLoad.</summary>
public class BrandForm : Form
{
    /// <summary>A size given at 96 dpi, scaled to this window's dpi.</summary>
    protected int Px(int at96Dpi) => this.LogicalToDeviceUnits(at96Dpi);

    /// <summary>
    /// The theme is applied after base OnLoad, so controls added in a subclass constructor already
    /// exist.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.Apply(this);
    }
}

/// <summary>
/// Puts the brand palette on a window: paper ground, ink text, and flat buttons lined in the rule
/// colour. Buttons already styled flat keep the colours they were given.
/// </summary>
internal static class Theme
{
    /// <summary>Styles the control and everything inside it.</summary>
    public static void Apply(Control root)
    {
        if (root is Form form)
        {
            form.BackColor = Brand.Paper;
            form.ForeColor = Brand.Ink;
        }

        foreach (Control control in root.Controls)
        {
            if (control is Button { FlatStyle: FlatStyle.Standard } button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = Brand.Paper;
                button.ForeColor = Brand.Ink;
                button.FlatAppearance.BorderColor = Brand.Line;
            }

            Apply(control);
        }
    }

    /// <summary>The one button a window leads with: red, with white text.</summary>
    public static void Primary(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Brand.Red;
        button.ForeColor = Brand.OnInk;
        button.FlatAppearance.BorderColor = Brand.RedDark;
    }
}
