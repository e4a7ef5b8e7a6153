/*
 * Shows one option group as a carousel: a caption, the selected choice's title and description,
 * arrow buttons with hint labels naming the neighbouring choices, and a wrapping row of preview
 * thumbnails. The selection is not cached here; it lives in the shared WizardSelectionState under
 * the group's id. Select and the arrow buttons write to that state and then call RefreshChoice,
 * which reads it back and rebuilds texts, button states and previews. Previews are resolved under
 * ctx.Root, and each one opens a lightbox on click or on Enter/Space.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolmeDor;

internal sealed class OptionSelectorControl : UserControl
{
    private readonly PackageContext ctx;
    private readonly WizardSelectionState state;
    private readonly UserOptionGroup group;
    private readonly Label selectedTitle, selectedDescription, previousHint, nextHint;
    private readonly FlowLayoutPanel previews;
    private readonly OutlinedButton previousButton, nextButton;
    private readonly OutlinedPanel frame;


    internal OptionSelectorControl(PackageContext ctx, WizardSelectionState state, UserOptionGroup group)
    {
        this.ctx = ctx;
        this.state = state;
        this.group = group;
        DoubleBuffered = true;
        BackColor = UiTheme.WindowBackground;
        ForeColor = UiTheme.TextPrimary;
        Dock = DockStyle.Top;
        // Top docking plus GrowAndShrink autosizing lets the control's height follow its content,
        // so a wrapped preview row makes the whole group taller.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new(0, 0, 0, 22);

        Label caption = new() { AutoSize = false, Dock = DockStyle.Top, Height = 34, Font = UiTheme.CreateFont(UiFontRole.Heading, 15), ForeColor = UiTheme.TextPrimary, Text = group.Title, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
        frame = new OutlinedPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(18, 15, 18, 14), Margin = Padding.Empty, MinimumSize = new(640, 142), BorderColor = UiTheme.Line, CornerColor = UiTheme.LineStrong };
        // Two fixed 78px arrow columns sit around a stretching middle column; row 0 holds the
        // arrows and the selected text, row 1 the hints, and row 2 the previews spanning all three
        // columns.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, RowCount = 3, BackColor = Color.Transparent, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new(SizeType.Absolute, 78));
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new(SizeType.Absolute, 78));
        layout.RowStyles.Add(new() { SizeType = SizeType.AutoSize }); layout.RowStyles.Add(new() { SizeType = SizeType.AutoSize }); layout.RowStyles.Add(new() { SizeType = SizeType.AutoSize });

        previousButton = ArrowButton("‹"); nextButton = ArrowButton("›");
        previousButton.Click += (_, _) => MoveSelection(-1);
        nextButton.Click += (_, _) => MoveSelection(1);
        Panel selected = new() { Dock = DockStyle.Fill, Height = 78, BackColor = Color.Transparent, Margin = Padding.Empty };
        selectedTitle = new() { Dock = DockStyle.Top, Height = 34, Font = UiTheme.CreateFont(UiFontRole.Heading, 17), ForeColor = UiTheme.TextPrimary, TextAlign = ContentAlignment.BottomCenter, AutoEllipsis = true };
        selectedDescription = new() { Dock = DockStyle.Fill, Font = UiTheme.CreateFont(UiFontRole.Body, 11.5f), ForeColor = UiTheme.TextSecondary, TextAlign = ContentAlignment.TopCenter, AutoEllipsis = true, Padding = new(8, 4, 8, 0) };
        // The Fill description is added before the Top title so that the title docks first and
        // takes the top strip, and the description fills what is left.
        selected.Controls.Add(selectedDescription); selected.Controls.Add(selectedTitle);
        previousHint = HintLabel(ContentAlignment.MiddleLeft); nextHint = HintLabel(ContentAlignment.MiddleRight);
        previews = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Color.Transparent, Padding = new(0, 10, 0, 4), Margin = Padding.Empty };
        layout.Controls.Add(previousButton, 0, 0); layout.Controls.Add(selected, 1, 0); layout.Controls.Add(nextButton, 2, 0);
        layout.Controls.Add(previousHint, 0, 1); layout.Controls.Add(nextHint, 2, 1); layout.Controls.Add(previews, 0, 2); layout.SetColumnSpan(previews, 3);
        // The frame is added before the caption for the same docking reason: the caption claims
        // the top and the frame stacks below it.
        frame.Controls.Add(layout); Controls.Add(frame); Controls.Add(caption);
        // Runs only after every child exists, because RefreshChoice writes into the labels,
        // buttons and preview panel.
        RefreshChoice();
    }

    internal string GroupId => group.Id;
    internal string? SelectedChoiceId => state.SelectedSingle(group.Id)?.Id;
    /// <summary>
    /// Returns a new snapshot list; the next RefreshChoice disposes the boxes it holds.
    /// </summary>
    internal IReadOnlyList<PictureBox> PreviewPictureBoxes => previews.Controls.OfType<PictureBox>().ToList();

    internal void RefreshChoice()
    {
        UserOptionChoice? selectedChoice = state.SelectedSingle(group.Id);
        // This index is -1 when nothing is selected, and that blanks both hints below.
        int index = selectedChoice is null ? -1 : group.Choices.IndexOf(selectedChoice);
        // Hints name what the arrows select: they step through ready choices only, and a selection
        // that is not ready sits at -1 among them, as in MoveSelection.
        List<UserOptionChoice> ready = group.Choices.Where(choice => choice.IsReady).ToList();
        int readyIndex = ready.IndexOf(selectedChoice!);
        // With no selection the title shows a fixed fallback text and the description is emptied.
        selectedTitle.Text = selectedChoice?.DisplayName ?? "Вариант недоступен";
        selectedDescription.Text = selectedChoice?.Description ?? "";
        // Adding Count before the modulo keeps the index non-negative, so the hint wraps. With 4
        // ready choices and index 0: (0 - 1 + 4) % 4 = 3.
        previousHint.Text = index >= 0 && ready.Count > 1 ? ready[(readyIndex - 1 + ready.Count) % ready.Count].DisplayName : "";
        // This wraps forward, so with 4 ready choices and readyIndex 3 it gives (3 + 1) % 4 = 0.
        // If readyIndex is -1, next shows ready[0] and previous shows ready[2].
        nextHint.Text = index >= 0 && ready.Count > 1 ? ready[(readyIndex + 1) % ready.Count].DisplayName : "";
        // Arrows need at least two ready choices, which is the same threshold MoveSelection checks
        // before it moves.
        previousButton.Enabled = group.Choices.Count(choice => choice.IsReady) > 1;
        nextButton.Enabled = previousButton.Enabled;
        // The old thumbnails must be released before the list is rebuilt, or each refresh would
        // keep the earlier images alive.
        DisposePreviews();
        // Group images come first, then the choice's images, and repeats are dropped ignoring case
        // while the first occurrence is kept. The lightbox title falls back to the group title
        // when nothing is selected.
        foreach (string relative in group.EffectiveImages.Concat(selectedChoice?.EffectiveImages ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            AddPreview(relative, selectedChoice?.DisplayName ?? group.Title);
    }

    internal void Select(string choiceId)
    {
        // Writes through the shared state first, so the refresh that follows reads the new choice
        // back from it.
        state.SelectSingle(group.Id, choiceId);
        RefreshChoice();
    }

    private void MoveSelection(int offset)
    {
        List<UserOptionChoice> choices = group.Choices.Where(choice => choice.IsReady).ToList();
        if (choices.Count < 2) return;
        UserOptionChoice selected = state.SelectedSingle(group.Id)!;
        // With 3 ready choices, moving +1 from index 2 gives (2 + 1 + 3) % 3 = 0, and moving -1
        // from index 0 gives 2, so stepping wraps both ways.
        int next = (choices.IndexOf(selected) + offset + choices.Count) % choices.Count;
        state.SelectSingle(group.Id, choices[next].Id);
        RefreshChoice();
    }


    private void AddPreview(string relativePath, string title)
    {
        string path;
        // If the path cannot be resolved under the root, or the file is absent, no preview is
        // added and no error is shown.
        try { path = SafePaths.UnderRoot(ctx.Root, relativePath); } catch { return; }
        if (!File.Exists(path)) return;
        // Any failure while decoding or building the box skips this one preview, and the rest
        // still load.
        try
        {
            PictureBox picture = new()
            {
                BackColor = Color.FromArgb(8, 10, 12),
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Image = LoadThumbnail(path),
                Margin = new(7, 3, 7, 3),
                Size = new(260, 146),
                SizeMode = PictureBoxSizeMode.Zoom,
                TabStop = true,
                AccessibleDescription = "Открыть увеличенное изображение",
            };
            // FindForm is called at click time, so the lightbox gets whatever form hosts the
            // control at that moment.
            picture.Click += (_, _) => ImageLightbox.ShowFile(FindForm(), path, title);
            picture.KeyDown += (_, e) =>
            {
                if (e.KeyCode is Keys.Enter or Keys.Space)
                {
                    ImageLightbox.ShowFile(FindForm(), path, title);
                    // Marking the key handled and suppressing the key press stops Enter or Space
                    // from also reaching other handlers.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            previews.Controls.Add(picture);
        }
        catch { }
    }

    /// <summary>
    /// The decoded image is copied into a new Bitmap so that the returned image no longer needs the
    /// stream, which the using statements close on return.
    /// </summary>
    private static Image LoadThumbnail(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using Image source = Image.FromStream(stream);
        // The 520×292 target is twice the 260×146 box, and Zoom scales it down for display.
        return new Bitmap(source, Fit(source.Size, new(520, 292)));
    }

    /// <summary>
    /// Scales uniformly by the smaller ratio, and it can enlarge small images as well as shrink
    /// large ones. For example, 1920×1080 into 520×292 gives min(0.2708, 0.2704) = 0.2704, which
    /// produces 519×292. Each side is kept at least 1px.
    /// </summary>
    private static Size Fit(Size source, Size bounds)
    {
        double scale = Math.Min((double)bounds.Width / source.Width, (double)bounds.Height / source.Height);
        return new(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
    }

    private static OutlinedButton ArrowButton(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        Font = UiTheme.CreateFont(UiFontRole.Display, 22),
        MinimumSize = new(48, 48),
        Margin = new(8, 10, 8, 12),
        AccessibleDescription = text == "‹" ? "Предыдущий вариант" : "Следующий вариант",
    };

    private static Label HintLabel(ContentAlignment alignment) => new() { AutoSize = false, Dock = DockStyle.Fill, Height = 28, Font = UiTheme.CreateFont(UiFontRole.Body, 8.5f), ForeColor = UiTheme.TextDisabled, TextAlign = alignment, AutoEllipsis = true };

    private void DisposePreviews()
    {
        // Each box's Image is disposed separately from the box. The collection is copied first so
        // the loop does not iterate the live collection while disposing from it.
        foreach (PictureBox picture in previews.Controls.OfType<PictureBox>().ToList()) { picture.Image?.Dispose(); picture.Dispose(); }
        previews.Controls.Clear();
    }
    protected override void Dispose(bool disposing) { if (disposing) DisposePreviews(); base.Dispose(disposing); }
}
