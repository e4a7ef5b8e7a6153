/*
 * Shows one multi-choice option group as a wrapping grid of cards, each with a preview, a name, a
 * description and a toggle button. Selection lives in the shared WizardSelectionState rather than
 * in the control. A button click flips that choice in the state, and RefreshChoices then restyles
 * every card from the state. Previews are scaled thumbnails loaded from files under ctx.Root, and
 * they open a lightbox on click or Enter/Space. The thumbnail bitmaps belong to this control and
 * are disposed with it.
 */
namespace SolmeDor;

internal sealed class MultiOptionSelectorControl : UserControl
{
    private readonly PackageContext ctx;
    private readonly WizardSelectionState state;
    private readonly UserOptionGroup group;
    private readonly FlowLayoutPanel cards;

    internal string GroupId => group.Id;
    /// <summary>
    /// The control tree is walked again on every read, so the list reflects the cards as they are
    /// now.
    /// </summary>
    internal IReadOnlyList<PictureBox> PreviewPictureBoxes => Descendants(cards).OfType<PictureBox>().ToList();

    internal MultiOptionSelectorControl(PackageContext ctx, WizardSelectionState state, UserOptionGroup group)
    {
        this.ctx = ctx; this.state = state; this.group = group;
        Dock = DockStyle.Top; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = UiTheme.WindowBackground; Margin = new Padding(0, 0, 0, 22);
        var title = new Label { Dock = DockStyle.Top, Height = 38, Font = UiTheme.CreateFont(UiFontRole.Heading, 15F), ForeColor = UiTheme.TextPrimary, Text = group.Title, TextAlign = ContentAlignment.MiddleLeft };
        cards = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = UiTheme.WindowBackground, Padding = new Padding(2) };
        foreach (var choice in group.Choices) cards.Controls.Add(BuildCard(choice));
        // With both controls docked to the top, the one added last is docked first, so the title
        // sits above the cards. The final refresh styles the initial selection.
        Controls.Add(cards); Controls.Add(title); RefreshChoices();
    }

    internal void RefreshChoices()
    {
        // Ids are compared without case, matching the comparison used by the click handler.
        var selected = state.SelectedMultiple(group.Id).Select(choice => choice.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var card in cards.Controls.OfType<OutlinedPanel>())
        {
            // Only panels tagged with a choice are cards; anything else in the flow panel is
            // ignored.
            if (card.Tag is not UserOptionChoice choice) continue;
            var active = selected.Contains(choice.Id);
            card.BorderColor = active ? UiTheme.LineStrong : UiTheme.LineSubtle;
            card.CornerColor = active ? UiTheme.Selection : UiTheme.Line;
            // Only the first outlined button inside a card is treated as its toggle.
            var button = Descendants(card).OfType<OutlinedButton>().FirstOrDefault();
            if (button != null) { button.Text = active ? "ВЫБРАНО" : "ВЫБРАТЬ"; button.BorderColor = active ? UiTheme.Selection : UiTheme.Line; }
        }
    }

    private Control BuildCard(UserOptionChoice choice)
    {
        // The card is fixed at 286×284 with 12 px padding, which leaves 260 px inside. The fixed
        // rows take 146 + 32 + 40 = 218 px, so the description row gets the remaining 42 px and
        // long text is cut off with an ellipsis.
        var card = new OutlinedPanel { AutoSize = false, Size = new Size(286, 284), Padding = new Padding(12), Margin = new Padding(8), Tag = choice, DrawCornerMarks = true };
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.Transparent, Margin = Padding.Empty };
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 146)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        var preview = BuildPreview(choice);
        var nameLabel = new Label { Dock = DockStyle.Fill, Font = UiTheme.CreateFont(UiFontRole.Heading, 13F), ForeColor = UiTheme.TextPrimary, Text = choice.DisplayName, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        var descriptionLabel = new Label { Dock = DockStyle.Fill, Font = UiTheme.CreateFont(UiFontRole.Body, 9.5F), ForeColor = UiTheme.TextSecondary, Text = choice.Description, TextAlign = ContentAlignment.TopCenter, AutoEllipsis = true, Padding = new Padding(4,4,4,0) };
        var select = new OutlinedButton { Dock = DockStyle.Fill, MinimumSize = new Size(0, 34), Margin = new Padding(22, 3, 22, 0), Text = "ВЫБРАТЬ", Tag = choice };
        // The current state is read at click time rather than a cached flag, so the toggle always
        // inverts what the state holds now. Every card is then restyled.
        select.Click += (_, _) => { var active = state.SelectedMultiple(group.Id).Any(item => item.Id.Equals(choice.Id, StringComparison.OrdinalIgnoreCase)); state.SetMultiple(group.Id, choice.Id, !active); RefreshChoices(); };
        table.Controls.Add(preview, 0, 0); table.Controls.Add(nameLabel, 0, 1); table.Controls.Add(descriptionLabel, 0, 2); table.Controls.Add(select, 0, 3);
        card.Controls.Add(table); return card;
    }

    private PictureBox BuildPreview(UserOptionChoice choice)
    {
        var preview = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(8, 10, 12), BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, Margin = Padding.Empty, AccessibleDescription = "Открыть увеличенное изображение" };
        // Only the first effective image is used. Without one, the card shows an empty dark box
        // with no click or key handlers.
        var relative = choice.EffectiveImages.FirstOrDefault(); if (string.IsNullOrWhiteSpace(relative)) return preview;
        // If the path cannot be resolved under the package root, the card falls back to the empty
        // box.
        string path; try { path = SafePaths.UnderRoot(ctx.Root, relative); } catch { return preview; }
        if (!File.Exists(path)) return preview;
        // The handlers are attached only after the thumbnail decodes. A decoding failure is
        // swallowed and leaves a plain, non-interactive box.
        try
        {
            preview.Image = LoadThumbnail(path); preview.Cursor = Cursors.Hand; preview.TabStop = true;
            preview.Click += (_, _) => ImageLightbox.ShowFile(FindForm(), path, choice.DisplayName);
            // TabStop makes the preview focusable, and marking the key as handled and suppressed
            // keeps Enter or Space from also reaching other controls.
            preview.KeyDown += (_, key) => { if (key.KeyCode is Keys.Enter or Keys.Space) { ImageLightbox.ShowFile(FindForm(), path, choice.DisplayName); key.Handled = key.SuppressKeyPress = true; } };
        }
        catch { }
        return preview;
    }

    private static Image LoadThumbnail(string path)
    {
        // Decoding through a stream avoids a lasting file lock; scaling here keeps only a small
        // bitmap per card in memory instead of the full-size source image.
        using var stream = File.OpenRead(path); using var original = Image.FromStream(stream);
        // The image is fitted inside 520×292 with its aspect ratio kept, and small images are
        // enlarged. For example, 2080×1170 gives a scale of about 0.2496 and a result of 519×292,
        // while 260×146 is doubled to 520×292.
        var scale = Math.Min(520.0 / original.Width, 292.0 / original.Height);
        // The Math.Max guard keeps a very thin image from rounding to a zero-width or zero-height
        // bitmap, which Bitmap rejects.
        var size = new Size(Math.Max(1, (int)Math.Round(original.Width * scale)), Math.Max(1, (int)Math.Round(original.Height * scale)));
        return new Bitmap(original, size);
    }

    private static IEnumerable<Control> Descendants(Control parent)
    {
        // The walk is recursive and pre-order: each control is yielded before its own children.
        foreach (Control child in parent.Controls) { yield return child; foreach (var grand in Descendants(child)) yield return grand; }
    }

    protected override void Dispose(bool disposing)
    {
        // The thumbnails were created by this control, so they are disposed and detached before
        // the base disposal runs.
        if (disposing)
            foreach (var preview in Descendants(this).OfType<PictureBox>())
            {
                preview.Image?.Dispose();
                preview.Image = null;
            }
        base.Dispose(disposing);
    }
}
