namespace Outreach.Local.App;

/// <summary>
/// Tab bar on Ink: the selected tab's label in white with a Red rule under it, the others muted.
/// Withheld tabs are drawn muted and cannot be selected. Painting does not depend on the system
/// Visual Styles, so the style holds on every Windows version.
/// </summary>
internal sealed class BrandTabControl : TabControl
{
    // Height of the rule under the selected tab, at 96 dpi.
    private const int UnderlineHeight = 3;

    // Tabs that are shown but cannot be selected.
    public HashSet<TabPage> Withheld { get; } = [];

    public BrandTabControl()
    {
        // UserPaint hands all drawing to OnPaint; ResizeRedraw repaints the whole bar when it
        // resizes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        SizeMode = TabSizeMode.Fixed;
        // Fixed size mode makes every tab the same width, so labels longer than 118 px get
        // clipped.
        ItemSize = new Size(118, 30);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // ItemSize is in device pixels, so it is scaled once the handle exists.
        ItemSize = this.LogicalToDeviceUnits(new Size(118, 30));
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        // Also repaint on a programmatic selection.
        Invalidate();
    }

    protected override void OnSelecting(TabControlCancelEventArgs e)
    {
        if (e.TabPage is not null && Withheld.Contains(e.TabPage))
        {
            // Cancelling the selection stops a withheld tab being chosen by click or keyboard.
            e.Cancel = true;
            return;
        }
        base.OnSelecting(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(Brand.Paper);

        // The strip above the page area is filled with Ink.
        int tabBarHeight = Math.Max(DisplayRectangle.Top, 0);
        using (var ink = new SolidBrush(Brand.Ink))
        {
            graphics.FillRectangle(ink, 0, 0, Width, tabBarHeight);
        }
        if (TabCount == 0)
        {
            return;
        }

        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int underlineHeight = this.LogicalToDeviceUnits(UnderlineHeight);
        for (int i = 0; i < TabCount; i++)
        {
            var rect = GetTabRect(i);
            bool selected = i == SelectedIndex;
            // Withheld wins over selected, so a withheld tab that is selected in code gets no
            // underline.
            bool withheld = Withheld.Contains(TabPages[i]);
            TextRenderer.DrawText(graphics, TabPages[i].Text, Font, rect,
                withheld ? Brand.Muted : selected ? Brand.OnInk : Brand.OnInkMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix);
            if (selected && !withheld)
            {
                using var accent = new SolidBrush(Brand.Red);
                graphics.FillRectangle(accent, rect.Left, rect.Bottom - underlineHeight, rect.Width, underlineHeight);
            }
        }
    }
}
