using System.Drawing.Drawing2D;

namespace Outreach.Local.App;

/// <summary>
/// The dark bar across the top of the app: the logo on a white panel at the left, a red title
/// block beside it, and the version at the right.
/// </summary>
internal sealed class BrandHeader : Panel
{
    // The logo artwork's aspect ratio.
    private const int LogoAspectNumerator = 1181;
    /// <summary>
    /// 1181:321 is about 3.68:1. Logo width is the content height times this, so a 20px content
    /// height gives 73px.
    /// </summary>
    private const int LogoAspectDenominator = 321;

    // Loaded once and shared by every instance.
    private static readonly Image? Logo = LoadLogo();

    private readonly string _version;

    public BrandHeader()
    {
        // Double buffering stops the header flickering while it resizes.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Dock = DockStyle.Top;
        BackColor = Brand.Ink;
        // Set in logical units here, then rescaled to device units once the handle exists and the
        // DPI is known.
        Height = 36;
        // Read from the assembly, with the revision dropped.
        _version = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Height = this.LogicalToDeviceUnits(36);
    }

    private static Image? LoadLogo()
    {
        try
        {
            // Not disposed: GDI+ reads the image from its stream for as long as the image lives.
            var stream = typeof(BrandHeader).Assembly.GetManifestResourceStream("Outreach.Local.App.podium-logo.png");
            // A missing or unreadable resource gives null, and the paint falls back to text.
            return stream is null ? null : Image.FromStream(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        int pad = this.LogicalToDeviceUnits(4);
        int titleGap = this.LogicalToDeviceUnits(10);
        int inset = this.LogicalToDeviceUnits(6);
        int margin = this.LogicalToDeviceUnits(2);
        // The white panel spans the bar height less a 2px margin top and bottom. The logo is inset
        // 6px inside it.
        int logoHeight = Height - (margin * 2);
        int contentHeight = logoHeight - (inset * 2);
        int logoWidth = contentHeight * LogoAspectNumerator / LogoAspectDenominator;
        // The panel is 3 insets wider than the logo: 1.5 on each side.
        int panelWidth = logoWidth + (inset * 3);
        var logoPanel = new Rectangle(inset * 2, margin, panelWidth, logoHeight);

        using (var white = new SolidBrush(Brand.Paper))
        {
            graphics.FillRectangle(white, logoPanel);
        }
        if (Logo is not null)
        {
            graphics.DrawImage(Logo, new Rectangle(
                logoPanel.Left + inset + (inset / 2), logoPanel.Top + inset, logoWidth, contentHeight));
        }
        else
        {
            using var bold = new Font(Font, FontStyle.Bold);
            TextRenderer.DrawText(graphics, "RFID", bold, logoPanel, Brand.Ink,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }

        // The title in a red block right of the white panel, in a bold font half a point smaller
        // than the header's, floored at 1pt.
        using var titleFont = new Font(Font.FontFamily, Math.Max(1f, Font.Size - 0.5f), FontStyle.Bold);
        var titleSize = TextRenderer.MeasureText("GARVOTIX", titleFont);
        // The title box is centred using its height minus pad, and is then drawn with pad extra
        // height, so it sits centred.
        var titleBox = new Rectangle(logoPanel.Right + titleGap, (Height - titleSize.Height - pad) / 2,
            titleSize.Width + (pad * 3), titleSize.Height + pad);
        using (var red = new SolidBrush(Brand.Red))
        {
            graphics.FillRectangle(red, titleBox);
        }
        TextRenderer.DrawText(graphics, "GARVOTIX", titleFont, titleBox, Brand.OnInk,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        // Version right-aligned.
        if (_version.Length == 0)
        {
            return;
        }
        // The right inset is 14 logical units, matching the spacing on the left.
        var versionArea = new Rectangle(0, 0, Width - (titleGap + pad), Height);
        TextRenderer.DrawText(graphics, _version, Font, versionArea, Brand.OnInkMuted,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
