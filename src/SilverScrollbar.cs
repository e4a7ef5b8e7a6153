/*
 * Draws a vertical track and a thumb whose size and position come from the content height,
 * viewport height and offset passed to UpdateRange. Mouse handlers turn clicks and drags into a
 * thumb top, and Report converts that into a fraction. The thumb itself moves only when
 * UpdateRange is called again.
 */
namespace SolmeDor;

/// <summary>
/// A thin silver scroll bar. UpdateRange sets what it shows; dragging the thumb or clicking the
/// track reports the new position as a 0..1 fraction through Changed.
/// </summary>
internal sealed class SilverScrollbar : Control
{
    /// <summary>
    /// content and viewport start at 1 and are kept at least 1, so the thumb ratio never divides by
    /// zero.
    /// </summary>
    private int content = 1, viewport = 1, offset;
    private int? dragStart;
    private int dragOffset;

    internal event Action<double>? Changed;

    internal SilverScrollbar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = UiTheme.Surface;
        Cursor = Cursors.Hand;
    }

    private int Scrollable => Math.Max(0, content - viewport);

    internal void UpdateRange(int contentHeight, int viewportHeight, int currentOffset)
    {
        content = Math.Max(1, contentHeight); viewport = Math.Max(1, viewportHeight);
        offset = Math.Max(0, Math.Min(currentOffset, Scrollable));
        Visible = Scrollable > 0;
        Invalidate();
    }

    private Rectangle Thumb()
    {
        // The thumb is the visible share of the track, at least 28 pixels. Height 200, viewport
        // 300 and content 1200 give a height of 50, and an offset of 450 out of 900 scrollable
        // puts its top at 150 × 0.5 = 75.
        var height = Math.Max(28, (int)(Height * (double)viewport / content));
        var top = Scrollable == 0 ? 0 : (int)((Height - height) * (double)offset / Scrollable);
        return new Rectangle(Width / 2 - 3, top, 6, Math.Min(height, Height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using (var track = new SolidBrush(UiTheme.LineSubtle)) e.Graphics.FillRectangle(track, Width / 2 - 1, 0, 2, Height);
        using var thumb = new SolidBrush(dragStart.HasValue ? UiTheme.LineStrong : UiTheme.Line);
        e.Graphics.FillRectangle(thumb, Thumb());
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var thumb = Thumb();
        // A click outside the thumb reports a position that centres the thumb on the pointer. The
        // drag then starts from Thumb() read again, which reflects any UpdateRange the Changed
        // handler made.
        if (e.Y < thumb.Top || e.Y > thumb.Bottom) Report(e.Y - thumb.Height / 2);
        dragStart = e.Y; dragOffset = Thumb().Top;
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragStart.HasValue) Report(dragOffset + e.Y - dragStart.Value);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragStart = null; Capture = false; Invalidate();
    }

    private void Report(int thumbTop)
    {
        // The fraction is the thumb top over the distance the thumb can travel: a top of 75 with
        // 150 free gives 0.5, clamped to 0..1.
        var free = Math.Max(1, Height - Thumb().Height);
        Changed?.Invoke(Math.Max(0, Math.Min(1, thumbTop / (double)free)));
    }
}
