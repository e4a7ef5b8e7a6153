/*
 * Builds a borderless WinForms window, or an embedded panel, where the user picks a Skyrim folder
 * and install options, and turns those picks into an InstallSelection. The constructor first tries
 * to restore an earlier selection from a state file under the game folder, then BuildUi creates
 * one tab per options page, with cards for each group's choices. Radio and checkbox handlers keep
 * the shared _single and _multiple maps current, and each radio change re-runs
 * UpdateConditionalGroups to show or hide dependent groups. Confirm checks the folder and the
 * choices, resolves page combinations into component ids and either raises SelectionConfirmed or
 * closes as a dialog.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SolmeDor;

public sealed class InstallOptionsForm : Form
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint windowHandle, string? subAppName, string? subIdList);

    /// <summary>
    /// ReleaseCapture and SendMessage are used only by DragWindow, so that pressing on the custom
    /// title bar can move the borderless window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint windowHandle, int message, nint wParam, nint lParam);

    /// <summary>
    /// Width in client pixels of the strip along each edge that WndProc reports as a resize border.
    /// </summary>
    private const int ResizeBorder = 8;
    /// <summary>
    /// Hit-test codes that WndProc reads from and writes into the result of the non-client hit-test
    /// message.
    /// </summary>
    private const int WmNcHitTest = 0x84;
    private const int HtClient = 1;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    private readonly PackageContext _ctx;
    private readonly bool _embedded;
    private readonly InstallSelection? _initialSelection;
    private readonly string? _restoreError;
    /// <summary>
    /// Set only by Confirm, once every check has passed; a standalone caller reads it after the
    /// dialog returns OK.
    /// </summary>
    public InstallSelection? Selection { get; private set; }
    private readonly TextBox _gamePath;
    /// <summary>
    /// Maps a single-select group id to the chosen choice. Keys are case-insensitive, and a group
    /// with no ready choice and no saved pick has no entry at all.
    /// </summary>
    private readonly Dictionary<string, UserOptionChoice> _single = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a multiple-select group id to its checked choices. The checkbox handlers change these
    /// same list objects in place, so the map must keep the list it was given and never swap in a
    /// new one.
    /// </summary>
    private readonly Dictionary<string, List<UserOptionChoice>> _multiple = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Controls of groups that have an EnabledWhenChoiceId; UpdateConditionalGroups toggles them by
    /// group id.
    /// </summary>
    private readonly Dictionary<string, Control> _conditionalGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Preview cache keyed by image path, filled by LoadUnlocked while the UI is built and disposed
    /// at the end of the constructor.
    /// </summary>
    private readonly Dictionary<string, Image> _buildingPreviews = new(StringComparer.OrdinalIgnoreCase);
    internal bool IsEmbeddedForTest => _embedded;
    internal event Action<InstallSelection>? SelectionConfirmed;
    internal event Action? SelectionCancelled;
    /// <summary>
    /// In embedded mode the form has no chrome, no minimum size and no border padding, and it
    /// reports its outcome through the two events instead of DialogResult.
    /// </summary>
    public InstallOptionsForm(PackageContext ctx, string initialGameRoot, bool embedded = false)
    {
        _gamePath = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        SuspendLayout();
        _ctx = ctx;
        _embedded = embedded;
        UiTheme.Initialize(null);
        _gamePath.Text = initialGameRoot;
        // A saved state is looked for only under the folder given at construction; a folder picked
        // later by Browse does not trigger another restore.
        var statePath = Path.Combine(initialGameRoot, ".solrotor-client", "state", "install-state.json");
        if (File.Exists(statePath))
        {
            try
            {
                // A file that parses to null, or that belongs to a different PackId, is treated
                // like unreadable data. Only the listed exception types are caught, so any other
                // error still escapes the constructor.
                var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath), JsonSupport.Options)
                    ?? throw new InvalidDataException("Пустое состояние установки.");
                if (!state.PackId.Equals(ctx.Package.PackId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Состояние принадлежит другому пакету.");
                }
                _initialSelection = InstallSelectionPersistence.Restore(ctx, state);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or JsonException or InvalidOperationException or ArgumentException)
            {
                // The error is kept rather than thrown, so the form still opens with default
                // choices while Confirm refuses to go on.
                _restoreError = exception.Message;
            }
        }
        Text = "Выбор конфигурации Solrotor";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1120, 760);
        MinimumSize = embedded ? Size.Empty : new Size(900, 620);
        FormBorderStyle = FormBorderStyle.None;
        // In standalone mode the 1-pixel padding lets this back color show as a thin frame around
        // the shell, which is filled with WindowBackground.
        BackColor = embedded ? UiTheme.WindowBackground : UiTheme.LineSubtle;
        ForeColor = UiTheme.TextPrimary;
        Font = UiTheme.BodyFont;
        Padding = embedded ? Padding.Empty : new Padding(1);
        DoubleBuffered = true;
        // The finally block disposes the cached previews even if building fails. It is safe
        // because every preview got its own copy of the bitmap from LoadUnlocked.
        try
        {
            BuildUi();
        }
        finally
        {
            foreach (var image in _buildingPreviews.Values)
            {
                image.Dispose();
            }
            _buildingPreviews.Clear();
            ResumeLayout(true);
        }
    }

    private void BuildUi()
    {
        var surface = new AtmospherePanel { Dock = DockStyle.Fill };
        var root = new SmoothTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new(36, 16, 36, 18),
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Three rows: an 88 px folder row, the tab host taking all remaining height, and a 64 px
        // row of buttons.
        root.RowStyles.Add(new(SizeType.Absolute, 88));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 64));
        root.SuspendLayout();
        var pathRow = new SmoothTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = new(0, 0, 0, 18)
        };
        pathRow.ColumnStyles.Add(new(SizeType.Percent, 100));
        pathRow.ColumnStyles.Add(new(SizeType.Absolute, 150));
        pathRow.RowStyles.Add(new(SizeType.Absolute, 26));
        pathRow.RowStyles.Add(new(SizeType.Percent, 100));
        var pathLabel = new Label
        {
            Text = "ПАПКА SKYRIM ANNIVERSARY EDITION — RUNTIME 1.6.1170",
            Dock = DockStyle.Fill,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 9.5F),
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        pathRow.Controls.Add(pathLabel, 0, 0);
        pathRow.SetColumnSpan(pathLabel, 2);
        _gamePath.ForeColor = UiTheme.TextPrimary;
        pathRow.Controls.Add(new MaterialInput(_gamePath) { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 1);
        // The negative margins let the button reach a little past its 150 px cell, presumably to
        // line up its height with the input beside it.
        var browse = new OutlinedButton
        {
            Text = "ВЫБРАТЬ…",
            Dock = DockStyle.Fill,
            Margin = new(8, -3, -5, -3),
            Font = UiTheme.CreateFont(UiFontRole.Body, 10.5F)
        };
        browse.Click += (_, _) => BrowseForGame();
        pathRow.Controls.Add(browse, 1, 1);
        root.Controls.Add(pathRow, 0, 0);
        var steps = new StepTabHost { Dock = DockStyle.Fill, Margin = Padding.Empty };
        steps.SuspendLayout();
        steps.Tabs.SuspendLayout();
        foreach (var page in _ctx.UserOptions.Pages)
        {
            var tab = new TabPage(page.Title)
            {
                Name = page.Id,
                Padding = Padding.Empty,
                BackColor = UiTheme.Surface,
                UseVisualStyleBackColor = false
            };
            var scroll = new ThemedScrollPanel { Dock = DockStyle.Fill };
            var inner = scroll.Content;
            inner.SuspendLayout();
            // The page heading falls back to the title when no heading is set.
            inner.Controls.Add(new Label
            {
                Text = page.Heading ?? page.Title,
                AutoSize = true,
                Margin = new(4, 0, 4, 6),
                ForeColor = UiTheme.TextPrimary,
                Font = UiTheme.CreateFont(UiFontRole.Heading, 26F),
                BackColor = Color.Transparent
            });
            if (!string.IsNullOrWhiteSpace(page.Description))
            {
                // A MaximumSize width of 1000 with height 0 makes the auto-sized label wrap at
                // 1000 px and grow downward.
                inner.Controls.Add(new Label
                {
                    Text = page.Description,
                    AutoSize = true,
                    MaximumSize = new Size(1000, 0),
                    Margin = new(4, 0, 4, 18),
                    ForeColor = UiTheme.TextSecondary,
                    Font = UiTheme.BodyFont,
                    BackColor = Color.Transparent
                });
            }
            foreach (var group in page.EffectiveGroups())
            {
                var groupControl = BuildGroup(group, inner);
                inner.Controls.Add(groupControl);
                // Only groups with a condition are registered, so UpdateConditionalGroups never
                // touches the other groups.
                if (!string.IsNullOrWhiteSpace(group.EnabledWhenChoiceId))
                {
                    _conditionalGroups[group.Id] = groupControl;
                }
            }
            inner.ResumeLayout(false);
            tab.Controls.Add(scroll);
            steps.Tabs.TabPages.Add(tab);
        }
        steps.Tabs.ResumeLayout(false);
        steps.ResumeLayout(false);
        steps.CompletePages();
        root.Controls.Add(steps, 0, 1);

        // RightToLeft flow puts the first control added, Continue, at the right edge, with Cancel
        // to its left and 14 px apart.
        var actions = new SmoothFlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new(0, 14, 0, 0),
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        };
        var continueButton = new OutlinedButton
        {
            Text = "ПРОДОЛЖИТЬ",
            ShowArrow = true,
            Width = 204,
            Height = 48,
            Margin = Padding.Empty,
            Font = UiTheme.CreateFont(UiFontRole.Body, 11F)
        };
        // DialogResult.None keeps a click, or Esc through CancelButton, from closing the form by
        // itself; the handler below decides whether to step back or cancel.
        var cancel = new OutlinedButton
        {
            Text = _embedded ? "НАЗАД" : "ОТМЕНА",
            Secondary = true,
            Width = 124,
            Height = 48,
            DialogResult = DialogResult.None,
            Margin = new(0, 0, 14, 0),
            Font = UiTheme.CreateFont(UiFontRole.Body, 11F)
        };
        // Continue moves to the next tab and runs Confirm only from the last tab. With three tabs,
        // indices 0 and 1 just advance, and index 2 confirms.
        continueButton.Click += (_, _) =>
        {
            if (steps.Tabs.SelectedIndex < steps.Tabs.TabCount - 1)
            {
                steps.Tabs.SelectedIndex++;
                return;
            }
            Confirm();
        };
        // Cancel steps back one tab and cancels only from the first one.
        cancel.Click += (_, _) =>
        {
            if (steps.Tabs.SelectedIndex > 0)
            {
                steps.Tabs.SelectedIndex--;
                return;
            }
            CancelSelection();
        };
        // Embedded mode always shows the back label; standalone mode shows cancel only on the
        // first tab.
        steps.Tabs.SelectedIndexChanged += (_, _) => cancel.Text = !_embedded
            && steps.Tabs.SelectedIndex == 0 ? "ОТМЕНА" : "НАЗАД";

        actions.Controls.Add(continueButton);
        actions.Controls.Add(cancel);
        root.Controls.Add(actions, 0, 2);
        surface.Controls.Add(root);
        if (_embedded)
        {
            Controls.Add(surface);
        }
        else
        {
            var shell = new SmoothTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                BackColor = UiTheme.WindowBackground
            };
            shell.RowStyles.Add(new(SizeType.Absolute, 38));
            shell.RowStyles.Add(new(SizeType.Percent, 100));
            shell.Controls.Add(BuildChrome(), 0, 0);
            shell.Controls.Add(surface, 0, 1);
            Controls.Add(shell);
        }
        // Because these are the Accept and Cancel buttons, Enter and Esc run the same step-forward
        // and step-back logic as the clicks.
        AcceptButton = continueButton;
        CancelButton = cancel;
        // Runs once after every group exists, so the first visible state matches the restored or
        // default single choices.
        UpdateConditionalGroups();
        root.ResumeLayout(true);
    }

    private Control BuildChrome()
    {
        var chrome = new SmoothPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.WindowBackground,
            Margin = Padding.Empty
        };
        var title = new Label
        {
            Text = "SOLROTOR CLIENT",
            Dock = DockStyle.Left,
            Width = 180,
            Padding = new(16, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Display, 8.5F)
        };
        var subtitle = new Label
        {
            Text = "КОНФИГУРАЦИЯ",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Display, 8F)
        };
        // 88 px of left padding plus two 44 px buttons fill 176 of the panel's 180 px, which
        // pushes the buttons to its right edge.
        var controls = new SmoothFlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 180,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = new(88, 0, 0, 0)
        };
        controls.Controls.Add(ChromeButton("—", () => WindowState = FormWindowState.Minimized));
        controls.Controls.Add(ChromeButton("×", Close));
        // WinForms docks the last added control first, so the title takes the left side, the
        // buttons take the right, and the subtitle, added first, fills what remains.
        chrome.Controls.Add(subtitle);
        chrome.Controls.Add(controls);
        chrome.Controls.Add(title);
        // The title bar, the title and the subtitle all start a window drag; the buttons do not,
        // so they still get their clicks.
        chrome.MouseDown += DragWindow;
        title.MouseDown += DragWindow;
        subtitle.MouseDown += DragWindow;
        return chrome;
    }

    private static Button ChromeButton(string text, Action action)
    {
        var button = new Button
        {
            Text = text,
            Width = 44,
            Height = 34,
            Margin = Padding.Empty,
            FlatStyle = FlatStyle.Flat,
            BackColor = UiTheme.WindowBackground,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 13F),
            TabStop = false,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = UiTheme.SurfaceHover;
        button.FlatAppearance.MouseDownBackColor = UiTheme.SurfacePressed;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The gameplay-path group has its own builder with different selection rules; every other
    /// group becomes a ChoiceGroup of radio or checkbox cards.
    /// </summary>
    private Control BuildGroup(UserOptionGroup group, FlowLayoutPanel parent)
    {
        if (group.Id == "gameplay-path")
        {
            return BuildGameplayPaths(group);
        }
        // The ChoiceGroup flag is true when the group or any of its choices has an image.
        var content = new ChoiceGroup(
            group.EffectiveImages.Any() || group.Choices.Any(choice => choice.EffectiveImages.Any()))
        {
            Text = group.Title,
            Width = 1000
        };
        content.SuspendLayout();
        var multiple = group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase);
        if (multiple)
        {
            _multiple[group.Id] = OptionalUiDefaults.InitialMultipleChoices(group, _initialSelection);
        }
        // Single groups use the saved choice id when it still matches one of the group's choices,
        // ignoring case; otherwise they use DefaultChoice. Multiple groups get null, since their
        // state lives in _multiple.
        var defaultChoice = multiple
            ? null
            : (_initialSelection?.SingleChoices.GetValueOrDefault(group.Id) is { } savedId
                ? group.Choices.FirstOrDefault(c => c.Id.Equals(savedId, StringComparison.OrdinalIgnoreCase))
                : null) ?? DefaultChoice(group);
        if (defaultChoice is not null)
        {
            _single[group.Id] = defaultChoice;
        }
        foreach (var choice in group.Choices)
        {
            Control card;
            Action select;
            if (multiple)
            {
                var check = new ThemedCheckBox
                {
                    Text = choice.DisplayName,
                    Description = choice.Description,
                    EmphasizedText = choice.EmphasizedText,
                    Enabled = choice.IsReady,
                    Tag = choice
                };
                // Checked is set before the handler is attached, so restoring the initial state
                // adds nothing twice.
                check.Checked = _multiple[group.Id].Contains(choice);
                check.CheckedChanged += (_, _) =>
                {
                    var values = _multiple[group.Id];
                    if (check.Checked)
                    {
                        // The Contains check keeps a choice from being listed twice if the event
                        // fires again while the box is already checked.
                        if (!values.Contains(choice))
                        {
                            values.Add(choice);
                        }
                    }
                    else
                    {
                        values.Remove(choice);
                    }
                };
                card = check;
                // The select action is handed to the preview, so clicking the image toggles the
                // box, but only while the choice is ready.
                select = () =>
                {
                    if (check.Enabled)
                    {
                        check.Checked = !check.Checked;
                    }
                };
            }
            else
            {
                var radio = new ThemedRadioButton
                {
                    Text = choice.DisplayName,
                    Description = choice.Description,
                    EmphasizedText = choice.EmphasizedText,
                    Enabled = choice.IsReady,
                    Tag = choice,
                    Checked = ReferenceEquals(choice, defaultChoice)
                };
                radio.CheckedChanged += (_, _) =>
                {
                    // Only the radio that becomes checked records itself; the radio that loses its
                    // check changes nothing.
                    if (radio.Checked)
                    {
                        _single[group.Id] = choice;
                        UpdateConditionalGroups();
                    }
                };
                card = radio;
                select = () =>
                {
                    if (radio.Enabled)
                    {
                        radio.Checked = true;
                    }
                };
            }
            // A choice's own image takes priority, and the group's first image is the fallback.
            var image = choice.EffectiveImages.FirstOrDefault() ?? group.EffectiveImages.FirstOrDefault();
            if (image is not null)
            {
                try
                {
                    // An ArgumentException or IOException from resolving or reading the image
                    // drops only the preview; the card is still added, just without an image.
                    var path = SafePaths.UnderRoot(_ctx.Root, image);
                    if (File.Exists(path))
                    {
                        var preview = new OptionPreview(
                            LoadUnlocked(path),
                            image,
                            select,
                            choice.DisplayName,
                            path)
                        {
                            SourceWindow = ChoicePreviewLayout.Window(group.Id, choice.Id),
                            Location = new(14, 13)
                        };
                        card.Controls.Add(preview);
                        ((IChoiceCard)card).HasPreview = true;
                        // The preview sits 14 px from the left and spans the card width minus 28,
                        // leaving 14 px on each side; a 1000 px card gives a 972 px preview, and
                        // the width never drops below 1.
                        card.SizeChanged += (_, _) => preview.Width = Math.Max(1, card.Width - 28);
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (IOException)
                {
                }
            }
            content.Controls.Add(card);
        }
        if (multiple && group.Id.Equals("additional-outfits-items", StringComparison.OrdinalIgnoreCase))
        {
            var selectAll = new OutlinedButton
            {
                Name = "select-all-outfits",
                Text = "Выбрать все",
                Font = UiTheme.CreateFont(UiFontRole.Body, 11F)
            };
            // The list is taken once, after all cards exist, and holds only boxes that were
            // enabled at build time; later changes to Enabled are not picked up.
            var checks = content.Controls.OfType<ThemedCheckBox>().Where(check => check.Enabled).ToArray();
            void UpdateLabel()
            {
                // The label reads as select-all unless every captured box is checked; with no
                // boxes it always reads select-all.
                selectAll.Text = checks.Length == 0 || !checks.All(check => check.Checked)
                    ? "Выбрать все"
                    : "Снять выбор";
            }
            foreach (var check in checks)
            {
                check.CheckedChanged += (_, _) => UpdateLabel();
            }
            selectAll.Click += (_, _) =>
            {
                // If any box is unchecked, all are checked; only when all are already checked are
                // they all cleared. With two of three checked, the click checks the third, and the
                // label then flips.
                var target = !checks.All(check => check.Checked);
                foreach (var check in checks)
                {
                    check.Checked = target;
                }
            };
            content.HeaderAction = selectAll;
            content.Controls.Add(selectAll);
            UpdateLabel();
        }
        content.ResumeLayout(true);
        return content;
    }

    private Control BuildGameplayPaths(UserOptionGroup group)
    {
        // Gameplay paths take no defaults: only saved ids that match, ignoring case, start out
        // selected, and with no saved state the list is empty.
        var selected = group.Choices
            .Where(c => _initialSelection?.MultipleChoices.GetValueOrDefault(group.Id)?
                .Contains(c.Id, StringComparer.OrdinalIgnoreCase) == true)
            .ToList();
        // The same list object is stored in _multiple and changed in place by
        // GameplayPathSelection.Set, so Confirm sees the user's edits.
        _multiple[group.Id] = selected;
        var cards = new Dictionary<string, ThemedCheckBox>();
        var content = new ChoiceGroup(true) { Text = "", Width = 1000 };
        var syncing = false;
        // Sync rebuilds every card's checked and enabled state from the selected list. The syncing
        // flag stops the CheckedChanged handlers it triggers from calling Set again.
        void Sync()
        {
            syncing = true;
            foreach (var entry in cards)
            {
                // The card keys use the dictionary's default, case-sensitive comparer, and ids are
                // compared with ==, so the matching here is exact.
                entry.Value.Checked = selected.Any(c => c.Id == entry.Key);
                entry.Value.Enabled = GameplayPathSelection.CanSelect(selected, entry.Key);
            }
            syncing = false;
        }
        foreach (var choice in group.Choices)
        {
            var card = new ThemedCheckBox
            {
                Text = choice.DisplayName,
                Description = choice.Description,
                EmphasizedText = choice.EmphasizedText,
                Tag = choice
            };
            cards.Add(choice.Id, card);
            card.CheckedChanged += (_, _) =>
            {
                if (syncing)
                {
                    return;
                }
                // Each user toggle goes through GameplayPathSelection.Set, which applies the path
                // rules to the shared list; Sync then shows the result and locks out choices that
                // CanSelect rejects.
                GameplayPathSelection.Set(group, selected, choice.Id, card.Checked);
                Sync();
            };
            var image = SafePaths.UnderRoot(_ctx.Root, choice.EffectiveImages.First());
            var preview = new OptionPreview(
                LoadUnlocked(image),
                choice.Image,
                () => { if (card.Enabled) { card.Checked = !card.Checked; } },
                choice.DisplayName,
                image)
            {
                Location = new(14, 13)
            };
            card.Controls.Add(preview);
            card.HasPreview = true;
            card.SizeChanged += (_, _) => preview.Width = Math.Max(1, card.Width - 28);
            content.Controls.Add(card);
        }
        // The initial Sync applies the restored selection and the enabled rules before the form is
        // shown.
        Sync();
        return content;
    }

    internal void ShowGameplayForTest()
    {
        // Takes the first TabControl found by a depth-first walk and the single tab with the given
        // title; Single throws if there is no such tab or more than one.
        var tabs = Descendants(this).OfType<TabControl>().First();
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Перки");
    }

    /// <summary>
    /// Returns an empty list when the gameplay-path group was never built.
    /// </summary>
    internal IReadOnlyList<string> GameplayChoicesForTest
        => _multiple.TryGetValue("gameplay-path", out var values)
            ? values.Select(c => c.Id).ToList()
            : [];

    /// <summary>
    /// Returns false, without changing anything, when the matching card is disabled by the path
    /// rules.
    /// </summary>
    internal bool SetGameplayForTest(string id, bool enabled)
    {
        var check = Descendants(this).OfType<ThemedCheckBox>()
            .Single(c => c.Tag is UserOptionChoice choice && choice.Id == id);
        if (!check.Enabled)
        {
            return false;
        }
        check.Checked = enabled;
        return true;
    }

    /// <summary>
    /// Picks a ready recommended choice first, then any ready choice. It returns null when none is
    /// ready, which leaves the group out of _single so that Confirm asks for a pick if the group is
    /// visible.
    /// </summary>
    private UserOptionChoice? DefaultChoice(UserOptionGroup group)
    {
        return group.Choices.FirstOrDefault(choice => choice.Recommended && choice.IsReady)
            ?? group.Choices.FirstOrDefault(choice => choice.IsReady);
    }

    internal bool SelectChoiceForTest(string groupId, string choiceId)
    {
        // Returns false when the package defines no such choice in that group.
        if (_ctx.UserOptions.Pages.SelectMany(page => page.EffectiveGroups())
            .Where(group => group.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(group => group.Choices)
            .FirstOrDefault(choice => choice.Id.Equals(choiceId, StringComparison.OrdinalIgnoreCase)) is null)
        {
            return false;
        }
        // Checks the first radio found whose choice id matches; setting Checked runs the same
        // handler as a user click, which updates _single and the conditional groups.
        foreach (var control in Descendants(this))
        {
            if (control is ThemedRadioButton radio
                && control.Tag is UserOptionChoice choice
                && choice.Id.Equals(choiceId, StringComparison.OrdinalIgnoreCase))
            {
                radio.Checked = true;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Pre-order, depth-first walk: each control is yielded before its own children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Each path is decoded and scaled once per build, then every caller gets its own Bitmap copy.
    /// The file stream is closed before returning, so no preview keeps the file open, and the
    /// constructor can dispose the cache without affecting the previews.
    /// </summary>
    private Image LoadUnlocked(string path)
    {
        if (_buildingPreviews.TryGetValue(path, out var decoded))
        {
            return new Bitmap(decoded);
        }
        using var stream = File.OpenRead(path);
        using var loaded = Image.FromStream(stream);
        var bounds = Fit(loaded.Size, new(1080, 680));
        var cache = new Bitmap(loaded, bounds);
        _buildingPreviews.Add(path, cache);
        return new Bitmap(cache);
    }

    /// <summary>
    /// Scales to the largest size that fits both bounds, keeping the aspect ratio, and it enlarges
    /// as well as shrinks. For example, 800×600 into 1080×680 gives a scale of min(1.35, 1.133) =
    /// 1.133, which yields 907×680. Each side is at least 1.
    /// </summary>
    private static Size Fit(Size source, Size bounds)
    {
        var scale = Math.Min(bounds.Width / (double)source.Width, bounds.Height / (double)source.Height);
        return new(Math.Max(1, (int)Math.Round(source.Width * scale)),
            Math.Max(1, (int)Math.Round(source.Height * scale)));
    }

    private static void DisposeChildren(Control parent)
    {
        foreach (var child in parent.Controls.Cast<Control>().ToList())
        {
            if (child is PictureBox picture)
            {
                picture.Image?.Dispose();
            }
            child.Dispose();
        }
        parent.Controls.Clear();
    }

    private void UpdateConditionalGroups()
    {
        // A group is shown when its EnabledWhenChoiceId matches the id of any current single
        // choice in any group, ignoring case.
        var selected = _single.Values.Select(choice => choice.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var page in _ctx.UserOptions.Pages)
        {
            foreach (var group in page.EffectiveGroups()
                .Where(item => !string.IsNullOrWhiteSpace(item.EnabledWhenChoiceId)))
            {
                if (!_conditionalGroups.TryGetValue(group.Id, out var control))
                {
                    continue;
                }
                var shown = selected.Contains(group.EnabledWhenChoiceId!);
                // Both flags are set together, so a hidden group also cannot take focus or input.
                control.Enabled = control.Visible = shown;
                // When a group is hidden its multiple choices are cleared so they do not reach the
                // final selection, except for QuickLoot groups, which keep their ticks. The group's
                // own state is read, since Visible stays false while a parent tab is not shown.
                if (!shown && !OptionalUiDefaults.IsQuickLoot(group)
                    && _multiple.TryGetValue(group.Id, out var values))
                {
                    values.Clear();
                    SetChecked(control, false);
                }
            }
        }
    }

    /// <summary>
    /// Recursive, so checkboxes nested at any depth inside the group control are reached.
    /// </summary>
    private static void SetChecked(Control parent, bool value)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is CheckBox check)
            {
                check.Checked = value;
            }
            SetChecked(child, value);
        }
    }

    /// <summary>
    /// Only the text box is updated here; the folder is checked later, in Confirm.
    /// </summary>
    private void BrowseForGame()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Папка Skyrim Anniversary Edition с runtime 1.6.1170"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _gamePath.Text = dialog.SelectedPath;
        }
    }

    private void Confirm()
    {
        // A failed restore blocks confirming altogether rather than risking a change based on a
        // guessed selection.
        if (_restoreError is not null)
        {
            SolrotorDialog.Show(this, "Не удалось восстановить выбор",
                "Сохранённую конфигурацию нельзя однозначно восстановить. Изменение остановлено, файлы не затронуты.\r\n\r\n" + _restoreError);
            return;
        }
        string gameRoot;
        try
        {
            // The text is trimmed, made absolute and stripped of a trailing separator, so "
            // D:\Skyrim\ " becomes "D:\Skyrim".
            gameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_gamePath.Text.Trim()));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            SolrotorDialog.Show(this, "Solrotor Client", "Путь к Skyrim указан неверно. Выберите папку ещё раз.");
            return;
        }
        if (!Directory.Exists(gameRoot))
        {
            SolrotorDialog.Show(this, "Solrotor Client", "Выберите существующую папку Skyrim.");
            return;
        }
        // The package's executable path, relative to the chosen folder, must exist; no other
        // folder is searched for it.
        if (!File.Exists(Path.Combine(gameRoot, _ctx.Package.Game.ExeRelativePath)))
        {
            SolrotorDialog.Show(this, "Solrotor Client",
                "В выбранной папке нет SkyrimSE.exe. Клиент не будет угадывать или подменять путь установки.\r\n\r\nВыбрано:\r\n" + gameRoot);
            return;
        }
        if (_multiple.TryGetValue("gameplay-path", out var gameplayChoices))
        {
            try
            {
                GameplayPathSelection.Validate(gameplayChoices);
            }
            catch (InvalidOperationException exception)
            {
                SolrotorDialog.Show(this, "Выбор пути", exception.Message);
                return;
            }
        }
        var selectedChoiceIds = _single.Values.Select(choice => choice.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var page in _ctx.UserOptions.Pages)
        {
            // Every visible single-select group must have a choice, and the first group missing
            // one stops the confirm with its title. Hidden groups are skipped.
            foreach (var group in page.EffectiveGroups())
            {
                var visible = string.IsNullOrWhiteSpace(group.EnabledWhenChoiceId)
                    || selectedChoiceIds.Contains(group.EnabledWhenChoiceId!);
                if (visible && !group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase)
                    && !_single.ContainsKey(group.Id))
                {
                    SolrotorDialog.Show(this, "Solrotor Client", "Выберите вариант: " + group.Title);
                    return;
                }
            }
        }
        // Choosing the additional-outfits mode requires at least one checked outfit item.
        if (_single.TryGetValue("additional-outfits-mode", out var modeChoice)
            && modeChoice.Id.Equals("additional-outfits", StringComparison.OrdinalIgnoreCase)
            && (!_multiple.TryGetValue("additional-outfits-items", out var outfitChoices) || outfitChoices.Count == 0))
        {
            SolrotorDialog.Show(this, "Solrotor Client", "Для Additional Outfits выберите хотя бы один наряд.");
            return;
        }

        // Single choices of hidden groups are still in _single, so they are filtered out here and
        // never reach the combinations or the saved selection.
        var activeSingle = _single
            .Where(pair => _ctx.UserOptions.Pages.SelectMany(page => page.EffectiveGroups())
                .Any(group => group.Id.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(group.EnabledWhenChoiceId)
                        || selectedChoiceIds.Contains(group.EnabledWhenChoiceId!))))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var components = new List<string>();
        foreach (var page in _ctx.UserOptions.Pages.Where(page => page.Combinations.Count > 0))
        {
            // Each page that defines combinations must match exactly one of them against the
            // active choices; no match, or two matches, stops the confirm.
            var matches = page.Combinations.Where(combination => combination.Matches(activeSingle)).ToList();
            if (matches.Count != 1)
            {
                SolrotorDialog.Show(this, "Solrotor Client", "Не удалось однозначно собрать итоговую конфигурацию: " + page.Title);
                return;
            }
            components.AddRange(matches[0].ComponentIds);
        }
        var activeMultiple = _multiple.Where(pair => _ctx.UserOptions.Pages.SelectMany(page => page.EffectiveGroups())
                .Any(group => group.Id.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(group.EnabledWhenChoiceId)
                        || selectedChoiceIds.Contains(group.EnabledWhenChoiceId!))))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // Component ids come from the single choices, then the multiple choices, then the matched
        // combinations, with repeats dropped regardless of case. Single ids A and B plus
        // combination ids b and C give A, B, C.
        var allComponents = activeSingle.Values.SelectMany(choice => choice.ComponentIds)
            .Concat(activeMultiple.Values.SelectMany(values => values)
                .SelectMany(choice => choice.ComponentIds))
            .Concat(components)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The edition is always recorded as AE, and only ids are stored, not the choice objects.
        Selection = new InstallSelection
        {
            GameRoot = gameRoot,
            SkyrimEdition = "AE",
            SingleChoices = activeSingle
                .ToDictionary(pair => pair.Key, pair => pair.Value.Id, StringComparer.OrdinalIgnoreCase),
            MultipleChoices = activeMultiple
                .ToDictionary(pair => pair.Key,
                    pair => pair.Value.Select(choice => choice.Id).ToList(), StringComparer.OrdinalIgnoreCase),
            ComponentIds = allComponents
        };
        // In embedded mode the form stays open after raising the event; in standalone mode it
        // closes with OK.
        if (_embedded)
        {
            SelectionConfirmed?.Invoke(Selection);
        }
        else
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private void CancelSelection()
    {
        // In embedded mode the host handles the cancel and the form stays open.
        if (_embedded)
        {
            SelectionCancelled?.Invoke();
            return;
        }
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void DragWindow(object? sender, MouseEventArgs e)
    {
        // Only the left button starts a drag. Capture is released first so the message sent next
        // can hand the move to the window.
        if (e.Button == MouseButtons.Left)
        {
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 2, 0);
        }
    }

    protected override void WndProc(ref Message message)
    {
        // The default handler runs first, so only areas it reports as client area are changed, and
        // real non-client results are left as they are.
        base.WndProc(ref message);
        if (!_embedded && message.Msg == WmNcHitTest
            && (int)message.Result == HtClient
            && WindowState != FormWindowState.Maximized)
        {
            var point = PointToClient(Cursor.Position);
            var left = point.X <= ResizeBorder;
            var right = point.X >= ClientSize.Width - ResizeBorder;
            var top = point.Y <= ResizeBorder;
            var bottom = point.Y >= ClientSize.Height - ResizeBorder;
            // Corners take priority over edges. With a 1120×760 client area, the point (3, 5) is
            // both left and top and gives HtTopLeft, while (1115, 400) is only past 1112 and gives
            // HtRight.
            message.Result = (nint)(top && left ? HtTopLeft : top && right ? HtTopRight : bottom && left ? HtBottomLeft
                : bottom && right ? HtBottomRight : left ? HtLeft : right ? HtRight : top ? HtTop : bottom ? HtBottom : HtClient);
        }
    }
}
