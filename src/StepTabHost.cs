namespace SolmeDor;

/// <summary>
/// Hosts the option pages as steps: a TabControl whose tab strip is hidden, so the wizard's own
/// buttons move between pages. CompletePages themes the pages once they are added and opens the
/// first.
/// </summary>
internal sealed class StepTabHost : SmoothPanel
{
    internal TabControl Tabs { get; } = new()
    {
        Dock = DockStyle.Fill,
        Appearance = TabAppearance.FlatButtons,
        ItemSize = new Size(0, 1),
        SizeMode = TabSizeMode.Fixed,
        Margin = Padding.Empty,
        Padding = Point.Empty
    };

    internal StepTabHost()
    {
        BackColor = UiTheme.Surface;
        Controls.Add(Tabs);
    }

    internal void CompletePages()
    {
        foreach (TabPage page in Tabs.TabPages)
        {
            page.BackColor = UiTheme.Surface;
            page.ForeColor = UiTheme.TextPrimary;
        }
        if (Tabs.TabCount > 0) Tabs.SelectedIndex = 0;
    }
}
