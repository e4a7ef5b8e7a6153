/*
 * Provides vertical scrolling by moving a content flow panel inside a fill-docked viewport, with a
 * custom scrollbar docked on the right, instead of using native scrolling. The position lives in
 * offset; ScrollTo and UpdateBar clamp it between zero and how far the content overhangs the
 * viewport, and set Content.Top to its negative. Arrange pins the content and its children to the
 * viewport width when the viewport resizes, a control is added or the panel becomes visible.
 * Wheel, focus entry, PageUp/PageDown and scrollbar drags all route through ScrollTo.
 */
namespace SolmeDor;

internal sealed class ThemedScrollPanel : Panel
{
    private readonly Panel viewport = new SmoothPanel { Dock = DockStyle.Fill, BackColor = UiTheme.Surface, Margin = Padding.Empty };
    private readonly SilverScrollbar scrollbar = new() { Dock = DockStyle.Right, Width = 16 };
    internal FlowLayoutPanel Content { get; } = new SmoothFlowLayoutPanel
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        BackColor = UiTheme.Surface,
        Margin = Padding.Empty
    };
    private int offset;
    private bool arranging;

    internal int ScrollOffset => offset;
    /// <summary>
    /// Zero when the content fits; 900 px of content in a 600 px viewport gives 300.
    /// </summary>
    internal int MaximumOffset => Math.Max(0, Content.Height - viewport.Height);

    internal ThemedScrollPanel()
    {
        BackColor = UiTheme.Surface;
        Padding = new Padding(30, 26, 16, 20);
        DoubleBuffered = true;
        Controls.Add(viewport);
        Controls.Add(scrollbar);
        viewport.Controls.Add(Content);
        viewport.SizeChanged += (_, _) => Arrange();
        // Content grows or shrinks as children change, so the range and clamp must be refreshed.
        Content.SizeChanged += (_, _) => UpdateBar();
        // The scrollbar reports a fraction of the range; 0.5 with a MaximumOffset of 300 scrolls
        // to 150.
        scrollbar.Changed += fraction => ScrollTo((int)(fraction * MaximumOffset));
        HookWheel(viewport);
    }

    /// <summary>
    /// Subscribes to the wheel, child-added and focus-entry events of a control and all its
    /// descendants, including ones added later through ControlAdded.
    /// </summary>
    private void HookWheel(Control control)
    {
        control.MouseWheel += (_, e) =>
        {
            // One notch (delta 120) moves 70 px; a smaller touchpad delta moves its share of that.
            ScrollTo(offset - e.Delta * 70 / 120);
            // Marking the wheel message handled stops its further default processing.
            if (e is HandledMouseEventArgs handled) handled.Handled = true;
        };
        control.ControlAdded += (_, e) => { HookWheel(e.Control); Arrange(); };
        // Keep fields, checkboxes and ports visible while using Tab navigation; users should not need
        // to scroll separately to see the control that currently owns keyboard focus.
        control.Enter += (_, _) => EnsureVisible(control);
        foreach (Control child in control.Controls) HookWheel(child);
    }

    private void EnsureVisible(Control control)
    {
        // Hidden controls, the panel's own containers and controls without a handle are skipped.
        if (!control.Visible || control == Content || control == viewport || !control.IsHandleCreated) return;
        // Bounds are converted to viewport coordinates, and the view scrolls just enough to bring
        // the hidden edge in with a 6 px margin; a control 20 px above the top scrolls by -26.
        var rectangle = viewport.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
        if (rectangle.Top < 0) ScrollTo(offset + rectangle.Top - 6);
        else if (rectangle.Bottom > viewport.Height) ScrollTo(offset + rectangle.Bottom - viewport.Height + 6);
    }

    private void Arrange()
    {
        // The arranging flag blocks reentrant calls while sizes change inside this method; a
        // zero-width viewport is skipped.
        if (arranging || viewport.Width < 1) return;
        arranging = true;
        try
        {
            int width = Math.Max(100, viewport.Width);
            // Equal minimum and maximum widths pin the auto-sized Content to the viewport width
            // while its height stays free to grow and shrink.
            Content.MinimumSize = new Size(width, 0);
            Content.MaximumSize = new Size(width, 0);
            Content.Width = width;
            foreach (Control child in Content.Controls)
            {
                int childWidth = Math.Max(1, width - child.Margin.Horizontal);
                // Labels get a fixed width so auto-sized labels wrap to the column instead of
                // widening.
                if (child is Label label)
                {
                    label.MaximumSize = new Size(childWidth, 0);
                    label.MinimumSize = new Size(childWidth, 0);
                }
                child.Width = childWidth;
            }
            Content.PerformLayout();
            UpdateBar();
        }
        finally { arranging = false; }
    }

    private void UpdateBar()
    {
        // Re-clamps after content or viewport size changes, so shrinking content cannot leave a
        // blank area below.
        offset = Math.Clamp(offset, 0, MaximumOffset);
        Content.Top = -offset;
        scrollbar.UpdateRange(Content.Height, viewport.Height, offset);
    }

    internal void ScrollTo(int value)
    {
        offset = Math.Clamp(value, 0, MaximumOffset);
        Content.Top = -offset;
        UpdateBar();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) Arrange();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.PageDown || keyData == Keys.PageUp)
        {
            // Pages by three quarters of the viewport height, keeping a quarter of the previous
            // view in sight; a 600 px viewport pages 450 px.
            ScrollTo(offset + (keyData == Keys.PageDown ? 1 : -1) * viewport.Height * 3 / 4);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
