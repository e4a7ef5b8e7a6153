/*
 * A Panel that paints a material surface, a rectangular border 1 to 3px thick, and optional short
 * corner lines at each corner. Every property setter stores its value and calls Invalidate, so a
 * change repaints at once. The corner line length is limited both by CornerLength and by the
 * panel's own size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SolmeDor;

internal sealed class OutlinedPanel : Panel
{
    private Color borderColor = UiTheme.LineSubtle;
    private Color cornerColor = UiTheme.Line;
    private int borderThickness = 1;
    private bool drawCornerMarks = true;
    private int cornerLength = 18;

    [DefaultValue(typeof(Color), "63, 70, 77")]
    internal Color BorderColor
    {
        get => borderColor;
        set
        {
            borderColor = value;
            Invalidate();
        }
    }

    [DefaultValue(typeof(Color), "108, 117, 126")]
    internal Color CornerColor
    {
        get => cornerColor;
        set
        {
            cornerColor = value;
            Invalidate();
        }
    }

    [DefaultValue(1)]
    internal int BorderThickness
    {
        get => borderThickness;
        set
        {
            // Out-of-range thickness is clamped rather than rejected, so 0 becomes 1 and 5 becomes
            // 3.
            borderThickness = Math.Clamp(value, 1, 3);
            Invalidate();
        }
    }

    [DefaultValue(true)]
    internal bool DrawCornerMarks
    {
        get => drawCornerMarks;
        set
        {
            drawCornerMarks = value;
            Invalidate();
        }
    }

    [DefaultValue(18)]
    internal int CornerLength
    {
        get => cornerLength;
        set
        {
            // Lengths below 4 are raised to 4. Painting can still shorten the lines on small
            // panels.
            cornerLength = Math.Max(4, value);
            Invalidate();
        }
    }

    internal OutlinedPanel()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw,
            true
        );

        BackColor = UiTheme.Surface;
        ForeColor = UiTheme.TextPrimary;
        Padding = new Padding(22);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The surface is painted before the size check, so even a panel too small for a border
        // still gets its fill.
        MaterialPainter.Surface(e.Graphics, ClientRectangle, BackColor, false);

        if (Width < 2 || Height < 2)
            return;

        // Width - 1 and Height - 1 are used because DrawRectangle covers one extra pixel on the
        // right and bottom; the full size would push those edges outside the client area.
        Rectangle borderRect = new(
            0,
            0,
            Width - 1,
            Height - 1
        );

        using Pen borderPen = new(borderColor, borderThickness);
        // A pen wider than 1px is centred on this outline, so part of a thick border falls outside
        // the panel and is clipped.
        e.Graphics.DrawRectangle(borderPen, borderRect);

        if (!drawCornerMarks)
            return;

        // Caps each mark at a third of the shorter side. A 30×60 panel with length 18 gives
        // min(18, 10) = 10, so marks from opposite corners cannot meet.
        int length = Math.Min(cornerLength, Math.Min(Width, Height) / 3);
        using Pen cornerPen = new(cornerColor, 1);

        // Top-left
        e.Graphics.DrawLine(cornerPen, 0, 0, length, 0);
        e.Graphics.DrawLine(cornerPen, 0, 0, 0, length);

        // Top-right
        e.Graphics.DrawLine(cornerPen, Width - 1 - length, 0, Width - 1, 0);
        e.Graphics.DrawLine(cornerPen, Width - 1, 0, Width - 1, length);

        // Bottom-left
        e.Graphics.DrawLine(cornerPen, 0, Height - 1, length, Height - 1);
        e.Graphics.DrawLine(cornerPen, 0, Height - 1 - length, 0, Height - 1);

        // Bottom-right
        e.Graphics.DrawLine(cornerPen, Width - 1 - length, Height - 1, Width - 1, Height - 1);
        e.Graphics.DrawLine(cornerPen, Width - 1, Height - 1 - length, Width - 1, Height - 1);
    }
}
