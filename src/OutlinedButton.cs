/*
 * A flat Button whose look is drawn entirely in its own paint code. Three UiMotion animators for
 * hover, press and sheen each call Invalidate as they advance. The mouse, key and enable handlers
 * only start or set these animations, and OnPaint reads their Value to blend colours, raise or
 * sink the face, and sweep a highlight across it. Background painting looks up through see-through
 * ancestors for a LandingBackgroundPanel and redraws it underneath; failing that, it clears to the
 * nearest opaque ancestor's colour. Secondary switches to a solid fill with no shadow or sheen,
 * Emphasized adds a glow, and ShowArrow draws a trailing arrow.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolmeDor;

internal sealed class OutlinedButton : Button
{
    private readonly UiMotion hover, press, sheen;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Secondary { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool ShowArrow { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Emphasized { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Color BorderColor { get; set; } = UiTheme.Line;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Color ActiveBorderColor { get; set; } = UiTheme.LineStrong;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Color FillColor { get; set; } = UiTheme.SurfaceRaised;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Color HoverFillColor { get; set; } = UiTheme.SurfaceHover;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Color PressedFillColor { get; set; } = UiTheme.Surface;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int BorderThickness { get; set; } = 1;

    internal OutlinedButton()
    {
        // SupportsTransparentBackColor is what allows the Transparent BackColor set below.
        // UserPaint with double buffering means the button draws its own face without flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Opaque, false);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        BackColor = Color.Transparent;
        ForeColor = UiTheme.TextPrimary;
        Font = UiTheme.BodyFont;
        Cursor = Cursors.Hand;
        MinimumSize = new(100, 40);
        Padding = new(18, 7, 18, 7);
        // Each animator repaints the button on every step through Invalidate, so animation needs
        // no timer code in this class.
        hover = new(Invalidate, UiEasing.EaseOut);
        press = new(Invalidate, UiEasing.EaseOut);
        sheen = new(Invalidate, UiEasing.EaseOut);
    }

    /// <summary>
    /// The sheen restarts from 0 on every entry, and only for non-secondary buttons.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover.To(1, UiTheme.HoverDuration); if (!Secondary) { sheen.Set(0); sheen.To(1, UiTheme.SheenDuration); } }
    /// <summary>
    /// Leaving also releases the pressed look, so dragging off a held button does not leave it
    /// sunk.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover.To(0, UiTheme.HoverDuration); press.To(0, UiTheme.PressDuration); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) press.To(1, UiTheme.PressDuration); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); press.To(0, UiTheme.PressDuration); }
    /// <summary>
    /// Only Space starts the press animation, while releasing any key ends it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Space) press.To(1, UiTheme.PressDuration); }
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); press.To(0, UiTheme.PressDuration); }
    /// <summary>
    /// The ?. guards the case where this runs while the animators are still unassigned. When
    /// disabled, hover and press snap to 0 and the sheen is parked at its end so it does not draw.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; if (!Enabled) { hover?.Set(0); press?.Set(0); sheen?.Set(1); } Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Control? parent = Parent;
        // This walks past ancestors whose BackColor is not fully opaque, stopping at a
        // LandingBackgroundPanel or at the first opaque one.
        while (parent is not null && parent is not LandingBackgroundPanel && parent.BackColor.A != 255)
            parent = parent.Parent;
        if (parent is LandingBackgroundPanel)
        {
            GraphicsState state = e.Graphics.Save();
            // The offset is the ancestor's origin in this button's coordinates, so the translated
            // ancestor paint lines up behind the button. Save and Restore keep the transform from
            // affecting OnPaint.
            Point offset = PointToClient(parent.PointToScreen(Point.Empty));
            e.Graphics.TranslateTransform(offset.X, offset.Y);
            PaintEventArgs parentEvent = new(e.Graphics, parent.ClientRectangle);
            InvokePaintBackground(parent, parentEvent);
            InvokePaint(parent, parentEvent);
            e.Graphics.Restore(state);
        }
        else if (parent is null)
        {
            // Used when no ancestor was found at all, for example when the button has no parent.
            e.Graphics.Clear(UiTheme.WindowBackground);
        }
        else
        {
            e.Graphics.Clear(parent.BackColor);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Hover raises the face by up to 1px and press lowers it by up to 2px. Hover 1 with press
        // 0 gives -1, and hover 1 with press 1 gives +1.
        int lift = (int)Math.Round(-hover.Value + 2 * press.Value);
        // Insets the face 5px on the left and 4px from the top, and leaves 6px to the right and
        // 7px below inside the control.
        Rectangle r = new(5, 4 + lift, Math.Max(1, Width - 11), Math.Max(1, Height - 11));
        if (r.Width < 2 || r.Height < 2) return;
        Color border = Enabled ? UiTheme.Mix(BorderColor, ActiveBorderColor, hover.Value) : UiTheme.LineSubtle;
        if (Enabled && Emphasized)
        {
            // The rings go from outermost to innermost, with alpha (4 - i) × (8 + hover × 5). At
            // rest the outer ring is 8 and the inner ring 24; fully hovered they are 13 and 39.
            for (int i = 3; i >= 1; i--)
            {
                using Pen glow = new(Color.FromArgb((int)((4 - i) * (8 + hover.Value * 5)), 146, 185, 211));
                g.DrawRectangle(glow, Rectangle.Inflate(r, i, i));
            }
        }
        if (!Secondary)
        {
            MaterialPainter.Shadow(g, r, 4);
            // The base fill moves at most 40% toward HoverFillColor while hovered.
            Color lowFill = UiTheme.Mix(Color.FromArgb(24, 30, 34), HoverFillColor, hover.Value * 0.4);
            if (Enabled && Emphasized)
                lowFill = UiTheme.Mix(lowFill, Color.FromArgb(48, 72, 88), 0.42 + hover.Value * 0.20);
            using LinearGradientBrush brush = new(r, UiTheme.Mix(lowFill, PressedFillColor, press.Value), Color.FromArgb(10, 14, 17), 90);
            g.FillRectangle(brush, r);
            using Pen pen = new(border);
            g.DrawRectangle(pen, r);
            using Pen highlight = new(Color.FromArgb(20, 220, 229, 238));
            g.DrawLine(highlight, r.Left + 1, r.Top + 1, r.Right - 1, r.Top + 1);
            if (Enabled && sheen.Running)
            {
                GraphicsState state = g.Save();
                g.SetClip(r);
                // The band is 0.45 of the width and its x moves from -0.6w to 1.2w as the sheen
                // runs from 0 to 1. It starts fully left of the face and ends past it, and the
                // clip confines it to r.
                float x = (float)(-r.Width * 0.6 + sheen.Value * r.Width * 1.8);
                using LinearGradientBrush light = new(new RectangleF(x, r.Top, r.Width * 0.45f, r.Height), Color.Transparent, Color.Transparent, 28f)
                {
                    InterpolationColors = new ColorBlend { Colors = new[] { Color.Transparent, Color.FromArgb(12, 179, 198, 211), Color.Transparent }, Positions = new[] { 0, .5f, 1f } }
                };
                g.FillRectangle(light, new RectangleF(x, r.Top, r.Width * 0.45f, r.Height));
                g.Restore(state);
            }
        }
        else
        {
            using SolidBrush bg = new(UiTheme.Mix(UiTheme.Mix(UiTheme.SurfaceRaised, UiTheme.SurfaceHover, hover.Value), UiTheme.SurfacePressed, press.Value));
            g.FillRectangle(bg, r);
            using Pen pen = new(border);
            g.DrawRectangle(pen, r);
        }
        Rectangle text = r;
        // Reserves 20px on the right for the arrow, so centred text does not overlap it.
        if (ShowArrow) text.Width -= 20;
        // Disabled text uses TextDisabled, secondary text brightens from TextSecondary toward
        // TextPrimary with hover, and any other text uses ForeColor.
        UiText.Draw(g, Text, Font, text, Enabled ? Secondary ? UiTheme.Mix(UiTheme.TextSecondary, UiTheme.TextPrimary, hover.Value) : ForeColor : UiTheme.TextDisabled, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        if (ShowArrow)
        {
            // The arrow slides right by up to 3px as hover reaches 1.
            int ax = r.Right - 23 + (int)(3 * hover.Value);
            int ay = r.Top + r.Height / 2; using Pen ap = new(Enabled ? UiTheme.TextSecondary : UiTheme.TextDisabled);
            g.DrawLine(ap, ax - 7, ay, ax + 3, ay); g.DrawLines(ap, new[] { new Point(ax, ay - 3), new Point(ax + 3, ay), new Point(ax, ay + 3) });
        }
        // The dotted focus rectangle, inset 4px inside the face, appears only when the button is
        // focused and keyboard cues are shown.
        if (!Focused || !ShowFocusCues) return; using Pen focus = new(UiTheme.LineStrong) { DashStyle = DashStyle.Dot }; g.DrawRectangle(focus, Rectangle.Inflate(r, -4, -4));
    }
    protected override void Dispose(bool disposing)
    {
        // The animators are disposed along with the button so they stop invalidating a disposed
        // control.
        if (disposing) { hover.Dispose(); press.Dispose(); sheen.Dispose(); }
        base.Dispose(disposing);
    }
}
