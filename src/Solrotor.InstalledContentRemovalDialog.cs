/*
 * Lets the user search installed content under a game root and mark groups of files for removal.
 * The typed query goes to the service's Search, and each returned group becomes a checkable list
 * item. Selecting an item fills a read-only box with that group's name, origin, totals and file
 * list. The dialog deletes nothing itself. On confirm it stores the checked groups in
 * SelectedGroups, sets DialogResult to OK and closes, so the caller should read SelectedGroups
 * only after an OK result.
 */
namespace SolmeDor;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public sealed class InstalledContentFileCandidate
{
    public string TargetRoot { get; init; } = "Data";
    public string RelativePath { get; init; } = "";
    public string InstalledHash { get; init; } = "";
    public long InstalledSize { get; init; }
    /// <summary>
    /// Delegates to the service's ManifestKey with TargetRoot and RelativePath, so the key format
    /// is decided there and not here.
    /// </summary>
    internal string Key => InstalledContentRemovalService.ManifestKey(TargetRoot, RelativePath);
}

public sealed class InstalledContentGroup
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Origin { get; init; } = "";
    public List<InstalledContentFileCandidate> Files { get; init; } = new();
    /// <summary>
    /// Computed again on every read by summing InstalledSize, so it is 0 for an empty Files list.
    /// </summary>
    public long TotalSize => Files.Sum(file => file.InstalledSize);
}

internal sealed class InstalledContentRemovalDialog : Form
{
    private readonly InstalledContentRemovalService _service;
    private readonly string _gameRoot;
    private readonly TextBox _query;
    private readonly CheckedListBox _results;
    private readonly TextBox _details;
    private readonly Label _summary;

    /// <summary>
    /// Starts empty and is set only by the remove button. When nothing is checked it becomes an
    /// empty list and the dialog stays open.
    /// </summary>
    internal IReadOnlyList<InstalledContentGroup> SelectedGroups { get; private set; } = Array.Empty<InstalledContentGroup>();

