using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Outreach.Local.Core.Transport;

namespace Outreach.Local.App;

/// <summary>Line icons marking a phone's route in the device list.</summary>
internal static class TransportIcons
{
    /// <summary>
    /// Icons are drawn at 22px but designed at 16px, so Draw scales every shape by 22/16 = 1.375.
    /// </summary>
    private const int Size = 22;
    private const float DesignSize = 16f; // the icons are designed on a 16px grid

    private static readonly Color NetworkColour = Color.FromArgb(46, 125, 50);
    private static readonly Color UsbColour = Color.FromArgb(239, 108, 0);
    private static readonly Color BluetoothColour = Color.FromArgb(0, 130, 252); // brand blue
    private static readonly Color RemoteColour = Color.FromArgb(106, 27, 154);

    /// <summary>
    /// Holds one bitmap per kind, including null for kinds without an icon, so each icon is drawn
    /// at most once.
    /// </summary>
    private static readonly Dictionary<TransportKind, Bitmap> Cache = new();
    private static Bitmap? _relay;

    /// <summary>The icon for a transport, or null for an unreachable device.</summary>
    public static Bitmap? For(TransportKind kind) => Cache.TryGetValue(kind, out var bmp)
        ? bmp
        : Cache[kind] = kind switch
        {
            TransportKind.Network => Draw(DrawNetwork, NetworkColour),
            TransportKind.Usb => Draw(DrawUsb, UsbColour),
            TransportKind.Bluetooth => Draw(DrawBluetooth, BluetoothColour),
            TransportKind.Remote => Draw(DrawRemote, RemoteColour),
            _ => null,
        };

    /// <summary>A "network → Bluetooth" relay, drawn by concatenating both icons.</summary>
    public static Bitmap Relay()
    {
        // The relay bitmap is built once and the same instance is returned on every later call.
        if (_relay is not null) return _relay;
        // Twice as wide as one icon: network in the left half, Bluetooth in the right.
        var bmp = new Bitmap(Size * 2, Size);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        // Both kinds have drawing cases in For, so these lookups never return null.
        g.DrawImageUnscaled(For(TransportKind.Network)!, 0, 0);
        g.DrawImageUnscaled(For(TransportKind.Bluetooth)!, Size, 0);
        _relay = bmp;
        return bmp;
    }

    /// <summary>
    /// Returns a bitmap the caller keeps; the pen, brush and graphics are disposed here.
    /// </summary>
    private static Bitmap Draw(Action<Graphics, Pen, Brush> paint, Color colour)
    {
        var bmp = new Bitmap(Size, Size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        // Coordinates in the paint routines are in 16px design units, scaled up here.
        g.ScaleTransform(Size / DesignSize, Size / DesignSize);
        using var pen = new Pen(colour, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var brush = new SolidBrush(colour);
        paint(g, pen, brush);
        return bmp;
    }

    // Three nodes on a branched bus.
    private static void DrawNetwork(Graphics g, Pen pen, Brush brush)
    {
        g.DrawLine(pen, 3, 8, 13, 8);
        g.DrawLine(pen, 8, 4, 8, 8);
        g.DrawLine(pen, 3, 8, 3, 11);
        g.DrawLine(pen, 13, 8, 13, 11);
        g.FillRectangle(brush, 5.5f, 1f, 5f, 3.5f);
        g.FillRectangle(brush, 1f, 11f, 4.5f, 3.5f);
        g.FillRectangle(brush, 10.5f, 11f, 4.5f, 3.5f);
    }

    // A USB trident: stem with an arrowhead and a base ball, a square-tipped and a round-tipped branch.
    private static void DrawUsb(Graphics g, Pen pen, Brush brush)
    {
        var left = new PointF(3.9f, 5.4f);
        var right = new PointF(12.1f, 6.9f);
        g.DrawLine(pen, 8, 3.2f, 8, 13);
        g.DrawLine(pen, 8, 9.6f, left.X, left.Y);
        g.DrawLine(pen, 8, 11.1f, right.X, right.Y);
        g.FillPolygon(brush, new[] { new PointF(8, 1), new PointF(6.3f, 4), new PointF(9.7f, 4) });
        g.FillEllipse(brush, 6.5f, 11.9f, 3, 3);
        g.FillRectangle(brush, left.X - 1.3f, left.Y - 1.3f, 2.6f, 2.6f);
        g.FillEllipse(brush, right.X - 1.3f, right.Y - 1.3f, 2.6f, 2.6f);
    }

    // A cloud: three arcs united over a flat base.
    private static void DrawRemote(Graphics g, Pen pen, Brush brush)
    {
        // Winding fill unites the overlapping ellipses and rectangle into one solid shape instead
        // of leaving holes where they overlap.
        using var cloud = new GraphicsPath { FillMode = FillMode.Winding };
        cloud.AddEllipse(1.2f, 6.4f, 6.8f, 6.8f);  // left arc, r 3.4
        cloud.AddEllipse(4.4f, 2.2f, 8.0f, 8.0f);  // top arc, r 4
        cloud.AddEllipse(8.6f, 5.6f, 6.6f, 6.6f);  // right arc, r 3.3
        // The rectangle fills the gap between the lower arcs so the cloud has a flat bottom.
        cloud.AddRectangle(new RectangleF(4.2f, 8.8f, 8.8f, 4.4f)); // base under the top radius
        g.FillPath(brush, cloud);
    }

    // A chunky Bluetooth glyph as one stroked polyline.
    private static void DrawBluetooth(Graphics g, Pen pen, Brush brush)
        => g.DrawLines(pen, new[]
        {
            new PointF(4.3f, 4.6f), new PointF(11.4f, 11.2f), new PointF(8, 14.6f),
            new PointF(8, 1.2f), new PointF(11.4f, 4.6f), new PointF(4.3f, 11.2f),
        });
}
