/*
 * Three panel subclasses (a plain panel, a table layout and a flow layout) differ from their
 * WinForms base only in the paint styles that each constructor turns on.
 */
namespace SolmeDor;

// Double-buffered layout panels, so animated children repaint without flicker.

internal class SmoothPanel : Panel
{
    /// <summary>
    /// OptimizedDoubleBuffer paints off-screen first, and AllPaintingInWmPaint skips the separate
    /// background erase. SupportsTransparentBackColor allows a BackColor with alpha. The other two
    /// panels set the same three styles.
    /// </summary>
    internal SmoothPanel() => SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
}

internal class SmoothTableLayoutPanel : TableLayoutPanel
{
    internal SmoothTableLayoutPanel() => SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
}

internal class SmoothFlowLayoutPanel : FlowLayoutPanel
{
    internal SmoothFlowLayoutPanel() => SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
}
