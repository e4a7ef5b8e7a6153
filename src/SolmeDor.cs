/*
 * Supplies several parts of an installer: a manifest record for archive parts, a panel that paints
 * a cached soft-light background, helpers that move files and folders into a cache and back, and
 * the layout of choice cards. ChoiceGroup places its cards in a grid and gives every card the
 * height of the tallest one. When a card has emphasized substrings, ChoiceGroup measures its
 * description with ChoiceDescriptionText, so the height matches the bold-aware wrapping that
 * ChoiceDescriptionText.Draw paints. ChoicePreviewLayout maps a group and a choice to a normalized
 * cell of a shared preview strip. CacheStorage keeps no state; the path returned by MoveFile or
 * MoveDirectory is the cached path that RestoreFile or RestoreDirectory takes back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SolmeDor;

#region src/App/ArchivePart.cs

/// <summary>
/// Archive-part manifest entry.
/// </summary>
public sealed class ArchivePart
{
    public int Order { get; set; }
    /// <summary>
    /// String properties start empty instead of null, so readers can compare them without null
    /// checks; TargetRoot starts as "Data" unless the manifest sets it.
    /// </summary>
    public string Id { get; set; } = "";
    public string File { get; set; } = "";
    public string TargetRoot { get; set; } = "Data";
    public string ComponentId { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public long UnpackedSize { get; set; }
    public int FileCount { get; set; }

    public bool ArchiveTestPassed { get; set; }
}
#endregion

#region src/Visual/AtmospherePanel.cs

/// <summary>
/// Panel whose background is a cached surface with two soft radial light fields, rebuilt when the size or back color changes.
/// </summary>
internal sealed class AtmospherePanel : Panel
{
    /// <summary>
    /// Holds the painted background, reused across paints until the client size or the back color
    /// differs; it is owned and disposed by this panel.
    /// </summary>
    private Bitmap? surface;
    private Color surfaceColor;

    internal AtmospherePanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        BackColor = UiTheme.WindowBackground;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Skips panels smaller than 2 pixels in either direction, so no degenerate bitmap or
        // gradient is ever built.
        if (Width < 2 || Height < 2)
            return;
        // A null surface gives a null Size, which never equals ClientSize, so the first paint
        // always builds the bitmap.
        if (surface?.Size != ClientSize || surfaceColor != BackColor)
        {
            surface?.Dispose();
            surface = new Bitmap(Width, Height, global::System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            surfaceColor = BackColor;
            using Graphics g = Graphics.FromImage(surface);
            g.Clear(BackColor);
            // Builds a faint cool light whose ellipse spans x from -0.65W to 1.0W, centering it
            // near (0.175W, 0.15H), so mostly its fading edge shows in the upper left.
            Light(g, new RectangleF(-Width * 0.65f, -Height * 0.65f, Width * 1.65f, Height * 1.60f), Color.FromArgb(9, 125, 150, 166));
            // Builds a fainter warm light whose ellipse runs from 0.3W to 1.5W and 0.3H to 1.7H;
            // its center lies at (0.9W, 1.0H), near the bottom right corner.
            Light(g, new RectangleF(Width * 0.30f, Height * 0.30f, Width * 1.20f, Height * 1.40f), Color.FromArgb(5, 151, 104, 66));
        }
        e.Graphics.DrawImageUnscaled(surface!, Point.Empty);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            surface?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Fills an ellipse with a radial gradient that runs from the center color to fully transparent
    /// at the rim; the low alpha of the callers keeps each light subtle over the cleared color.
    /// </summary>
    private static void Light(Graphics g, RectangleF area, Color center)
    {
        using var path = new GraphicsPath();
        path.AddEllipse(area);
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = center,
            SurroundColors = [Color.Transparent]
        };
        g.FillPath(brush, path);
    }
}
#endregion

#region src/Installation/CacheStorage.cs

/// <summary>
/// Moves files and directories into the installation cache and back. Colliding cache names get a numeric suffix, and empty
/// parent directories are pruned without leaving the given boundary root.
/// </summary>
internal static class CacheStorage
{
    /// <summary>
    /// Places the cache under the package root, so cached items share that root's volume and drive.
    /// </summary>
    internal static string Root(PackageContext context) => Path.Combine(context.Root, "cache");

    internal static string MoveFile(string sourcePath, string cacheRoot, string relativePath)
    {
        // A missing source returns an empty string instead of throwing, so callers can treat "" as
        // "nothing was cached".
        if (!File.Exists(sourcePath))
            return "";
        string target = UniquePath(SafePaths.UnderRoot(cacheRoot, relativePath), false);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Clears attributes such as read-only before the move, so the file can later be restored
        // or deleted without attribute errors.
        File.SetAttributes(sourcePath, FileAttributes.Normal);
        File.Move(sourcePath, target);
        return target;
    }

    internal static string MoveDirectory(string sourcePath, string cacheRoot, string relativePath)
    {
        if (!Directory.Exists(sourcePath))
            return "";
        string target = UniquePath(SafePaths.UnderRoot(cacheRoot, relativePath), true);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(sourcePath, target);
        return target;
    }

    internal static void RestoreFile(string cachedPath, string targetPath)
    {
        if (!File.Exists(cachedPath))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // File.Move here does not overwrite, so an existing target is unlocked and deleted first;
        // otherwise the restore would throw.
        if (File.Exists(targetPath))
        {
            File.SetAttributes(targetPath, FileAttributes.Normal);
            File.Delete(targetPath);
        }
        File.Move(cachedPath, targetPath);
    }

    internal static void RestoreDirectory(string cachedPath, string targetPath)
    {
        if (!Directory.Exists(cachedPath))
            return;
        // Removes any existing target tree first, because Directory.Move fails when the
        // destination exists.
        if (Directory.Exists(targetPath))
            Directory.Delete(targetPath, true);
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        Directory.Move(cachedPath, targetPath);
    }

    internal static void PruneEmptyParents(string path, string boundaryRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(boundaryRoot))
            return;
        string boundary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(boundaryRoot));
        string prefix = boundary + Path.DirectorySeparatorChar;
        string current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Walks upward and deletes each directory that is empty and lies strictly inside the
        // boundary. For example, with boundary C:\p\cache and path C:\p\cache\a\b, it deletes b,
        // then a if a is now empty, and stops at cache. The boundary itself and anything outside
        // it are never removed.
        while (!current.Equals(boundary, StringComparison.OrdinalIgnoreCase)
            && current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(current)
            && !Directory.EnumerateFileSystemEntries(current).Any())
        {
            Directory.Delete(current);
            current = Path.GetDirectoryName(current) ?? boundary;
        }
    }

    /// <summary>
    /// Returns the requested path if nothing occupies it; otherwise it appends -2, -3 and so on
    /// before the extension until it finds a free name. For example, a.txt becomes a-2.txt, and a
    /// folder named Data becomes Data-2.
    /// </summary>
    private static string UniquePath(string requested, bool isDirectory)
    {
        if (!File.Exists(requested) && !Directory.Exists(requested))
            return requested;
        string directory = Path.GetDirectoryName(requested)!;
        string stem = isDirectory ? Path.GetFileName(requested) : Path.GetFileNameWithoutExtension(requested);
        string extension = isDirectory ? "" : Path.GetExtension(requested);
        for (int attempt = 2; ; attempt++)
        {
            string candidate = Path.Combine(directory, $"{stem}-{attempt}{extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }
}
#endregion

#region src/Widgets/ChoiceDescriptionText.cs

/// <summary>
/// Lays out a card description word by word, wrapping to the available width. Occurrences of the emphasized substrings are split
/// into their own fragments, measured in the bold description font and drawn in the strong color.
/// </summary>
internal static class ChoiceDescriptionText
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    /// <summary>
    /// Turns text into positioned fragments and a total height. Every occurrence of each emphasis
    /// string becomes a character span. Occurrences of one marker never overlap, because the search
    /// resumes after each match, but spans from different markers may overlap.
    /// </summary>
    private static (List<Positioned> Items, int Height) Layout(string text, Font regular, Font? bold, int width, IReadOnlyList<string> emphasis)
    {
        var spans = new List<(int Start, int End)>();
        foreach (string marker in emphasis.Where(s => !string.IsNullOrEmpty(s)))
        {
            int position = 0;
            while ((position = text.IndexOf(marker, position, StringComparison.Ordinal)) >= 0)
            {
                spans.Add((position, position + marker.Length));
                position += marker.Length;
            }
        }
        var items = new List<Positioned>();
        int x = 0, y = 0;
        // Takes the line height once, by measuring a fixed two-character sample in the regular
        // font; every line advances by this amount, whatever fonts its fragments use.
        int lineHeight = TextRenderer.MeasureText("Аg", regular, Size.Empty, Flags).Height;
        // Tokenizes into line breaks, runs of horizontal whitespace, and runs of non-whitespace,
        // so each word wraps as a unit and explicit newlines force a new line.
        foreach (Match match in Regex.Matches(text, "\\r\\n|\\r|\\n|[^\\S\\r\\n]+|[^\\s]+"))
        {
            if (match.Value is "\n" or "\r" or "\r\n")
            {
                x = 0;
                y += lineHeight;
                continue;
            }
            bool space = string.IsNullOrWhiteSpace(match.Value);
            // Drops whitespace at the start of a line, so wrapped lines never begin with an
            // indent.
            if (space && x == 0)
                continue;
            // Cuts a token wherever an emphasis span starts or ends inside it. For example,
            // "bold," with the span "bold" splits into "bold" and ",", and only the first piece
            // counts as emphasized, since its start lies in a span.
            var boundaries = new SortedSet<int> { match.Index, match.Index + match.Length };
            foreach ((int start, int end) in spans)
            {
                if (start > match.Index && start < match.Index + match.Length)
                    boundaries.Add(start);
                if (end > match.Index && end < match.Index + match.Length)
                    boundaries.Add(end);
            }
            int[] points = boundaries.ToArray();
            var pieces = new List<Run>();
            for (int i = 0; i < points.Length - 1; i++)
            {
                string piece = text[points[i]..points[i + 1]];
                bool emphasize = spans.Any(s => points[i] >= s.Start && points[i] < s.End);
                int pieceWidth = TextRenderer.MeasureText(piece, emphasize ? bold ?? regular : regular, Size.Empty, Flags).Width;
                pieces.Add(new Run(piece, emphasize, pieceWidth));
            }
            int pieceTotal = pieces.Sum(r => r.Width);
            // Wraps the whole token when it would overflow a line that already has content. A
            // token wider than the width at the start of a line is placed anyway and overflows. A
            // space that triggers a wrap is discarded.
            if (x > 0 && x + pieceTotal > width)
            {
                x = 0;
                y += lineHeight;
                if (space)
                    continue;
            }
            foreach (Run piece in pieces)
            {
                items.Add(new Positioned(piece, x, y));
                x += piece.Width;
            }
        }
        // The height counts the last line as well, so empty text still measures one line height.
        return (items, y + lineHeight);
    }

    /// <summary>
    /// Returns null when the family has no bold style; the callers then fall back to the regular
    /// font for emphasized pieces.
    /// </summary>
    private static Font? Bold(Font font) =>
        font.FontFamily.IsStyleAvailable(FontStyle.Bold) ? new Font(font.FontFamily, font.Size, FontStyle.Bold, font.Unit) : null;

    internal static int Measure(string text, Font font, int width, IReadOnlyList<string> emphasis)
    {
        using Font? strong = Bold(font);
        return Layout(text, font, strong, width, emphasis).Height;
    }

    internal static void Draw(Graphics graphics, string text, Font font, Rectangle bounds, Color normal, Color strong, IReadOnlyList<string> emphasis)
    {
        using Font? strongFont = Bold(font);
        var layout = Layout(text, font, strongFont, bounds.Width, emphasis);
        GraphicsState state = graphics.Save();
        // Clips drawing to the bounds, so overflowing words are cut at the card edge; the finally
        // block restores the previous clip even if drawing throws.
        graphics.SetClip(bounds, CombineMode.Intersect);
        try
        {
            foreach (Positioned item in layout.Items)
            {
                Run run = item.Run;
                // Each fragment is as tall as the whole layout and starts at its line's y, so text
                // draws from the top of the fragment on its own line.
                var fragment = new Rectangle(bounds.X + item.X, bounds.Y + item.Y, run.Width + 3, layout.Height);
                UiText.Draw(graphics, run.Text, run.Emphasis ? strongFont ?? font : font, fragment, run.Emphasis ? strong : normal, Flags);
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    private record Run(string Text, bool Emphasis, int Width);

    private record Positioned(Run Run, int X, int Y);
}
#endregion

#region src/Widgets/ChoiceGroup.cs

/// <summary>
/// A captioned section of the choice panel. It only paints its caption; the cards inside carry their own chrome, so no border is
/// drawn or reserved.
/// </summary>
internal sealed class ChoiceGroup : GroupBox
{
    private readonly bool images;

    /// <summary>
    /// Hidden from designer serialization, so the button reference is only set in code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Button? HeaderAction { get; set; }

    internal ChoiceGroup(bool images)
    {
        this.images = images;
        AutoSize = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = UiTheme.Surface;
        ForeColor = UiTheme.TextPrimary;
        Font = UiTheme.CreateFont(UiFontRole.Heading, 20F);
        Margin = new Padding(0, 0, 0, 30);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The header button is excluded, so only actual cards take part in the grid.
        Control[] cards = Controls.Cast<Control>().Where(control => control != HeaderAction).ToArray();
        if (cards.Length == 0 || Width < 100)
            return;
        // Fits as many fixed-width columns as the width allows, limited to the card count. For
        // example, Width 1000 with images gives 1000/240 = 4 columns, each (1000 - 14*3)/4 = 239
        // wide.
        int columns = Math.Max(1, Math.Min(cards.Length, Width / (images ? 240 : 250)));
        // Five text-only cards go on a single row at 780 pixels or more, and otherwise in rows of
        // three.
        if (!images && cards.Length == 5)
            columns = Width >= 780 ? 5 : 3;
        int cardWidth = (Width - 14 * (columns - 1)) / columns;
        int cardHeight = images ? 278 : 140;
        if (!images && cards.Length == 5)
            cardHeight = 84;
        using Font titleFont = UiTheme.CreateFont(UiFontRole.Body, 12.5F);
        using Font descriptionFont = UiTheme.CreateFont(UiFontRole.Body, 12F);
        foreach (Control card in cards)
        {
            if (card is not IChoiceCard choice)
                continue;
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            // The widths subtract fixed insets (66 for the title and 40 for the description) to
            // match the area the card draws in; at least 1 is kept so measuring never gets a zero
            // width.
            int titleHeight = TextRenderer.MeasureText(card.Text, titleFont, new Size(Math.Max(1, cardWidth - 66), 1000), flags).Height;
            int descriptionHeight = !string.IsNullOrWhiteSpace(choice.Description)
                ? TextRenderer.MeasureText(choice.Description!, descriptionFont, new Size(Math.Max(1, cardWidth - 40), 1000), flags).Height
                : 0;
            // With emphasis, the plain word-break height is replaced by the bold-aware layout
            // height, because bold pieces can wrap differently.
            if (choice.EmphasizedText.Count > 0)
                descriptionHeight = ChoiceDescriptionText.Measure(choice.Description!, descriptionFont, Math.Max(1, cardWidth - 40), choice.EmphasizedText);
            int wantedHeight = (choice.HasPreview ? 185 : 20) + titleHeight + 14 + descriptionHeight + 22;
            // Every card shares the tallest wanted height, so rows stay aligned; controls that are
            // not IChoiceCard are still placed but do not raise this height.
            cardHeight = Math.Max(cardHeight, wantedHeight);
        }
        // Leaves 44 pixels for the caption only when there is caption text.
        int x = 0, y = string.IsNullOrWhiteSpace(Text) ? 0 : 44;
        if (HeaderAction is not null)
        {
            HeaderAction.SetBounds(0, y, Math.Min(180, Width), 40);
            y += 54;
        }
        for (int i = 0; i < cards.Length; i++)
        {
            cards[i].SetBounds((i % columns) * (cardWidth + 14), y + (i / columns) * (cardHeight + 12), cardWidth, cardHeight);
        }
        // Grows the group to fit every row. For example, 7 cards in 3 columns give 3 rows of
        // cardHeight + 12 below the header offset.
        Height = y + (int)Math.Ceiling(cards.Length / (double)columns) * (cardHeight + 12);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paints only the background and caption, not the base GroupBox drawing, so no frame
        // appears around the cards.
        e.Graphics.Clear(BackColor);
        UiText.Draw(e.Graphics, Text, Font, new Rectangle(4, 0, Width - 8, 40), ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
    }
}
#endregion

#region src/Widgets/ChoicePreviewLayout.cs

/// <summary>
/// Geometry for choice thumbnails taken from shared preview strips. Values are normalized to the strip image.
/// </summary>
internal static class ChoicePreviewLayout
{
    /// <summary>
    /// Keys match case-insensitively, and each array lists choice ids in the left-to-right order of
    /// their cells in the group's strip.
    /// </summary>
    private static readonly Dictionary<string, string[]> Columns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cbbe-body-type"] = ["slim", "curvy", "vanilla"],
        ["cbbe-base-layer"] = ["game-underwear", "modern-underwear", "nude"],
        ["cbbe-underwear-style"] = ["normal", "revealing"],
        ["skysight-head-age"] = ["skysight-head-normal-age", "skysight-head-slightly-younger", "skysight-head-young"],
        ["skysight-skin"] = ["skysight-clean-with-hair", "skysight-dirty-with-hair", "skysight-clean-without-hair", "skysight-dirty-without-hair"],
    };

    /// <summary>The cell of a horizontal strip that belongs to the choice, or the whole image when the group or choice has no strip.</summary>
    internal static RectangleF Window(string groupId, string choiceId)
    {
        if (!Columns.TryGetValue(groupId, out string[]? order))
            return new RectangleF(0, 0, 1, 1);
        int i = Array.FindIndex(order, id => id.Equals(choiceId, StringComparison.OrdinalIgnoreCase));
        // Insets each cell slightly so its edges stay inside the cell. For a three-cell strip and
        // index 1, this gives x = 1/3 + 0.002 ≈ 0.335, width = 1/3 - 0.004 ≈ 0.329, y = 0.004 and
        // height = 0.992.
        return i < 0 ? new RectangleF(0, 0, 1, 1) : new RectangleF(i / (float)order.Length + 0.002f, 0.004f, 1f / order.Length - 0.004f, 0.992f);
    }
}
#endregion
