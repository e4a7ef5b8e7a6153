/*
 * A radio button drawn as a selectable card. All painting goes through a ChoiceVisual that reads
 * Checked through a callback, and each checked change is forwarded to it. Paint passes the
 * caption, description, preview flag, emphasized words and whether to show the focus outline. The
 * visual is disposed together with the control.
 */
using System.ComponentModel;

namespace SolmeDor;

internal sealed class ThemedRadioButton : RadioButton, IChoiceCard
{
    private readonly ChoiceVisual visual;

    /// <summary>
    /// Hidden stops the designer from serializing these card-only properties into form code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HasPreview { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Description { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<string> EmphasizedText { get; set; } = [];

    internal ThemedRadioButton()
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
        // The ?. covers a checked change raised before the constructor's last line has created
        // visual.
        visual?.SelectionChanged();
    }

    /// <summary>
    /// radio: true asks for the option-button style. The focus outline needs both focus and the
    /// system's focus-cue setting.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) => visual.Paint(
        e.Graphics, Text, Description, HasPreview, radio: true, Focused && ShowFocusCues, EmphasizedText);

    protected override void Dispose(bool disposing)
    {
        if (disposing) visual.Dispose();
        base.Dispose(disposing);
    }
}