    internal InstalledContentRemovalDialog(InstalledContentRemovalService service, string gameRoot)
    {
        _service = service;
        _gameRoot = gameRoot;
        Text = "Удаление установленного мода";
        // With no border there is no title bar close box, so the form closes through its buttons
        // or through Escape via CancelButton.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(920, 650);
        MinimumSize = new Size(820, 580);
        BackColor = UiTheme.WindowBackground;
        ForeColor = UiTheme.TextPrimary;
        Padding = new Padding(18);
        ShowIcon = false;
        ShowInTaskbar = false;

        var card = new OutlinedPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(26, 22, 26, 22),
            BackColor = UiTheme.Surface,
            BorderColor = UiTheme.LineSubtle
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        };
        // Seven rows from top to bottom: heading, search row, summary, results list, details
        // caption, details box and action buttons. The two percent rows split the height left over
        // after the fixed rows, 54 to 46.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Найти и удалить установленный мод",
            Font = UiTheme.CreateFont(UiFontRole.Heading, 19, FontStyle.Regular),
            ForeColor = UiTheme.TextPrimary,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        var searchRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 2, 0, 6)
        };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154));
        _query = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.CreateFont(UiFontRole.Body, 11, FontStyle.Regular),
            BackColor = UiTheme.Card,
            ForeColor = UiTheme.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle
        };
        var find = new OutlinedButton { Text = "НАЙТИ", Dock = DockStyle.Fill, Margin = new Padding(12, 0, 0, 0), Secondary = true };
        find.Click += (_, _) => Search();
        // Pressing Enter in the query box runs the same search as the button. SuppressKeyPress
        // keeps the key from being passed on to the TextBox.
        _query.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                Search();
            }
        };
        searchRow.Controls.Add(_query, 0, 0);
        searchRow.Controls.Add(find, 1, 0);
        layout.Controls.Add(searchRow, 0, 1);

        _summary = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Поиск выполняется по файлам, которые сейчас реально находятся в выбранной Skyrim\\Data.",
            Font = UiTheme.CreateFont(UiFontRole.Body, 9.5f, FontStyle.Regular),
            ForeColor = UiTheme.TextSecondary,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        layout.Controls.Add(_summary, 0, 2);

        // CheckOnClick lets one click toggle an item's check. Selecting an item also refreshes the
        // details box through SelectedIndexChanged.
        _results = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            BackColor = UiTheme.Card,
            ForeColor = UiTheme.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Font = UiTheme.CreateFont(UiFontRole.Body, 10.5f, FontStyle.Regular),
            HorizontalScrollbar = true,
            IntegralHeight = false
        };
        // This also fires when Search sets SelectedIndex to 0, which is how the details box gets
        // filled after each search.
        _results.SelectedIndexChanged += (_, _) => ShowDetails();
        layout.Controls.Add(_results, 0, 3);

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Состав выбранного результата",
            Font = UiTheme.CreateFont(UiFontRole.Body, 9.5f, FontStyle.Regular),
            ForeColor = UiTheme.TextSecondary,
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 4);
        _details = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = UiTheme.Card,
            ForeColor = UiTheme.TextSecondary,
            BorderStyle = BorderStyle.FixedSingle,
            Font = UiTheme.CreateFont(UiFontRole.Body, 9, FontStyle.Regular)
        };
        layout.Controls.Add(_details, 0, 5);

        // A right-to-left flow puts the first control added at the right edge, so the order is
        // remove at the right, then select all, then cancel at the left.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 0)
        };
        // Its DialogResult of Cancel closes the form with that result without needing a click
        // handler.
        var close = new OutlinedButton { Text = "ОТМЕНА", Width = 126, Height = 42, Secondary = true, DialogResult = DialogResult.Cancel };
        var removeChecked = new OutlinedButton { Text = "УДАЛИТЬ ВЫБРАННОЕ", Width = 210, Height = 42, BorderColor = UiTheme.LineStrong };
        removeChecked.Click += (_, _) =>
        {
            // Only GroupItem objects are ever added to the list, so the Cast holds. CheckedItems
            // reflects only the latest search, because Search clears Items first.
            SelectedGroups = _results.CheckedItems.Cast<GroupItem>().Select(item => item.Group).ToList();
            if (SelectedGroups.Count == 0)
            {
                SolrotorDialog.Show(this, "Удаление", "Отметьте галочкой хотя бы один найденный элемент.");
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        var selectAll = new OutlinedButton { Text = "ВЫБРАТЬ ВСЕ", Width = 154, Height = 42, Secondary = true };
        selectAll.Click += (_, _) =>
        {
            // Checks every item currently listed. It does not change the selection, so the details
            // box keeps showing the same group.
            for (var index = 0; index < _results.Items.Count; index++)
                _results.SetItemChecked(index, true);
        };
        actions.Controls.Add(removeChecked);
        actions.Controls.Add(selectAll);
        actions.Controls.Add(close);
        layout.Controls.Add(actions, 0, 6);
        card.Controls.Add(layout);
        Controls.Add(card);
        // Escape acts as a click on the cancel button.
        CancelButton = close;
        // Focuses the query box once the form is shown, so the user can type straight away.
        Shown += (_, _) => _query.Focus();
    }

    /// <summary>
    /// Replaces the list with the service's groups for the current game root and query text. If the
    /// service throws, its message is shown and, because the throw comes before Clear, the previous
    /// results stay listed.
    /// </summary>
    private void Search()
    {
        try
        {
            var groups = _service.Search(_gameRoot, _query.Text);
            // Suspends repainting while the items are replaced one by one.
            _results.BeginUpdate();
            _results.Items.Clear();
            foreach (var group in groups)
                _results.Items.Add(new GroupItem(group), false);
            _results.EndUpdate();
            _summary.Text = groups.Count == 0
                ? "В текущей Data совпадений нет. Попробуйте название мода, плагина или часть пути."
                : $"В текущей Data найдено групп: {groups.Count}. Отметьте нужные элементы; перед удалением будет ещё одно подтверждение.";
            // Clears the old details first. If there are results, selecting index 0 raises
            // SelectedIndexChanged and ShowDetails fills the box for the first group; with no
            // results the box stays empty.
            _details.Clear();
            if (_results.Items.Count > 0)
                _results.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            SolrotorDialog.Show(this, "Поиск установленного содержимого", ex.Message);
        }
    }

    private void ShowDetails()
    {
        // Covers the case of no selection, for example after Items.Clear, by emptying the box.
        if (_results.SelectedItem is not GroupItem item)
        {
            _details.Clear();
            return;
        }
        var group = item.Group;
        // Header lines are the name, the origin, and the file count with its formatted size,
        // followed by a blank separator line.
        var lines = new List<string>
        {
            group.DisplayName,
            group.Origin,
            $"Файлов: {group.Files.Count}; размер: {FormatSize(group.TotalSize)}",
            ""
        };
        // Lists at most 200 entries as root:path. For example, a group of 250 files shows 200
        // lines plus one trailing line that counts the remaining 50.
        lines.AddRange(group.Files.Take(200).Select(file => $"{file.TargetRoot}:{file.RelativePath}"));
        if (group.Files.Count > 200)
            lines.Add($"…ещё {group.Files.Count - 200}");
        _details.Lines = lines.ToArray();
    }

    /// <summary>
    /// Picks the largest unit the value reaches, in steps of 1024, using current-culture number
    /// formatting. For example, 1536 gives 1.5 in the kilobyte unit and 1572864 gives 1.5 in the
    /// megabyte unit, while values under 1024, including negatives, print as whole bytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:F2} ГБ";
        if (bytes >= 1024L * 1024) return $"{bytes / 1024.0 / 1024:F1} МБ";
        if (bytes >= 1024L) return $"{bytes / 1024.0:F1} КБ";
        return $"{bytes} Б";
    }

    /// <summary>
    /// Wraps a group so the list shows the ToString text, and the group can be recovered from
    /// checked or selected items.
    /// </summary>
    private sealed class GroupItem
    {
        internal InstalledContentGroup Group { get; }
        internal GroupItem(InstalledContentGroup group) => Group = group;
        /// <summary>
        /// The list label is the name followed by a bracketed origin, file count and formatted
        /// total size.
        /// </summary>
        public override string ToString() => $"{Group.DisplayName}   [{Group.Origin}; {Group.Files.Count} файлов; {FormatSize(Group.TotalSize)}]";
    }
}
