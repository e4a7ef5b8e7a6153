using System.Drawing.Drawing2D;

namespace SolmeDor;

/// <summary>Paints the theme's flat surfaces and their soft drop shadows.</summary>
internal static class MaterialPainter
{
    /// <summary>A shadow of depth layers, each one pixel wider and fainter, below and around the rectangle.</summary>
    internal static void Shadow(Graphics g, Rectangle bounds, int depth)
    {
        for (var i = depth; i >= 1; i--)
        {
            using var brush = new SolidBrush(Color.FromArgb(Math.Max(8, 42 / i), 0, 0, 0));
            var layer = new Rectangle(bounds.X - i + 1, bounds.Y - i + 2, bounds.Width + 2 * i - 2, bounds.Height + 2 * i - 1);
            g.FillRectangle(brush, layer);
        }
    }

    /// <summary>Fills the surface; a raised one gets a light top edge.</summary>
    internal static void Surface(Graphics g, Rectangle bounds, Color fill, bool raised)
    {
        using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, bounds);
        if (!raised || bounds.Width < 2) return;
        using var highlight = new LinearGradientBrush(new Rectangle(bounds.X, bounds.Y, bounds.Width, Math.Max(2, bounds.Height / 3)),
            Color.FromArgb(28, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical);
        g.FillRectangle(highlight, bounds.X, bounds.Y, bounds.Width, Math.Max(2, bounds.Height / 3));
    }
}
