/*
 * Paints a borderless, double-buffered button as a card surface with a magnifier glyph: a 9-pixel
 * circle, a diagonal handle and a small plus inside the circle. The glyph uses fixed pixel
 * coordinates from the top-left corner, and its pen switches to the primary text colour while the
 * button has focus.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolmeDor;

internal sealed class PreviewZoom : Button
{
    internal PreviewZoom()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        BackColor = UiTheme.Card;
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        MaterialPainter.Surface(e.Graphics, ClientRectangle, UiTheme.Card, true);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Focused ? UiTheme.TextPrimary : UiTheme.LineStrong);
        e.Graphics.DrawEllipse(pen, 8, 7, 9, 9);
        e.Graphics.DrawLine(pen, 16, 15, 22, 21);
        e.Graphics.DrawLine(pen, 10, 11, 15, 11);
        e.Graphics.DrawLine(pen, 12, 9, 12, 14);
    }
}
