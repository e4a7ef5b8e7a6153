namespace SolmeDor;

/// <summary>
/// Frames a TextBox in the theme's field look: a card with a thin outline that turns bright while
/// the box has focus.
/// </summary>
internal sealed class MaterialInput : SmoothPanel
{
    private readonly TextBox input;

    internal MaterialInput(TextBox input)
    {
        this.input = input;
        BackColor = UiTheme.Card;
        Padding = new Padding(12, 9, 12, 6);
        input.BorderStyle = BorderStyle.None;
        input.BackColor = UiTheme.Card;
        input.Dock = DockStyle.Fill;
        input.GotFocus += (_, _) => Invalidate();
        input.LostFocus += (_, _) => Invalidate();
        Controls.Add(input);
        Click += (_, _) => input.Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(input.Focused ? UiTheme.LineStrong : UiTheme.Line);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
