/*
 * A check box that paints itself as a card. The constructor turns on user painting and fixed card
 * sizing, then hands all drawing to a ChoiceVisual that reads the Checked state through a
 * callback. Checked changes notify that visual, and painting passes the text, description, preview
 * flag, emphasized text and focus state to it. Disposing the control disposes the visual.
 */
using System.ComponentModel;

namespace SolmeDor;

internal sealed class ThemedCheckBox : CheckBox, IChoiceCard
{
    private readonly ChoiceVisual visual;

    /// <summary>
    /// Hidden keeps the designer from writing these card properties into generated layout code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HasPreview { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Description { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<string> EmphasizedText { get; set; } = [];

    internal ThemedCheckBox()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        AutoSize = false;
        Width = 300;
        Height = 130;
        MinimumSize = new Size(120, 60);
        BackColor = UiTheme.Surface;
        ForeColor = UiTheme.TextPrimary;
        Font = UiTheme.BodyFont;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        visual = new ChoiceVisual(this, () => Checked);
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        base.OnCheckedChanged(e);
        // visual is assigned last in the constructor, so the ?. skips the notification if a change
        // arrives before then.
        visual?.SelectionChanged();
    }

    /// <summary>
    /// radio: false asks for the tick-box style. The focus outline appears only when focused and
    /// the system asks for focus cues.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) => visual.Paint(
        e.Graphics, Text, Description, HasPreview, radio: false, Focused && ShowFocusCues, EmphasizedText);

    protected override void Dispose(bool disposing)
    {
        if (disposing) visual.Dispose();
        base.Dispose(disposing);
    }
}
