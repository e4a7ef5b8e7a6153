/*
 * A thin horizontal progress line with an optional percentage label. Value stores a clamped target
 * and, when animation is on and the handle exists, starts a 16 ms timer whose ticks ease
 * displayedValue toward it; otherwise the displayed value jumps at once. OnPaint draws from
 * displayedValue rather than the target, so the line and percentage lag during animation. Minimum
 * and Maximum keep minimum strictly below maximum and re-apply Value to re-clamp the target.
 */
using System.ComponentModel;

namespace SolmeDor;

internal sealed class ThinProgressBar : Control
{
    private readonly System.Windows.Forms.Timer animationTimer;
    private int minimum;
    private int maximum = 100;
    private int targetValue;
    private double displayedValue;
    private bool showPercentage = true;
    private bool animationEnabled = true;
    private int lineThickness = 2;

    [DefaultValue(0)]
    internal int Minimum
    {
        get => minimum;
        set
        {
            // The check uses the current maximum, so moving a 0..100 range to 200..300 requires
            // setting Maximum first.
            if (value >= maximum) throw new ArgumentOutOfRangeException(nameof(value), "Minimum must be less than Maximum.");
            minimum = value;
            // Reassigning Value re-clamps the current target into the new range and redraws or
            // animates as needed; the bar is redrawn for the new range either way.
            Value = targetValue;
            Invalidate();
        }
    }

    [DefaultValue(100)]
    internal int Maximum
    {
        get => maximum;
        set
        {
            if (value <= minimum) throw new ArgumentOutOfRangeException(nameof(value), "Maximum must be greater than Minimum.");
            maximum = value;
            Value = targetValue;
            Invalidate();
        }
    }

    [DefaultValue(0)]
    internal int Value
    {
        get => targetValue;
        set
        {
            int clamped = Math.Clamp(value, minimum, maximum);
            // Returns early only when the target is unchanged and the display has caught up, so
            // setting the same value again still completes a pending animation.
            if (targetValue == clamped && Math.Abs(displayedValue - clamped) < 0.01) return;
            targetValue = clamped;
            ValueChanged?.Invoke(this, EventArgs.Empty);
            // Before the handle exists the timer is not started; OnHandleCreated later snaps
            // displayedValue to the target.
            if (animationEnabled && IsHandleCreated) animationTimer.Start();
            else { displayedValue = targetValue; Invalidate(); }
        }
    }

    internal event EventHandler? ValueChanged;

    [DefaultValue(true)]
    internal bool ShowPercentage
    {
        get => showPercentage;
        set { showPercentage = value; Invalidate(); }
    }

    [DefaultValue(true)]
    internal bool AnimationEnabled
    {
        get => animationEnabled;
        set
        {
            animationEnabled = value;
            if (!value) { animationTimer.Stop(); displayedValue = targetValue; Invalidate(); }
        }
    }

    [DefaultValue(2)]
    internal int LineThickness
    {
        get => lineThickness;
        set { lineThickness = Math.Clamp(value, 1, 4); Invalidate(); }
    }

    internal ThinProgressBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = UiTheme.TextSecondary;
        Font = UiTheme.CreateFont(UiFontRole.Body, 9.5f, FontStyle.Regular);
        MinimumSize = new Size(140, 28);
        Size = new Size(300, 28);
        animationTimer = new System.Windows.Forms.Timer { Interval = 16 };
        animationTimer.Tick += AdvanceAnimation;
    }

    /// <summary>
    /// Sets the target and the display together and stops any animation; unlike Value, it raises
    /// ValueChanged even when the value is unchanged.
    /// </summary>
    internal void SetValueImmediate(int value)
    {
        targetValue = Math.Clamp(value, minimum, maximum);
        displayedValue = targetValue;
        animationTimer.Stop();
        ValueChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Drawing starts at the current target rather than animating up from the initial value.
        displayedValue = targetValue;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int percentageWidth = showPercentage ? 50 : 0;
        // With the label on, 50 px plus a 10 px gap are reserved at the right, so a 300 px bar
        // gets a 240 px track.
        int trackWidth = Math.Max(0, Width - percentageWidth - (showPercentage ? 10 : 0));
        int y = Height / 2;
        // The setters keep maximum above minimum, but the check still guards the division; a
        // displayed 25 in 0..100 gives 0.25, a 60 px fill on a 240 px track.
        float progress = maximum == minimum ? 0f : (float)((displayedValue - minimum) / (maximum - minimum));
        progress = Math.Clamp(progress, 0f, 1f);

        using (var track = new Pen(UiTheme.LineSubtle, 1f))
            e.Graphics.DrawLine(track, 0, y, trackWidth, y);
        int fillEnd = (int)Math.Round(trackWidth * progress);
        // At zero progress only the 1 px track is drawn.
        if (fillEnd > 0)
        {
            using var fill = new Pen(UiTheme.Selection, lineThickness);
            e.Graphics.DrawLine(fill, 0, y, fillEnd, y);
        }

        if (showPercentage)
        {
            // The label follows the animated value, so it counts up with the line instead of
            // jumping.
            int percent = (int)Math.Round(progress * 100f);
            var textRectangle = new Rectangle(trackWidth + 10, 0, percentageWidth, Height);
            UiText.Draw(e.Graphics, percent + "%", Font, textRectangle, Enabled ? ForeColor : UiTheme.TextDisabled,
                TextFormatFlags.NoPadding | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            animationTimer.Stop();
            animationTimer.Tick -= AdvanceAnimation;
            animationTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Each tick closes 16% of the remaining gap; going from 0 to 100 the first ticks land at 16
    /// and then 29.44, and the display snaps to the target once it is within 0.08.
    /// </summary>
    private void AdvanceAnimation(object? sender, EventArgs e)
    {
        double remaining = targetValue - displayedValue;
        if (Math.Abs(remaining) < 0.08)
        {
            displayedValue = targetValue;
            animationTimer.Stop();
        }
        else
        {
            displayedValue += remaining * 0.16;
        }
        Invalidate();
    }
}
