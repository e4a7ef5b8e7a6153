/*
 * A group box that draws its own frame and caption in theme colours. The constructor enables user
 * painting and double buffering. OnPaint clears the background, draws four border lines with a gap
 * left behind the caption, and then renders the caption text.
 */
namespace SolmeDor;

internal sealed class ThemedGroupBox : GroupBox
{
    internal ThemedGroupBox()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        DoubleBuffered = true;
        BackColor = UiTheme.Surface;
        ForeColor = UiTheme.LineStrong;
    }

    // Native GroupBox drawing uses visual styles to create the white frame seen in light mode.
    // Draw the same field/panel container directly instead of relying on system colours.
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The frame starts 11 px down so its top line runs through the caption row; for a 200×100
        // box it spans (0,11) to (199,99).
        var frame = new Rectangle(0, 11, Math.Max(0, Width - 1), Math.Max(0, Height - 12));
        var textSize = TextRenderer.MeasureText(
            e.Graphics,
            Text,
            Font,
            new Size(Math.Max(1, Width - 42), 40),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        const int textStart = 20;
        const int gap = 8;
        // The gap runs from 12 px (textStart - gap) to the caption's right edge plus 8, capped 12
        // px short of the right border; a 60 px wide caption ends the gap at 88.
        int gapRight = Math.Min(frame.Right - 12, textStart + textSize.Width + gap);
        using var border = new Pen(Enabled ? UiTheme.Line : UiTheme.LineSubtle, 1f);
        // Keep the top rule open behind the caption.
        e.Graphics.DrawLine(border, frame.Left, frame.Top, Math.Max(frame.Left, textStart - gap), frame.Top);
        if (gapRight < frame.Right) e.Graphics.DrawLine(border, gapRight, frame.Top, frame.Right, frame.Top);
        e.Graphics.DrawLine(border, frame.Left, frame.Top, frame.Left, frame.Bottom);
        e.Graphics.DrawLine(border, frame.Right, frame.Top, frame.Right, frame.Bottom);
        e.Graphics.DrawLine(border, frame.Left, frame.Bottom, frame.Right, frame.Bottom);
        // The caption box is at least 24 px tall and stops 16 px before the right side; longer
        // captions are cut with an ellipsis.
        UiText.Draw(e.Graphics, Text, Font,
            new Rectangle(textStart, 0, Math.Max(1, Width - textStart - 16), Math.Max(24, textSize.Height)),
            Enabled ? UiTheme.TextPrimary : UiTheme.TextDisabled,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
