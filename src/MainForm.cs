/*
 * Borderless main window that shows one of three full-size screens at a time: a landing screen,
 * the embedded install-options form, and an actions screen whose buttons run install, launch,
 * reconfiguration, mod or update install, content removal, cache clearing, uninstall and integrity
 * checks. Long operations go through Run or ExecuteSkyrimIntegrityCheck. Both set
 * _operationRunning, disable every action button, and report through the status label, the thin
 * progress bar and a bounded in-memory log until they finish. The game folder comes from the
 * pending selection, the saved settings or the quick-launch registration, and installed-mode
 * actions accept it only after TryValidateInstalledGameRoot has checked its install-state file.
 * When settings persist, a two-second timer watches SkyrimSE processes to flag game starts that
 * bypass the client. Closing the window can schedule removal of the package folder or start a
 * promoted client copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;

namespace SolmeDor;

public sealed class MainForm : Form
{
    /// <summary>
    /// Width in pixels of the invisible band along each edge that WndProc turns into a resize
    /// handle.
    /// </summary>
    private const int ResizeBorder = 8;
    /// <summary>
    /// Win32 hit-test codes. WndProc replaces HtClient with one of the edge or corner codes so the
    /// borderless window can still be resized with the mouse.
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
    /// <summary>
    /// Shared by the engine and every service built in the constructor; Root is used as the package
    /// folder for themes, installs, cache and removal.
    /// </summary>
    private readonly PackageContext _ctx;
    private readonly InstallEngine _engine;
    private readonly UpdatePackageInstaller _updates;
    private readonly InstalledContentRemovalService _contentRemoval;
    private readonly SkyrimIntegrityService _skyrimIntegrity;
    /// <summary>
    /// Timestamped log lines, capped at 200 by AppendLog. RecentLogExcerpt reads the tail of this
    /// queue for error dialogs.
    /// </summary>
    private readonly Queue<string> _recentLog = new();
    private readonly ClientSettings _settings;
    /// <summary>
    /// When false, settings are not loaded or saved, startup quick-launch registration is skipped,
    /// and the SkyrimSE process timer is never started.
    /// </summary>
    private readonly bool _persistSettings;
    /// <summary>
    /// Filled only by BuildActionRow and cleared by ConfigureActionRows. SetActionButtonsEnabled
    /// toggles these as a group, and ShowActions focuses the first one.
    /// </summary>
    private readonly List<OutlinedButton> _actionButtons = new();
    private readonly LandingBackgroundPanel _landing;
    private readonly Panel _selectionScreen;
    private readonly InstallOptionsForm _selectionForm;
    private readonly Panel _actionsScreen;
    private readonly Label _status;
    private readonly ThinProgressBar _progress;
    /// <summary>
    /// Reused across rebuilds of the action rows as the description cell of the mod/update row; it
    /// also reports the file chosen by drag and drop.
    /// </summary>
    private readonly Label _updateDropStatus;
    /// <summary>
    /// Process IDs seen on the previous timer tick. Only IDs missing from this set are examined as
    /// possible external launches.
    /// </summary>
    private readonly HashSet<int> _knownSkyrimProcessIds = [];
    private OutlinedButton _integrityButton;
    private OutlinedButton _skyrimIntegrityButton;
    private Label _skyrimIntegrityStatus;
    /// <summary>
    /// Last integrity result shown in the header. Clicking the status label reopens its details
    /// only while this is set; it is cleared when a new selection is confirmed or an external
    /// launch is detected.
    /// </summary>
    private SkyrimIntegrityResult _lastSkyrimIntegrityResult;
    private FlowLayoutPanel _actionsList;
    /// <summary>
    /// Set by CompleteSelectionFlow or after a successful reconfiguration. RunInstall requires it,
    /// and RequireCompatibleSkyrimAsync may overwrite its GameRoot.
    /// </summary>
    private InstallSelection _pendingSelection;
    /// <summary>
    /// File path stored by a drop on the actions screen. RunUpdate uses it in place of the file
    /// dialog and clears it after a successful install.
    /// </summary>
    private string _selectedUpdateFile;
    /// <summary>
    /// True while Run, ExecuteSkyrimIntegrityCheck or a user mod install is in progress. It blocks
    /// a user-initiated close, a second RunUpdate and the status-label click.
    /// </summary>
    private bool _operationRunning;
    /// <summary>
    /// Path of the promoted client copy to start after this window closes; set only when that path
    /// differs from the running executable.
    /// </summary>
    private string _clientToActivateOnClose;
    /// <summary>
    /// Set by a successful uninstall; OnFormClosed then schedules package removal instead of
    /// starting another client.
    /// </summary>
    private bool _removePackageOnClose;
    private System.Windows.Forms.Timer _skyrimProcessTimer;
    /// <summary>
    /// End of the window during which a new SkyrimSE process counts as started by this client.
    /// MinValue means no launch is expected.
    /// </summary>
    private DateTimeOffset _managedLaunchExpectedUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// When ConfigureModSandbox sets this, the profile, documents and game roots all come from
    /// subfolders of it instead of the user's real folders.
    /// </summary>
    private string _modSandboxRoot;

    /// <summary>
    /// Native calls used only by DragWindow to hand a title-bar drag over to the system.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint windowHandle, int message, nint wParam, nint lParam);

    /// <summary>
    /// Profile folder passed to install, update, removal and uninstall operations. Example: with a
    /// sandbox root of D:\sb it is D:\sb\profile; without one it sits under local application data.
    /// </summary>
    private string ProfileRoot => _modSandboxRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Skyrim Special Edition")
        : Path.Combine(_modSandboxRoot, "profile");
    /// <summary>
    /// Documents-side game folder, resolved the same way: under My Games normally, or the docs
    /// subfolder of the sandbox.
    /// </summary>
    private string DocumentsRoot => _modSandboxRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "Skyrim Special Edition")
        : Path.Combine(_modSandboxRoot, "docs");
    internal bool LandingHasBackgroundForTest => _landing.HasBackground;
    internal bool LandingHasLogoForTest => _landing.HasLogo;
    internal bool ActionsAcceptZipDropForTest => _actionsScreen.AllowDrop;
    /// <summary>
    /// True if any text box anywhere in the control tree is both visible and enabled.
    /// </summary>
    internal bool HasVisibleOperationTextInputForTest => Descendants(this).OfType<TextBoxBase>()
        .Any(input => input.Visible && input.Enabled);
    internal bool UsesHeavyStageTransitionsForTest => Descendants(this)
        .Any(control => control is StageReveal);
    /// <summary>
    /// True when the panel matching the current screen id is visible and exactly covers
    /// DisplayRectangle, the client area minus the one-pixel form padding.
    /// </summary>
    internal bool ActiveScreenFillsClientForTest
    {
        get
        {
            // Any id other than "selections" or "actions" maps to the landing panel.
            Control active = CurrentScreenIdForTest == "selections" ? _selectionScreen
                : CurrentScreenIdForTest == "actions" ? _actionsScreen : _landing;
            return active.Visible && active.Bounds == DisplayRectangle;
        }
    }
    /// <summary>
    /// The selection form counts as embedded only when it is a child control, not top level, and
    /// hidden from the taskbar, as the constructor configures it.
    /// </summary>
    internal bool SelectionIsEmbeddedForTest => !_selectionForm.TopLevel
        && _selectionForm.Parent is not null
        && !_selectionForm.ShowInTaskbar;
    internal int ProgressValueForTest => _progress.Value;

    /// <summary>
    /// Uses the same lookup as RunUpdate, which requires the game executable to exist.
    /// </summary>
    internal bool TryResolveUpdateTargetForTest(out string gameRoot)
        => TryGetKnownInstalledGameRoot(out gameRoot);

    /// <summary>
    /// Uses the same lookup as uninstall, which accepts a folder without the game executable.
    /// </summary>
    internal bool TryResolveUninstallTargetForTest(out string gameRoot)
        => TryGetKnownInstalledGameRoot(out gameRoot, requireGameExecutable: false);

    /// <summary>
    /// Runs the normal progress handler, which clamps the percent to 0–100. It then also pushes the
    /// raw percent through SetValueImmediate.
    /// </summary>
    internal void ApplyProgressForTest(InstallProgress progress)
    {
        UpdateInstallProgress(progress);
        _progress.SetValueImmediate(progress.Percent);
    }

    /// <summary>
    /// Checks the title bar of the visible screen. Exactly two visible window buttons must exist,
    /// each no more than 100 pixels from the right edge, and the stage label's center must lie
    /// within 8 pixels of the client center. Example: at a width of 1200, a label spanning 540–668
    /// has its center at 604 and passes.
    /// </summary>
    internal bool ActiveChromeIsAlignedForTest()
    {
        string stageText = CurrentScreenIdForTest == "selections" ? "КОНФИГУРАЦИЯ"
            : CurrentScreenIdForTest == "actions" ? "ДЕЙСТВИЯ" : "";
        // Materialized once because Descendants is a lazy recursive iterator, and the list is
        // queried twice below.
        IEnumerable<Control> activeControls = Descendants(this).Where(control => control.Visible).ToList();
        List<Button> windowButtons = activeControls.OfType<Button>()
            .Where(button => button.Text is "—" or "×").ToList();
        Label stageLabel = activeControls.OfType<Label>()
            .FirstOrDefault(label => label.Text.Equals(stageText, StringComparison.Ordinal));
        // With more or fewer than two visible window buttons, or no label with the expected stage
        // text, alignment cannot be judged, so the check fails.
        if (windowButtons.Count != 2 || stageLabel is null) return false;
        Rectangle labelBounds = BoundsInForm(stageLabel);
        // The title bounds stop at the right-hand window controls. The visible
        // label inside those bounds is centered against the whole client width.
        return windowButtons.All(button => BoundsInForm(button).Left >= ClientSize.Width - 100)
            && Math.Abs(labelBounds.Left + labelBounds.Width / 2 - ClientSize.Width / 2) <= 8;
    }

    /// <summary>
    /// Sentence-cased copies of the action button captions, rebuilt with every row rebuild; for
    /// example "ОЧИСТИТЬ КЭШ" becomes "Очистить кэш".
    /// </summary>
    internal IReadOnlyList<string> ActionTexts { get; private set; } = [];
    /// <summary>
    /// Set only by the Show* methods; several test probes read it to find which panel should be
    /// active.
    /// </summary>
    internal string CurrentScreenIdForTest { get; private set; } = "landing";
    public MainForm(PackageContext ctx, bool persistSettings = true)
        : this(ctx, persistSettings, null)
    {
    }

    /// <summary>
    /// Builds the services, the shared controls and all three screens, then picks the first screen.
    /// The selection form must exist before BuildSelectionScreen embeds it, and _actionsList is
    /// created inside BuildActionsScreen.
    /// </summary>
    internal MainForm(PackageContext ctx, bool persistSettings, ClientSettings settingsOverride)
    {
        // Layout stays suspended while dozens of controls are created and is resumed once, with a
        // full layout pass, at the end of the constructor.
        SuspendLayout();
        _ctx = ctx;
        _persistSettings = persistSettings;
        // Called before the first UiTheme.CreateFont and color reads below.
        UiTheme.Initialize(ctx.Root);
        // The engine and the services built from it all report through AppendLog and
        // UpdateInstallProgress, which both marshal to the UI thread themselves.
        _engine = new InstallEngine(ctx, AppendLog, UpdateInstallProgress);
        _updates = new UpdatePackageInstaller(ctx, _engine, AppendLog, UpdateInstallProgress);
        _contentRemoval = new InstalledContentRemovalService(ctx, _engine, AppendLog);
        _skyrimIntegrity = new SkyrimIntegrityService(ctx);
        // An explicit override wins. Otherwise settings load from the store only when persisting;
        // a non-persisting window starts from fresh defaults.
        _settings = settingsOverride ?? (persistSettings ? ClientSettingsStore.Load() : new ClientSettings());

        _status = new Label { Dock = DockStyle.Fill, Text = "Готово к работе", TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.TextSecondary, Font = UiTheme.CreateFont(UiFontRole.Body, 10.5f) };
        _progress = new ThinProgressBar
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 4)
        };
        _updateDropStatus = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Выберите архив мода или обновления. Мастер покажет компоненты, итоговые файлы и решения по конфликтам.",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 10f),
            AutoEllipsis = true
        };
        Text = "Solrotor Client";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Client size 1200×780 with a 980×650 minimum. The one-pixel Padding on a LineSubtle
        // background leaves a thin frame around the docked screen, because the window has no
        // system border.
        ClientSize = new Size(1200, 780);
        MinimumSize = new Size(980, 650);
        FormBorderStyle = FormBorderStyle.None;
        BackColor = UiTheme.LineSubtle;
        Padding = new Padding(1);
        DoubleBuffered = true;
        SetIcon();

        // The landing screen is built first. At this point _actionsList is still null, so any
        // ConfigureActionRows call made before BuildActionsScreen would return early.
        _landing = BuildLandingScreen();
        _selectionForm = new InstallOptionsForm(_ctx, _settings.LastGameRoot, true)
        {
            TopLevel = false,
            FormBorderStyle = FormBorderStyle.None,
            Dock = DockStyle.Fill,
            ShowInTaskbar = false,
            Margin = Padding.Empty
        };
        // Confirming the embedded form moves on to the actions screen in install mode; cancelling
        // it returns to the landing screen.
        _selectionForm.SelectionConfirmed += CompleteSelectionFlow;
        _selectionForm.SelectionCancelled += ShowLanding;
        _selectionScreen = BuildSelectionScreen();
        _actionsScreen = BuildActionsScreen();
        // All three screens are docked to fill the same area. SwitchScreen decides which one is
        // visible and brings it to the front.
        Controls.Add(_actionsScreen);
        Controls.Add(_selectionScreen);
        Controls.Add(_landing);
        // A validated installed game folder (the executable is not required) opens straight into
        // the installed action list. Otherwise the user starts on the landing screen.
        if (TryGetKnownInstalledGameRoot(out string installedGameRoot, requireGameExecutable: false))
        {
            ConfigureActionRows(installedMode: true);
            // Refreshes the desktop shortcut quietly at startup; failures are only logged.
            if (_persistSettings) EnsureQuickLaunchRegistration(installedGameRoot, showError: false);
            ShowActions();
        }
        else ShowLanding();
        if (_persistSettings) StartSkyrimProcessMonitoring();
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// The landing panel prepares its frame before base.OnLoad raises the Load event.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        _landing.PrepareFrame();
        base.OnLoad(e);
    }

    /// <summary>
    /// Layout: a 38-pixel title bar over a 3×3 grid. The 260-pixel middle column sits between two
    /// 50% columns, and the rows split 69% / 50 px / 31%, so the start button lands centered
    /// horizontally, a bit below the middle.
    /// </summary>
    private LandingBackgroundPanel BuildLandingScreen()
    {
        var screen = new LandingBackgroundPanel(_ctx.Root)
        {
            Dock = DockStyle.Fill,
            TabStop = false
        };
        var outer = new SmoothTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.Controls.Add(BuildChrome(""), 0, 0);
        var content = new SmoothTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 3,
            BackColor = Color.Transparent,
            Padding = new Padding(54, 0, 54, 46)
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 69));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 31));
        var start = new OutlinedButton
        {
            Text = "ПРИСТУПИТЬ",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Font = UiTheme.CreateFont(UiFontRole.Body, 12.5f),
            BorderColor = Color.FromArgb(185, UiTheme.LineStrong),
            ActiveBorderColor = UiTheme.TextPrimary,
            FillColor = Color.FromArgb(222, 13, 16, 19),
            HoverFillColor = Color.FromArgb(238, 24, 29, 34),
            PressedFillColor = Color.FromArgb(246, 38, 45, 52)
        };
        start.Click += (_, _) => BeginSelectionFlow();
        content.Controls.Add(start, 1, 1);
        outer.Controls.Add(content, 0, 1);
        screen.Controls.Add(outer);
        return screen;
    }

    /// <summary>
    /// Hosts the embedded InstallOptionsForm under a 38-pixel title bar. Show is needed because a
    /// non-top-level form stays hidden until it is shown.
    /// </summary>
    private Panel BuildSelectionScreen()
    {
        var screen = new AtmospherePanel { Dock = DockStyle.Fill, BackColor = UiTheme.WindowBackground };
        var outer = new SmoothTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.Controls.Add(BuildChrome("КОНФИГУРАЦИЯ"), 0, 0);
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.Controls.Add(_selectionForm, 0, 1);
        screen.Controls.Add(outer);
        _selectionForm.Show();
        return screen;
    }

    /// <summary>
    /// The actions screen is the drop target for update and mod files. Inside the card, a 68-pixel
    /// header sits above the scrolling action list, which fills the rest, and an 82-pixel status
    /// and progress panel sits at the bottom.
    /// </summary>
    private Panel BuildActionsScreen()
    {
        var screen = new AtmospherePanel { Dock = DockStyle.Fill, BackColor = UiTheme.WindowBackground, AllowDrop = true };
        screen.DragEnter += UpdateDragEnter;
        screen.DragDrop += UpdateDragDrop;
        var outer = new SmoothTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.Controls.Add(BuildChrome("ДЕЙСТВИЯ"), 0, 0);
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var card = new OutlinedPanel { Dock = DockStyle.Fill, Margin = new Padding(48, 28, 48, 36), Padding = new Padding(28, 24, 28, 22), BackColor = UiTheme.Surface, BorderColor = UiTheme.LineSubtle };
        var inner = new SmoothTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        inner.Controls.Add(BuildActionsHeader(), 0, 0);
        // A top-down flow panel does not stretch its children, so every size change re-applies the
        // row width through ResizeActionRows.
        _actionsList = new SmoothFlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 4), Margin = Padding.Empty };
        _actionsList.SizeChanged += (_, _) => ResizeActionRows();
        // Starts with the single install row; the constructor may switch to installed mode right
        // after.
        ConfigureActionRows(installedMode: false);
        inner.Controls.Add(_actionsList, 0, 1);
        inner.Controls.Add(BuildProcessPanel(), 0, 2);
        card.Controls.Add(inner);
        outer.Controls.Add(card, 0, 1);
        screen.Controls.Add(outer);
        return screen;
    }

    /// <summary>
    /// Replaces every action row. Installed mode gets seven rows (launch, mods/updates, user mods,
    /// configuration, content removal, cache, uninstall); otherwise only the install row is shown.
    /// Also refreshes ActionTexts.
    /// </summary>
    private void ConfigureActionRows(bool installedMode)
    {
        // Returns without doing anything until BuildActionsScreen has created the list.
        if (_actionsList is null) return;
        // The drop-status label is detached first so that disposing the old row that contains it
        // does not dispose this shared label too.
        if (_updateDropStatus.Parent is not null) _updateDropStatus.Parent.Controls.Remove(_updateDropStatus);
        // Each old row is removed from the front and disposed, so no rows or buttons from the
        // previous mode remain.
        while (_actionsList.Controls.Count > 0)
        {
            Control old = _actionsList.Controls[0];
            _actionsList.Controls.RemoveAt(0);
            old.Dispose();
        }
        _actionButtons.Clear();
        if (installedMode)
        {
            // The launch row is the primary one; BuildActionRow also recognizes its caption and
            // emphasizes it.
            _actionsList.Controls.Add(BuildActionRow("ЗАПУСТИТЬ ЧЕРЕЗ SKSE", "Запускает установленную сборку.", async () => await RunLaunch(), primary: true));
            // This row shows _updateDropStatus instead of a plain description label, so
            // drag-and-drop feedback appears beside its button.
            _actionsList.Controls.Add(BuildActionRow("УСТАНОВКА МОДОВ ИЛИ ОБНОВЛЕНИЙ", "Выберите архив мода или обновление Solrotor. Мастер FOMOD покажет варианты, итоговые файлы и решения по конфликтам. Официальные обновления используют свои манифесты.", async () => await RunUpdate(), _updateDropStatus, primary: false));
            // Opening the mods dialog is synchronous, so the delegate returns an already completed
            // task.
            _actionsList.Controls.Add(BuildActionRow("МОИ МОДЫ И КОНФЛИКТЫ", "Просмотр установленных пользовательских модов, выбор используемых файлов, отключение и удаление.", () => { RunUserModManagement(); return Task.CompletedTask; }));
            _actionsList.Controls.Add(BuildActionRow("ИЗМЕНИТЬ КОНФИГУРАЦИЮ", "Открывает сохранённые варианты сборки и применяет новый выбор.", RunConfiguration));
            _actionsList.Controls.Add(BuildActionRow("НАЙТИ И УДАЛИТЬ МОД", "Ищет фактические файлы в выбранной Skyrim\\Data, показывает точный список и сверяет SHA-256. Удалённые файлы перемещаются в папку cache.", async () => await RunContentRemoval()));
            _actionsList.Controls.Add(BuildActionRow("ОЧИСТИТЬ КЭШ", "Полностью удаляет перемещённые установочные архивы и невыбранные варианты. Установленная сборка останется рабочей.", async () => await RunClearCache()));
            _actionsList.Controls.Add(BuildActionRow("УДАЛИТЬ СБОРКУ", "Полностью очищает Skyrim\\Data, включая сторонние моды и ручные изменения. Действие необратимо.", async () => await RunUninstall()));
        }
        else
        {
            // When the package payload is not ready, the package's own status message is shown,
            // with a fixed text if that message is null.
            string pendingTransformationNotice = _ctx.Package.PayloadReady
                    ? "Устанавливает Solrotor с уже выбранными параметрами. В установку попадут только выбранные варианты."
                    : _ctx.Package.PayloadStatusMessage ?? "Новые перепакованные установочные пакеты ещё не подключены.";
            _actionsList.Controls.Add(BuildActionRow(
                "УСТАНОВИТЬ СБОРКУ", pendingTransformationNotice, async () => await RunInstall(), primary: true));
        }
        ResizeActionRows();
        ActionTexts = _actionButtons.Select(static button => ToSentenceCase(button.Text)).ToArray();
    }

    /// <summary>
    /// Stretches every row to the list's inner width, with a floor of 100 pixels. The list has no
    /// horizontal padding, so a 960-pixel client width gives 960-pixel rows.
    /// </summary>
    private void ResizeActionRows()
    {
        int width = Math.Max(100, _actionsList.ClientSize.Width - _actionsList.Padding.Horizontal);
        foreach (Control row in _actionsList.Controls) row.Width = width;
    }

    /// <summary>
    /// Three header columns: the integrity status (230 px), a centered title that takes the rest,
    /// and two check buttons (392 px). The buttons need 166 + 10 + 210 = 386 pixels, which fits.
    /// </summary>
    private Control BuildActionsHeader()
    {
        var panel = new SmoothTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 392));
        _skyrimIntegrityStatus = new Label
        {
            Dock = DockStyle.Fill,
            Text = "○ Skyrim не проверен",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 9.4f),
            AutoEllipsis = true,
            Margin = new Padding(0, 0, 12, 0)
        };
        _skyrimIntegrityStatus.Cursor = Cursors.Hand;
        // Clicking reopens the last check with its repair option, but only when no operation is
        // running and a result exists.
        _skyrimIntegrityStatus.Click += async (_, _) =>
        {
            if (!_operationRunning && _lastSkyrimIntegrityResult is { } last)
                await ShowSkyrimDetailsWithRepairAsync(last);
        };
        panel.Controls.Add(_skyrimIntegrityStatus, 0, 0);
        panel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "Управление Solrotor", TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTheme.TextPrimary, Font = UiTheme.CreateFont(UiFontRole.Display, 20f, FontStyle.Bold)
        }, 1, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(0, 11, 0, 11), Margin = Padding.Empty };
        _skyrimIntegrityButton = new OutlinedButton
        {
            Text = "Проверить Skyrim", Width = 166, Height = 42, Margin = Padding.Empty,
            Font = UiTheme.CreateFont(UiFontRole.Body, 8.7f), Secondary = true, ShowArrow = false,
            ForeColor = UiTheme.TextSecondary, BorderColor = UiTheme.LineSubtle
        };
        _skyrimIntegrityButton.Click += async (_, _) => await RunSkyrimIntegrityCheck();
        buttons.Controls.Add(_skyrimIntegrityButton);
        _integrityButton = new OutlinedButton
        {
            Text = "Проверить целостность", Width = 210, Height = 42, Margin = new Padding(10, 0, 0, 0),
            Font = UiTheme.CreateFont(UiFontRole.Body, 8.7f), Secondary = true, ShowArrow = false,
            ForeColor = UiTheme.TextSecondary, BorderColor = UiTheme.LineSubtle
        };
        _integrityButton.Click += async (_, _) => await RunPackageIntegrityCheck();
        buttons.Controls.Add(_integrityButton);
        panel.Controls.Add(buttons, 2, 0);
        return panel;
    }

    /// <summary>
    /// Builds a 72-pixel card with the button in a 340-pixel left column and either the description
    /// label or the replacement control on the right. The button is registered in _actionButtons,
    /// so it is enabled, disabled and focused along with the others.
    /// </summary>
    private OutlinedPanel BuildActionRow(string buttonText, string description, Func<Task> action, Control replacementDescription = null, bool primary = false)
    {
        var card = new OutlinedPanel { Height = 72, Width = 920, Margin = new Padding(0, 0, 0, 7), Padding = new Padding(10), BackColor = UiTheme.Card, BorderColor = UiTheme.LineSubtle };
        var layout = new SmoothTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var button = new OutlinedButton { Text = buttonText, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 18, 0), Font = UiTheme.CreateFont(UiFontRole.Body, 10.5f), Secondary = !primary };
        // Emphasis is chosen by matching the exact caption text, so renaming the launch caption
        // drops this styling.
        if (buttonText is "ЗАПУСТИТЬ ЧЕРЕЗ SKSE")
        {
            button.Font = UiTheme.CreateFont(UiFontRole.Heading, 12.5f, FontStyle.Bold);
            button.Emphasized = true;
            button.BorderColor = Color.FromArgb(143, 169, 188);
            button.ActiveBorderColor = Color.FromArgb(207, 225, 238);
        }
        // The click handler awaits the action, so an async action finishes before the handler
        // returns.
        button.Click += async (_, _) => await action();
        _actionButtons.Add(button);
        layout.Controls.Add(button, 0, 0);
        Control descriptionControl = replacementDescription ?? new Label
        {
            Dock = DockStyle.Fill,
            Text = description,
            TextAlign = ContentAlignment.BottomLeft,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 10.5f),
            AutoEllipsis = true
        };
        layout.Controls.Add(descriptionControl, 1, 0);
        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Status line (30 px) above the thin progress bar. These are the same two controls that Run
    /// and the progress callbacks update.
    /// </summary>
    private Control BuildProcessPanel()
    {
        var panel = new OutlinedPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), Padding = new Padding(16, 7, 16, 7), BackColor = UiTheme.Card, BorderColor = UiTheme.LineSubtle };
        var layout = new SmoothTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(_status, 0, 0);
        layout.Controls.Add(_progress, 0, 1);
        panel.Controls.Add(layout);
        return panel;
    }

    /// <summary>
    /// Custom title bar: the client name on the left, the stage text in the middle, and
    /// minimize/close buttons on the right. The stage label is added first so that docking, which
    /// runs in reverse order of the collection, gives it only the space between the two 180-pixel
    /// sides; with equal sides its text is centered on the bar.
    /// </summary>
    private Panel BuildChrome(string stage)
    {
        var titleBar = new SmoothPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty };
        var title = new Label
        {
            Text = "SOLROTOR CLIENT",
            AutoSize = false,
            Width = 180,
            Dock = DockStyle.Left,
            Padding = new Padding(16, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(185, UiTheme.TextSecondary),
            Font = UiTheme.CreateFont(UiFontRole.Body, 9f)
        };
        var stageLabel = new Label
        {
            Text = stage,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(175, UiTheme.TextSecondary),
            Font = UiTheme.CreateFont(UiFontRole.Body, 9f)
        };
        // 88 pixels of left padding plus two 44-pixel buttons make 176, which keeps both buttons
        // in one row inside the 180-pixel panel at the right edge.
        var buttons = new SmoothFlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 180,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = new Padding(88, 0, 0, 0)
        };
        buttons.Controls.Add(ChromeButton("—", () => WindowState = FormWindowState.Minimized));
        buttons.Controls.Add(ChromeButton("×", Close));
        titleBar.Controls.Add(stageLabel);
        titleBar.Controls.Add(buttons);
        titleBar.Controls.Add(title);
        // Dragging and double-clicking work on the bar and both labels but not on the window
        // buttons, which keep their own clicks.
        titleBar.MouseDown += DragWindow;
        title.MouseDown += DragWindow;
        stageLabel.MouseDown += DragWindow;
        titleBar.DoubleClick += (_, _) => ToggleMaximize();
        title.DoubleClick += (_, _) => ToggleMaximize();
        stageLabel.DoubleClick += (_, _) => ToggleMaximize();
        return titleBar;
    }

    /// <summary>
    /// Flat, borderless, non-tabbable button for the custom title bar; it runs the given action on
    /// click.
    /// </summary>
    private static Button ChromeButton(string text, Action action)
    {
        var button = new Button
        {
            Text = text, MinimumSize = new Size(36, 30), Width = 44, Height = 34, Margin = Padding.Empty, FlatStyle = FlatStyle.Flat,
            BackColor = UiTheme.WindowBackground, ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 13f), TabStop = false, Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = UiTheme.SurfaceHover, MouseDownBackColor = UiTheme.SurfacePressed }
        };
        button.Click += (_, _) => action();
        return button;
    }

    private void BeginSelectionFlow()
    {
        ShowSelections();
    }

    /// <summary>
    /// Stores the confirmed choice and saves its game folder. The previous integrity result is
    /// dropped because it may belong to another folder. The rows are then rebuilt in install mode
    /// and the actions screen is shown.
    /// </summary>
    private void CompleteSelectionFlow(InstallSelection selection)
    {
        _pendingSelection = selection;
        _lastSkyrimIntegrityResult = null;
        UpdateSkyrimIntegrityStatus(null);
        _settings.LastGameRoot = _pendingSelection.GameRoot;
        SaveSettings();
        ConfigureActionRows(installedMode: false);
        ShowActions();
    }

    private void ShowLanding()
    {
        CurrentScreenIdForTest = "landing";
        SwitchScreen(_landing);
    }

    private void ShowSelections()
    {
        CurrentScreenIdForTest = "selections";
        SwitchScreen(_selectionScreen);
    }

    private void ShowActions()
    {
        CurrentScreenIdForTest = "actions";
        SwitchScreen(_actionsScreen);
        // Focuses the first action button, if any, so keyboard input starts there.
        _actionButtons.FirstOrDefault()?.Focus();
    }

    /// <summary>
    /// Makes only the target screen visible and brings it to the front. After layout resumes, it
    /// forces layout on the whole subtree and repaints, so nested panels that were hidden while
    /// sizes changed get correct bounds.
    /// </summary>
    private void SwitchScreen(Control target)
    {
        SuspendLayout();
        try
        {
            _landing.Visible = target == _landing;
            _selectionScreen.Visible = target == _selectionScreen;
            _actionsScreen.Visible = target == _actionsScreen;
            target.BringToFront();
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }

        PerformLayoutTree(target);
        target.Invalidate(invalidateChildren: true);
    }

    /// <summary>
    /// Depth-first: each parent lays out before its children.
    /// </summary>
    private static void PerformLayoutTree(Control parent)
    {
        parent.PerformLayout();
        foreach (Control child in parent.Controls)
            PerformLayoutTree(child);
    }

    /// <summary>
    /// Converts a control's position into this form's client coordinates by way of screen
    /// coordinates; the control must have a parent.
    /// </summary>
    private Rectangle BoundsInForm(Control control) =>
        new(PointToClient(control.Parent.PointToScreen(control.Location)), control.Size);

    /// <summary>
    /// Manual check from the header button. The folder comes from known candidates, or from a
    /// folder browser if none exists; the check is forced and its details are shown with the repair
    /// option.
    /// </summary>
    private async Task RunSkyrimIntegrityCheck()
    {
        string gameRoot = ResolveSkyrimRootForCheck(allowBrowse: true);
        if (string.IsNullOrWhiteSpace(gameRoot)) return;
        SkyrimIntegrityResult result = await ExecuteSkyrimIntegrityCheck(gameRoot, force: true);
        if (result is not null) await ShowSkyrimDetailsWithRepairAsync(result);
    }

    /// <summary>
    /// Each time ShowDetails returns true, the managed settings are repaired and a forced recheck
    /// result is shown again. The loop ends when the dialog returns false, when the recheck fails
    /// and returns null, or after a repair error has been logged and shown.
    /// </summary>
    private async Task ShowSkyrimDetailsWithRepairAsync(SkyrimIntegrityResult result)
    {
        while (SkyrimIntegrityDialog.ShowDetails(this, result))
        {
            try
            {
                _skyrimIntegrity.RepairManagedSettings(result.GameRoot);
                AppendLog("Восстановлены управляемые настройки Skyrim без создания резервных копий.");
                SkyrimIntegrityResult repaired = await ExecuteSkyrimIntegrityCheck(result.GameRoot, force: true);
                if (repaired is null) break;
                result = repaired;
            }
            catch (Exception ex)
            {
                AppendLog("Не удалось восстановить настройки Skyrim: " + ex);
                SolrotorDialog.Show(this, "Восстановление настроек Skyrim",
                    "Настройки не были изменены.\r\n\r\n" + ex.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Gate run before installing. The result is the folder to install into, or null to abort.
    /// Green passes; Yellow passes only on ContinueAnyway; Retry rechecks; RepairSettings repairs
    /// only if the diagnostics allow it; ChooseAnotherFolder is honored only for Red. Any other
    /// combination, such as ContinueAnyway on Red, returns null.
    /// </summary>
    private async Task<string> RequireCompatibleSkyrimAsync(string initialGameRoot)
    {
        string gameRoot = initialGameRoot;
        // The first check is not forced; every recheck after a retry, repair or folder change is
        // forced.
        bool forceNextCheck = false;
        while (true)
        {
            SkyrimIntegrityResult result = await ExecuteSkyrimIntegrityCheck(gameRoot, forceNextCheck);
            if (result is null) return null;
            if (result.Status == SkyrimIntegrityStatus.Green) return gameRoot;

            SkyrimGateAction action = SkyrimIntegrityDialog.ShowInstallGate(this, result);
            if (action == SkyrimGateAction.ContinueAnyway && result.Status == SkyrimIntegrityStatus.Yellow)
            {
                AppendLog("Пользователь подтвердил установку после предупреждений проверки базовой Skyrim.");
                return gameRoot;
            }
            if (action == SkyrimGateAction.Retry) { forceNextCheck = true; continue; }
            // When repair is requested but not available, control falls past this branch and,
            // unless the status is Red with a folder change, ends at return null.
            if (action == SkyrimGateAction.RepairSettings && result.SettingsDiagnostics.RepairAvailable)
            {
                try
                {
                    _skyrimIntegrity.RepairManagedSettings(gameRoot);
                    AppendLog("Перед установкой восстановлены управляемые настройки Skyrim без создания резервных копий.");
                    forceNextCheck = true;
                    continue;
                }
                catch (Exception ex)
                {
                    SolrotorDialog.Show(this, "Восстановление настроек Skyrim",
                        "Настройки не были изменены.\r\n\r\n" + ex.Message);
                    return null;
                }
            }
            if (action == SkyrimGateAction.ChooseAnotherFolder && result.Status == SkyrimIntegrityStatus.Red)
            {
                // A newly chosen folder replaces the pending selection's root and is saved to
                // settings before the forced recheck.
                string selected = BrowseForSkyrimRoot();
                if (string.IsNullOrWhiteSpace(selected)) return null;
                gameRoot = selected;
                _pendingSelection.GameRoot = selected;
                _settings.LastGameRoot = selected;
                SaveSettings();
                forceNextCheck = true;
                continue;
            }
            return null;
        }
    }

    /// <summary>
    /// Shared busy wrapper for integrity checks. It disables the actions, shows 8% while checking
    /// and 100% afterwards, stores the result in the header, and logs the counts. On an exception
    /// it logs, shows a dialog and returns null; the finally block always clears the busy state.
    /// </summary>
    private async Task<SkyrimIntegrityResult> ExecuteSkyrimIntegrityCheck(string gameRoot, bool force)
    {
        try
        {
            _operationRunning = true;
            SetActionButtonsEnabled(false);
            UseWaitCursor = true;
            _status.Text = "Проверка базовых файлов Skyrim…";
            _progress.SetValueImmediate(8);
            SkyrimIntegrityResult result = await _skyrimIntegrity.CheckAsync(gameRoot, force);
            _lastSkyrimIntegrityResult = result;
            UpdateSkyrimIntegrityStatus(result);
            _progress.SetValueImmediate(100);
            _status.Text = result.ShortStatus;
            AppendLog(
                $"Проверка Skyrim: {result.Status}; runtime {result.DetectedRuntimeVersion}; core {result.CoreFilesValid}/{result.CoreFilesTotal}; CC {result.CreationClubValid}/{result.CreationClubTotal}; log {_skyrimIntegrity.LogPath}");
            return result;
        }
        catch (Exception ex)
        {
            AppendLog("Ошибка проверки Skyrim: " + ex);
            _status.Text = "Не удалось проверить Skyrim";
            SolrotorDialog.Show(this, "Проверка Skyrim", "Не удалось выполнить проверку базовых файлов Skyrim. Установка не запускалась.\r\n\r\n" + ex.Message);
            return null;
        }
        finally
        {
            _operationRunning = false;
            UseWaitCursor = false;
            SetActionButtonsEnabled(true);
        }
    }

    /// <summary>
    /// A null result restores the unchecked text, the secondary color and the default cursor.
    /// Green, Yellow and Red each get a fixed color. The hand cursor appears only when a result can
    /// be clicked.
    /// </summary>
    private void UpdateSkyrimIntegrityStatus(SkyrimIntegrityResult result)
    {
        // The header label exists only after BuildActionsHeader has run.
        if (_skyrimIntegrityStatus is null) return;
        _skyrimIntegrityStatus.Text = result?.ShortStatus ?? "○ Skyrim не проверен";
        _skyrimIntegrityStatus.ForeColor = result?.Status switch
        {
            SkyrimIntegrityStatus.Green => Color.FromArgb(112, 203, 146),
            SkyrimIntegrityStatus.Yellow => Color.FromArgb(227, 184, 91),
            SkyrimIntegrityStatus.Red => Color.FromArgb(226, 103, 103),
            _ => UiTheme.TextSecondary
        };
        _skyrimIntegrityStatus.Cursor = result is null ? Cursors.Default : Cursors.Hand;
    }

    /// <summary>
    /// Candidates in priority order: the pending selection's folder, the saved folder, then a
    /// validated installed folder. The first one that normalizes to an existing directory wins; for
    /// example "D:\Game\" becomes "D:\Game". Paths that fail to normalize are skipped. If nothing
    /// qualifies, a folder browser is offered only when allowBrowse is true.
    /// </summary>
    private string ResolveSkyrimRootForCheck(bool allowBrowse)
    {
        var candidates = new[]
        {
            _pendingSelection?.GameRoot,
            _settings.LastGameRoot,
            TryGetKnownInstalledGameRoot(out string installedRoot, requireGameExecutable: false) ? installedRoot : null
        };
        foreach (string candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>())
        {
            try
            {
                string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
                if (Directory.Exists(normalized)) return normalized;
            }
            catch
            {
            }
        }
        return allowBrowse ? BrowseForSkyrimRoot() : null;
    }

    /// <summary>
    /// Returns null on cancel; otherwise the chosen path, made absolute and without a trailing
    /// separator.
    /// </summary>
    private string BrowseForSkyrimRoot()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите папку установленной Skyrim Special Edition / Anniversary Edition"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(dialog.SelectedPath));
    }

    /// <summary>
    /// Install flow: a confirmed selection is required, then the game passes the compatibility
    /// gate, then the user confirms the exact folder, then the root is saved and the engine install
    /// runs. After success the client is promoted, registered and switched to installed mode.
    /// </summary>
    private async Task RunInstall()
    {
        if (_pendingSelection == null)
        {
            SolrotorDialog.Show(this, "Установка", "Сначала нажмите «Приступить» и подтвердите варианты установки.");
            ShowLanding();
            return;
        }
        // Normalized so the gate, the confirmation text and the saved setting all use the same
        // form of the path.
        string exactGameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_pendingSelection.GameRoot));
        string compatibleGameRoot = await RequireCompatibleSkyrimAsync(exactGameRoot);
        if (string.IsNullOrWhiteSpace(compatibleGameRoot)) return;
        exactGameRoot = compatibleGameRoot;
        if (!SolrotorDialog.Confirm(this,
                "Подтвердите папку установки",
                "Клиент установит сборку только в выбранную папку и не будет искать или подставлять другую:\r\n\r\n" + exactGameRoot,
                "УСТАНОВИТЬ СЮДА"))
            return;
        // The root, possibly replaced by the gate, is written back and saved before the install
        // starts.
        _pendingSelection.GameRoot = exactGameRoot;
        _settings.LastGameRoot = exactGameRoot;
        SaveSettings();
        var result = await Run(() => _engine.InstallAsync(exactGameRoot, _ctx.Root, _pendingSelection, ProfileRoot, DocumentsRoot, false), showCompletionDialog: true);
        if (result?.Success == true)
        {
            // After a successful install, the running client is promoted to a stable path. The
            // shortcut and uninstall registrations point at that path, and if it differs from the
            // running file it is started when this window closes.
            string originalClientPath = Application.ExecutablePath ?? Path.Combine(_ctx.Root, "SolmeDor.exe");
            string stableClientPath = ClientLifecycleService.PromoteInstaller(_ctx.Root, originalClientPath);
            EnsureQuickLaunchRegistration(exactGameRoot, showError: true, clientPath: stableClientPath);
            UninstallRegistrationService.Register(stableClientPath, _ctx.Root);
            if (!Path.GetFullPath(originalClientPath).Equals(
                Path.GetFullPath(stableClientPath), StringComparison.OrdinalIgnoreCase))
            {
                _clientToActivateOnClose = stableClientPath;
                AppendLog("После закрытия будет активирован Клиент Solrotor; старый файл клиента будет удалён.");
            }
            ConfigureActionRows(installedMode: true);
            ShowActions();
        }
    }

    /// <summary>
    /// Synchronous launch. A failed shortcut refresh is logged and the launch goes ahead. The
    /// expected-launch window is set before starting the process, so the monitor's next tick treats
    /// the new SkyrimSE process as started by the client.
    /// </summary>
    private Task RunLaunch()
    {
        string gameRoot = ResolveInstalledGameRoot();
        if (gameRoot is null) return Task.CompletedTask;
        if (!EnsureQuickLaunchRegistration(gameRoot, showError: false))
        {
            AppendLog("Ярлык не удалось обновить, но прямой запуск SKSE продолжен.");
        }

        // Two minutes to allow for a slow loader start; the first new process seen during this
        // window consumes the marker.
        _managedLaunchExpectedUntil = DateTimeOffset.UtcNow.AddMinutes(2);
        FastLaunchResult launchResult = QuickLaunchService.LaunchGameRoot(gameRoot);
        if (launchResult.Success)
        {
            _status.Text = "Solrotor Extended запущена через SKSE";
            AppendLog($"Запущен skse64_loader.exe; PID: {launchResult.StartedProcessId}");
        }
        else
        {
            _status.Text = "Ошибка запуска через SKSE";
            AppendLog(launchResult.Error);
            SolrotorDialog.Show(this, "Запуск Solrotor Extended", launchResult.Error);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records SkyrimSE processes that already exist so a game running before the client started is
    /// never reported as an external launch. The Windows Forms timer ticks on the UI thread every
    /// 2000 ms and is stopped and disposed when the form closes.
    /// </summary>
    private void StartSkyrimProcessMonitoring()
    {
        foreach (Process process in Process.GetProcessesByName("SkyrimSE"))
        {
            try { _knownSkyrimProcessIds.Add(process.Id); }
            finally { process.Dispose(); }
        }

        _skyrimProcessTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _skyrimProcessTimer.Tick += DetectExternalSkyrimLaunch;
        _skyrimProcessTimer.Start();
        FormClosed += (_, _) =>
        {
            _skyrimProcessTimer?.Stop();
            _skyrimProcessTimer?.Dispose();
            _skyrimProcessTimer = null;
        };
    }

    /// <summary>
    /// On each tick, every SkyrimSE process ID not seen on the previous tick is examined. Inside
    /// the managed window it clears the marker and is logged as client-started; otherwise its
    /// folder is recorded as externally launched and the header status is reset. The known set is
    /// then replaced by the current IDs, so each new ID is examined once and exited ones drop out.
    /// </summary>
    private void DetectExternalSkyrimLaunch(object sender, EventArgs e)
    {
        HashSet<int> current = [];
        foreach (Process process in Process.GetProcessesByName("SkyrimSE"))
        {
            try
            {
                current.Add(process.Id);
                if (_knownSkyrimProcessIds.Contains(process.Id)) continue;

                // Solrotor-owned launches set this deliberately short-lived marker.
                // A new process without the marker is treated as a launch outside
                // the managed SKSE route.
                if (DateTimeOffset.UtcNow <= _managedLaunchExpectedUntil)
                {
                    _managedLaunchExpectedUntil = DateTimeOffset.MinValue;
                    AppendLog($"Обнаружен SkyrimSE.exe, запущенный клиентом; PID: {process.Id}");
                    continue;
                }

                string gameRoot = null;
                // Reading the main module of another process can throw; the folder is then taken
                // from the known candidates without showing a browser.
                try { gameRoot = Path.GetDirectoryName(process.MainModule?.FileName); }
                catch { /* access denied is enough information to use the last known root */ }
                gameRoot ??= ResolveSkyrimRootForCheck(allowBrowse: false);
                if (!string.IsNullOrWhiteSpace(gameRoot))
                {
                    try
                    {
                        SkyrimLaunchStateService.RecordExternalLaunch(gameRoot, process.Id);
                        AppendLog($"Обнаружен запуск SkyrimSE.exe в обход Solrotor Client; PID: {process.Id}");
                        _status.Text = "Обнаружен запуск Skyrim в обход клиента";
                        _lastSkyrimIntegrityResult = null;
                        UpdateSkyrimIntegrityStatus(null);
                    }
                    catch (Exception ex)
                    {
                        AppendLog("Не удалось сохранить признак внешнего запуска Skyrim: " + ex.Message);
                    }
                }
            }
            finally
            {
                process.Dispose();
            }
        }
        _knownSkyrimProcessIds.Clear();
        _knownSkyrimProcessIds.UnionWith(current);
    }

    /// <summary>
    /// Reconfiguration must target the installed folder. If the options dialog returns a different
    /// folder, the user is told and nothing runs. On success the new selection becomes pending and
    /// the installed rows are rebuilt.
    /// </summary>
    private async Task RunConfiguration()
    {
        string gameRoot = ResolveInstalledGameRoot();
        if (gameRoot is null) return;
        using var options = new InstallOptionsForm(_ctx, gameRoot);
        if (options.ShowDialog(this) != DialogResult.OK || options.Selection is null) return;
        // Compared after normalization and without regard to case, so "D:\Game\" and "d:\game"
        // count as the same folder.
        if (!Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.Selection.GameRoot))
            .Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)), StringComparison.OrdinalIgnoreCase))
        { SolrotorDialog.Show(this, "Конфигурация", "Для изменения выберите папку уже установленной сборки."); return; }
        var result = await Run(() => _engine.ApplyConfigurationAsync(gameRoot, _ctx.Root, options.Selection, ProfileRoot, DocumentsRoot, false));
        if (result?.Success == true) { _pendingSelection = options.Selection; ConfigureActionRows(installedMode: true); }
    }

    /// <summary>
    /// Uninstall needs an installed folder (the executable is not required) and an explicit
    /// deletion confirmation naming both the Data folder and the client folder. Only a successful
    /// engine run leads to removing shortcuts, the uninstall registration, the saved folder and the
    /// settings store.
    /// </summary>
    private async Task RunUninstall()
    {
        string gameRoot = ResolveInstalledGameRoot(false);
        bool confirmed = gameRoot is not null && SolrotorDialog.ConfirmDataDeletion(this,
            "Data будет очищена ЦЕЛИКОМ, включая сторонние моды, ручные изменения и файлы, которые клиент не устанавливал. Будут удалены также списки плагинов, отслеживаемые файлы вне Data, ярлыки и распакованная папка сборки с клиентом. Действие необратимо.\r\n\r\nТочная папка удаления:\r\n" + Path.Combine(gameRoot, "Data") + "\r\n\r\nПапка клиента:\r\n" + _ctx.Root);
        if (confirmed)
            confirmed = (await Run(() => _engine.UninstallAsync(gameRoot, DocumentsRoot, ProfileRoot, false), showCompletionDialog: true))?.Success == true;
        if (confirmed)
        {
            RemoveQuickLaunchRegistration();
            UninstallRegistrationService.Unregister();
            // An empty saved folder makes later lookups through TryValidateInstalledGameRoot fail
            // at once.
            _settings.LastGameRoot = "";
            ClientSettingsStore.Delete();
            _pendingSelection = null;
            // If the package folder passes IsSafePackageRootForRemoval, the window closes and
            // OnFormClosed schedules its removal. Otherwise the client stays open in install mode
            // and reports that the folder was kept.
            if (ClientLifecycleService.IsSafePackageRootForRemoval(_ctx.Root))
            {
                _removePackageOnClose = true;
                Close();
            }
            else
            {
                ConfigureActionRows(installedMode: false);
                ShowLanding();
                SolrotorDialog.Show(this, "Solrotor Client", "Игровая сборка удалена, но папка клиента не прошла защитную проверку и оставлена на месте:\r\n\r\n" + _ctx.Root);
            }
        }
    }

    /// <summary>
    /// Entry point for running the same uninstall flow from outside this class.
    /// </summary>
    internal Task RunRegisteredUninstall() => RunUninstall();

    /// <summary>
    /// Package source: a dropped file that still exists, or else a file dialog. The archive is
    /// opened once to read OfficialUpdate. Official updates go through Run; other archives go
    /// through the user-mod installer with a busy callback. On success the dropped file is cleared,
    /// and user mods show a result dialog.
    /// </summary>
    private async Task RunUpdate()
    {
        // A second update cannot start while any operation is marked busy.
        if (_operationRunning) return;
        string packagePath = _selectedUpdateFile;
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Установка обновлений и модов — выберите пакет",
                Filter = "Моды и обновления (*.zip;*.7z;*.rar;*.esp;*.esl;*.esm)|*.zip;*.7z;*.rar;*.esp;*.esl;*.esm|Архивы (*.zip;*.7z;*.rar;*.tar;*.tgz;*.gz;*.bz2;*.xz;*.cab;*.001)|*.zip;*.7z;*.rar;*.tar;*.tgz;*.gz;*.bz2;*.xz;*.cab;*.001|Плагины Skyrim (*.esp;*.esl;*.esm)|*.esp;*.esl;*.esm|Все файлы (*.*)|*.*",
                FilterIndex = 1, CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            packagePath = dialog.FileName;
        }
        // Requires a validated installed folder that contains the game executable; nothing is
        // opened or installed without it.
        if (!TryGetKnownInstalledGameRoot(out string gameRoot))
        {
            SolrotorDialog.Show(this, "Установка обновлений и модов", "Solrotor Client не нашёл install-state установленной сборки. Пакет не устанавливался.\r\n\r\nСначала должна быть установлена основная сборка Solrotor Extended.");
            return;
        }
        try
        {
            bool official;
            // The archive is constructed on a thread-pool thread and disposed as soon as the flag
            // has been read.
            using (var archive = await Task.Run(() => new ModArchive(packagePath, _ctx.SevenZipPath)))
                official = archive.OfficialUpdate;
            OperationResult result = official
                ? await Run(() => _updates.InstallAsync(gameRoot, DocumentsRoot, ProfileRoot, packagePath))
                : await UserModInstallation.RunAsync(this, _ctx, gameRoot, ProfileRoot, packagePath, busy =>
                {
                    if (busy && _operationRunning) throw new InvalidOperationException("Уже выполняется другая операция.");
                    _operationRunning = busy;
                    SetActionButtonsEnabled(!busy);
                    UseWaitCursor = busy;
                    _status.Text = busy ? "Подготовка и установка мода…" : "Готово к работе";
                });
            if (result?.Success == true)
            {
                _selectedUpdateFile = null;
                _updateDropStatus.Text = "Архив установлен. Можно выбрать следующий мод или обновление.";
                if (!official)
                {
                    using var dialog = new ModResultDialog(result);
                    dialog.ShowDialog(this);
                }
            }
        }
        catch (Exception ex) { SolrotorDialog.Show(this, "Мод не установлен", ex.Message); }
    }

    /// <summary>
    /// Returns silently when no installed folder is known; unlike other actions it never offers a
    /// folder browser. Errors from the dialog are shown in a message box.
    /// </summary>
    private void RunUserModManagement()
    {
        if (!TryGetKnownInstalledGameRoot(out string gameRoot)) return;
        try
        {
            using var dialog = new UserModsForm(_ctx, gameRoot, ProfileRoot);
            dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            SolrotorDialog.Show(this, "Управление модами", ex.Message);
        }
    }

    /// <summary>
    /// Accepted only for the fixture package id and only when the marker file exists in the given
    /// root; otherwise it throws and nothing changes. Afterwards every installed-folder lookup
    /// resolves to the sandbox's game subfolder.
    /// </summary>
    internal void ConfigureModSandbox(string root)
    {
        root = Path.GetFullPath(root);
        if (_ctx.Package.PackId != "solrotor-fomod-test-fixture"
            || !File.Exists(Path.Combine(root, ".solrotor-mod-sandbox")))
        {
            throw new InvalidOperationException("Это не изолированная тестовая установка.");
        }
        _modSandboxRoot = root;
        _settings.LastGameRoot = Path.Combine(root, "game");
        ConfigureActionRows(installedMode: true);
        ShowActions();
    }

    /// <summary>
    /// Shows the cache file count and size before asking for confirmation. Example: 1,610,612,736
    /// bytes shows as 1.50 ГБ and 524,288,000 bytes as 500.0 МБ, with the decimal separator taken
    /// from the current culture.
    /// </summary>
    private async Task RunClearCache()
    {
        var cache = new PackageCacheService(_ctx);
        var (fileCount, totalBytes) = cache.GetUsage();
        string size = totalBytes >= 1_073_741_824
            ? $"{totalBytes / 1_073_741_824.0:F2} ГБ"
            : $"{totalBytes / 1_048_576.0:F1} МБ";
        string message =
            "Будет полностью удалена папка cache рядом с клиентом.\r\n\r\n" +
            $"Файлов: {fileCount:N0}\r\nОбъём: {size}\r\n\r\n" +
            "Установленная сборка останется на месте и продолжит работать. " +
            "Для ремонта или смены вариантов потребуется снова распаковать исходный релиз.";
        if (SolrotorDialog.Confirm(this, "Очистить кэш", message, "УДАЛИТЬ КЭШ"))
        {
            await Run(() => cache.ClearAsync());
        }
    }

    /// <summary>
    /// Runs the base-build check without Run's generic dialog and shows its own report: either
    /// success with the engine messages, or up to 12 problems (missing files first, then changed
    /// files) followed by a count of the rest.
    /// </summary>
    private async Task RunPackageIntegrityCheck()
    {
        string gameRoot = ResolveInstalledGameRoot(requireGameExecutable: false);
        if (gameRoot is null) return;
        OperationResult result = await Run(() => _engine.VerifyBaseBuildAsync(gameRoot, DocumentsRoot), showCompletionDialog: false);
        if (result is null) return;

        string detail = string.Join(Environment.NewLine, result.Messages);
        if (result.Success)
        {
            SolrotorDialog.Show(this, "Целостность Solrotor Extended", "Проверка завершена успешно.\r\n\r\nОтсутствующих или изменённых файлов исходной сборки не найдено.\r\nДогрузы, моды и обновления намеренно исключены из проверки.\r\n\r\n" + detail);
            return;
        }

        string firstProblems = string.Join(Environment.NewLine,
            result.Missing.Select(static item => "• Отсутствует: " + item)
            .Concat(result.Changed.Select(static item => "• Изменён: " + item))
            .Take(12));
        // Example: 10 missing and 5 changed give 15 problems; 12 are listed and "…ещё 3" is
        // appended.
        int hidden = result.Missing.Count + result.Changed.Count - Math.Min(12, result.Missing.Count + result.Changed.Count);
        if (hidden > 0) firstProblems += $"\r\n• …ещё {hidden}";
        SolrotorDialog.Show(this, "Целостность Solrotor Extended — найдены проблемы",
            "В исходных файлах установленной сборки найдены изменения или пропуски.\r\nДогрузы, моды и обновления не проверялись.\r\n\r\n"
            + firstProblems + "\r\n\r\n" + detail);
    }

    /// <summary>
    /// Returns the known installed folder, or asks for one. The chosen folder must contain an
    /// install-state file and pass full validation; any exception during validation counts as
    /// invalid. A valid choice is saved to settings. Null means cancelled or rejected.
    /// </summary>
    private string ResolveInstalledGameRoot(bool requireGameExecutable = true)
    {
        if (TryGetKnownInstalledGameRoot(out string gameRoot, requireGameExecutable))
            return gameRoot;

        using var dialog = new FolderBrowserDialog { Description = "Папка Skyrim с установленной сборкой Solrotor" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        // This first check uses the folder exactly as selected, before normalization.
        if (!File.Exists(_engine.StatePath(dialog.SelectedPath)))
        {
            SolrotorDialog.Show(this, "Solrotor Client", "В выбранной папке нет install state Solrotor Client.");
            return null;
        }

        string selectedGameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dialog.SelectedPath));
        bool valid;
        try { valid = TryValidateInstalledGameRoot(selectedGameRoot, out gameRoot, requireGameExecutable); }
        catch { valid = false; }
        if (!valid)
        {
            string executableRequirement = requireGameExecutable ? " и SkyrimSE.exe" : "";
            SolrotorDialog.Show(this, "Solrotor Client", "В выбранной папке нет действительного install-state Solrotor Client" + executableRequirement + ".");
            return null;
        }
        _settings.LastGameRoot = gameRoot;
        SaveSettings();
        return gameRoot;
    }

    /// <summary>
    /// Lets the user pick installed content groups and confirm before the service moves the files.
    /// Files shared by several groups are counted once by key, case-insensitively; for example
    /// "textures\a.dds" listed in two groups adds one file and its size only once.
    /// </summary>
    private async Task RunContentRemoval()
    {
        string gameRoot = ResolveInstalledGameRoot(requireGameExecutable: false);
        if (gameRoot is null) return;
        using var dialog = new InstalledContentRemovalDialog(_contentRemoval, gameRoot);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        IReadOnlyList<InstalledContentGroup> groups = dialog.SelectedGroups;
        int totalFiles = groups.SelectMany(group => group.Files).Select(file => file.Key)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        long totalBytes = groups.SelectMany(group => group.Files)
            .GroupBy(file => file.Key, StringComparer.OrdinalIgnoreCase)
            .Sum(group => group.First().InstalledSize);
        // Only the first 12 group names are listed; the rest are summarized as a count.
        string names = string.Join(Environment.NewLine, groups.Take(12).Select(group => "• " + group.DisplayName));
        if (groups.Count > 12) names += $"\r\n• …ещё {groups.Count - 12}";
        string message =
            "Отмеченные файлы будут перемещены из Skyrim\\Data в общую папку cache. Если после поиска изменится хотя бы один файл, операция отменится целиком. Если у Solrotor есть сохранённая прежняя версия файла, она будет восстановлена.\r\n\r\n" +
            "Это не удаляет запись мода из Vortex: следующий Deploy может снова вернуть его файлы в Data.\r\n\r\n" +
            $"Групп: {groups.Count}; файлов: {totalFiles}; объём: {totalBytes / 1_048_576.0:F1} МБ\r\n\r\n" +
            names;
        if (SolrotorDialog.Confirm(this, "Подтвердите удаление", message, "УДАЛИТЬ ВЫБРАННОЕ"))
            await Run(() => _contentRemoval.RemoveAsync(gameRoot, DocumentsRoot, ProfileRoot, groups));
    }

    /// <summary>
    /// Looks up the installed folder without asking the user. In a sandbox only the state file's
    /// existence is checked. Otherwise the saved folder is tried, then the folder from the
    /// quick-launch registration, which is saved when it validates. Any exception gives false, and
    /// gameRoot is empty on failure.
    /// </summary>
    private bool TryGetKnownInstalledGameRoot(out string gameRoot, bool requireGameExecutable = true)
    {
        gameRoot = "";
        if (_modSandboxRoot is not null)
        {
            gameRoot = Path.Combine(_modSandboxRoot, "game");
            return File.Exists(_engine.StatePath(gameRoot));
        }
        try
        {
            if (TryValidateInstalledGameRoot(_settings.LastGameRoot, out gameRoot, requireGameExecutable)) return true;
            if (QuickLaunchService.TryGetRegisteredGameRoot(_ctx.Package.PackId, out string registeredGameRoot)
                && TryValidateInstalledGameRoot(registeredGameRoot, out gameRoot, requireGameExecutable))
            {
                _settings.LastGameRoot = gameRoot;
                SaveSettings();
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Registers the desktop shortcut for a verified install. The client path is the explicit one,
    /// else the installed client copy if it exists, else the running executable. Returns false
    /// after logging on failure; a dialog appears only when showError is true.
    /// </summary>
    private bool EnsureQuickLaunchRegistration(string gameRoot, bool showError, string clientPath = null)
    {
        try
        {
            string fallbackClientPath = ClientLifecycleService.InstalledClientPath(_ctx.Root);
            string resolvedClientPath = clientPath ?? (File.Exists(fallbackClientPath)
                ? fallbackClientPath : Application.ExecutablePath ?? fallbackClientPath);
            var registration = QuickLaunchService.RegisterVerifiedInstallation(
                _engine.StatePath(gameRoot), gameRoot, _ctx.Package.PackId, _ctx.Package.BuildId, resolvedClientPath);
            AppendLog("Ярлык быстрого запуска готов: " + registration.DesktopShortcutPath);
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("Не удалось зарегистрировать быстрый запуск: " + ex.Message);
            if (showError) SolrotorDialog.Show(this, "Ярлык Solrotor Client", "Сборка установлена, но ярлык Solrotor Client на рабочем столе создать не удалось.\r\n\r\n" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Shortcut removal errors are only logged, so the rest of the uninstall cleanup still runs.
    /// </summary>
    private void RemoveQuickLaunchRegistration()
    {
        try
        {
            foreach (string removedPath in QuickLaunchService.RemoveCreatedShortcuts())
                AppendLog("Удалён ярлык: " + removedPath);
        }
        catch (Exception ex)
        {
            AppendLog("Сборка удалена, но удалить ярлык автоматически не удалось: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing for a non-persisting window, so sandbox and preview sessions leave stored
    /// settings untouched.
    /// </summary>
    private void SaveSettings()
    {
        if (!_persistSettings) return;
        ClientSettingsStore.Save(_settings);
    }

    /// <summary>
    /// Central busy wrapper for engine operations. It disables the actions, resets progress, awaits
    /// the operation, and logs its label, messages, missing and changed items. On success it fills
    /// the bar to 100. With showCompletionDialog it shows the install summary or a generic outcome
    /// with the last six log lines on error. Exceptions return null, and the finally block always
    /// clears the busy state.
    /// </summary>
    private async Task<OperationResult> Run(Func<Task<OperationResult>> action, bool showCompletionDialog = true)
    {
        try
        {
            _operationRunning = true;
            SetActionButtonsEnabled(false);
            UseWaitCursor = true;
            _status.Text = "Подготовка операции…";
            _progress.SetValueImmediate(0);
            var result = await action();
            if (result.Success)
                _progress.SetValueImmediate(100);
            AppendLog($"{OperationText(result.Operation)}: {(result.Success ? "OK" : "ОШИБКА")}");
            foreach (string message in result.Messages.Concat(result.Missing).Concat(result.Changed)) AppendLog(message);
            _status.Text = result.Success ? "Операция завершена" : "Операция завершена с ошибками";
            if (showCompletionDialog)
            {
                // Only a successful operation whose name is "install" (any case) gets the
                // dedicated completion dialog.
                if (result.Success && result.Operation.Equals("install", StringComparison.OrdinalIgnoreCase))
                    SolrotorDialog.Show(this, "Solrotor Extended установлена", BuildInstallationCompletionMessage(result), 500);
                else
                    SolrotorDialog.Show(this, "Solrotor Client", result.Success ? "Операция завершена." : "Операция завершена с ошибками.\r\n\r\n" + RecentLogExcerpt(6));
            }
            return result;
        }
        catch (Exception ex) { AppendLog(ex.ToString()); _status.Text = "Ошибка"; SolrotorDialog.Show(this, "Ошибка", ex.Message); return null; }
        finally
        {
            _operationRunning = false;
            UseWaitCursor = false;
            SetActionButtonsEnabled(true);
        }
    }


    /// <summary>
    /// The message is the same fixed text for every result; the argument is not read.
    /// </summary>
    internal static string BuildInstallationCompletionMessage(OperationResult result)
        => "Неиспользованные файлы в папке cache, вы можете их удалить";

    /// <summary>
    /// Same thresholds as the cache dialog. Example: 1,073,741,824 bytes gives "1.00 ГБ", while one
    /// byte less gives "1024.0 МБ".
    /// </summary>
    private static string FormatStorageSize(long bytes)
        => bytes >= 1_073_741_824
            ? $"{bytes / 1_073_741_824.0:F2} ГБ"
            : $"{bytes / 1_048_576.0:F1} МБ";

    /// <summary>
    /// Cancels only a close started by the user while an operation is running. Closes for other
    /// reasons go ahead, and the Close call at the end of uninstall comes after Run has cleared the
    /// busy flag.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_operationRunning && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _status.Text = "Дождитесь завершения операции — аварийное закрытие может повредить установку";
            SolrotorDialog.Show(this, "Операция выполняется", "Клиент сейчас записывает или проверяет файлы. Дождитесь сообщения о завершении; окно временно нельзя закрыть безопасно.");
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// After the window has closed, either schedules removal of the package folder using this
    /// process's id, which skips the client handoff, or starts the promoted client. The promoted
    /// client receives the cleanup switch, this executable's path and this process id.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        if (_removePackageOnClose)
        {
            ClientLifecycleService.SchedulePackageRemoval(_ctx.Root, Environment.ProcessId);
            return;
        }
        if (!string.IsNullOrWhiteSpace(_clientToActivateOnClose) && File.Exists(_clientToActivateOnClose))
        {
            string temporaryClientPath = Application.ExecutablePath
                ?? Path.Combine(_ctx.Root, "SolmeDor.exe");
            Process.Start(new ProcessStartInfo(_clientToActivateOnClose)
            {
                WorkingDirectory = _ctx.Root,
                UseShellExecute = true,
                ArgumentList = { "--cleanup-installer", temporaryClientPath, Environment.ProcessId.ToString() }
            });
        }
    }

    /// <summary>
    /// Covers the action rows and both header check buttons; the header buttons are null-checked
    /// because they may not exist yet.
    /// </summary>
    private void SetActionButtonsEnabled(bool enabled)
    {
        foreach (OutlinedButton button in _actionButtons) button.Enabled = enabled;
        if (_integrityButton is not null) _integrityButton.Enabled = enabled;
        if (_skyrimIntegrityButton is not null) _skyrimIntegrityButton.Enabled = enabled;
    }

    /// <summary>
    /// Human-readable label for an operation name, matched case-insensitively; unknown names are
    /// returned unchanged.
    /// </summary>
    private static string OperationText(string operation) => operation.ToLowerInvariant() switch
    {
        "install" => "Установка сборки",
        "uninstall" => "Удаление сборки",
        "update" => "Установка обновлений и модов",
        "verify-package" => "Проверка целостности пакета",
        "verify-base-installed" => "Проверка целостности Solrotor Extended",
        "clear-cache" => "Очистка кэша",
        "content-removal" => "Удаление выбранного мода",
        _ => operation
    };

    /// <summary>
    /// May be called from engine worker threads. Those calls are re-posted to the UI thread, so the
    /// queue is only touched there, and the oldest lines are dropped beyond 200.
    /// </summary>
    private void AppendLog(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => AppendLog(text));
            return;
        }
        _recentLog.Enqueue($"{DateTime.Now:HH:mm:ss} {text}");
        while (_recentLog.Count > 200) _recentLog.Dequeue();
    }

    /// <summary>
    /// Accepts a folder only when all of these hold: its state file exists; the game executable
    /// exists when it is required; the state deserializes, reports installed and names this package
    /// id, ignoring case; and any GameRoot stored in the state matches the normalized folder. A
    /// state without a stored root is accepted. Parse errors propagate to the callers, which catch
    /// them.
    /// </summary>
    private bool TryValidateInstalledGameRoot(string candidate, out string gameRoot, bool requireGameExecutable = true)
    {
        gameRoot = "";
        if (string.IsNullOrWhiteSpace(candidate)) return false;

        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        string statePath = _engine.StatePath(normalized);
        // && binds tighter than ||: a missing state file fails on its own, and the executable is
        // checked only when required.
        if (!File.Exists(statePath) || requireGameExecutable
            && !File.Exists(Path.Combine(normalized, _ctx.Package.Game.ExeRelativePath))) return false;

        InstallState state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath), JsonSupport.Options);
        if (state is null || !state.IsInstalled || !state.PackId.Equals(_ctx.Package.PackId, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(state.GameRoot)
            && !Path.TrimEndingDirectorySeparator(Path.GetFullPath(state.GameRoot)).Equals(normalized, StringComparison.OrdinalIgnoreCase))
            return false;

        gameRoot = normalized;
        return true;
    }

    /// <summary>
    /// Always asks for at least one line. An empty log yields a fixed placeholder sentence instead
    /// of blank text.
    /// </summary>
    private string RecentLogExcerpt(int maximumLines)
    {
        string[] lines = _recentLog.TakeLast(Math.Max(1, maximumLines)).ToArray();
        return lines.Length == 0 ? "Дополнительные сведения отсутствуют." : string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Progress callbacks from worker threads are re-posted to the UI thread. The percent is
    /// clamped, so 130 shows as 100 and -5 as 0.
    /// </summary>
    private void UpdateInstallProgress(InstallProgress progress)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => UpdateInstallProgress(progress));
            return;
        }
        _status.Text = progress.Stage;
        _progress.Value = Math.Clamp(progress.Percent, 0, 100);
    }

    /// <summary>
    /// The copy cursor is shown only for a drop of exactly one file that the update installer can
    /// accept.
    /// </summary>
    private void UpdateDragEnter(object sender, DragEventArgs e)
    {
        e.Effect = TryGetSingleUpdateFile(e.Data, out _)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    /// <summary>
    /// A drop only remembers the file and updates the hint; installation starts when the mod/update
    /// button is pressed.
    /// </summary>
    private void UpdateDragDrop(object sender, DragEventArgs e)
    {
        if (!TryGetSingleUpdateFile(e.Data, out string packagePath) || packagePath is null)
            return;
        _selectedUpdateFile = packagePath;
        _updateDropStatus.Text =
            "Выбран файл: " + Path.GetFileName(packagePath) +
            ". Нажмите «Установка обновлений и модов».";
    }

    /// <summary>
    /// Accepts exactly one dropped path that passes UpdatePackageInstaller.IsSelectableUpdateFile
    /// and returns it as an absolute path. Several files, no file data or an unsupported file all
    /// return false with a null path.
    /// </summary>
    private static bool TryGetSingleUpdateFile(IDataObject data, out string packagePath)
    {
        packagePath = null;
        if (data is null || !data.GetDataPresent(DataFormats.FileDrop)) return false;
        if (data.GetData(DataFormats.FileDrop) is not string[] files || files.Length != 1)
            return false;
        if (!UpdatePackageInstaller.IsSelectableUpdateFile(files[0])) return false;
        packagePath = Path.GetFullPath(files[0]);
        return true;
    }

    /// <summary>
    /// Left button only. Mouse capture is released first, then the message is sent to the form's
    /// handle so the system takes over the drag.
    /// </summary>
    private void DragWindow(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        _ = SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
    }

    private void ToggleMaximize() => WindowState = WindowState == FormWindowState.Maximized
        ? FormWindowState.Normal : FormWindowState.Maximized;

    /// <summary>
    /// Lets the default handling run first and changes the result only when it reports plain client
    /// area on a window that is not maximized. Points within 8 pixels of an edge become edge codes,
    /// and corners take precedence. Example: at 1200×780 the point (1195, 3) is both top and right,
    /// so it gives HtTopRight.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        if (message.Msg != WmNcHitTest || (int)message.Result != HtClient || WindowState == FormWindowState.Maximized) return;
        Point point = PointToClient(Cursor.Position);
        bool left = point.X <= ResizeBorder, right = point.X >= ClientSize.Width - ResizeBorder;
        bool top = point.Y <= ResizeBorder, bottom = point.Y >= ClientSize.Height - ResizeBorder;
        message.Result = (nint)(top && left ? HtTopLeft : top && right ? HtTopRight : bottom && left ? HtBottomLeft :
            bottom && right ? HtBottomRight : left ? HtLeft : right ? HtRight : top ? HtTop : bottom ? HtBottom : HtClient);
    }
    /// <summary>
    /// Uses the icon associated with the running executable. A clone is kept because the extracted
    /// icon is disposed at the end of the using scope.
    /// </summary>
    private void SetIcon()
    {
        string executablePath = Application.ExecutablePath;
        if (string.IsNullOrWhiteSpace(executablePath)) return;
        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
        if (icon is not null) Icon = (System.Drawing.Icon)icon.Clone();
    }

    /// <summary>
    /// Lowercases the whole text and capitalizes only the first character; empty text is returned
    /// as is.
    /// </summary>
    private static string ToSentenceCase(string text)
    {
        string lower = text.ToLowerInvariant();
        return lower.Length == 0 ? lower : char.ToUpperInvariant(lower[0]) + lower[1..];
    }

    /// <summary>
    /// Shows the install-mode action list without going through the selection flow.
    /// </summary>
    internal void ShowActionsForTest()
    {
        ConfigureActionRows(installedMode: false);
        ShowActions();
    }

    /// <summary>
    /// Puts a result into the header exactly as a finished check would, without running one.
    /// </summary>
    internal void SetSkyrimIntegrityPreviewForTest(SkyrimIntegrityResult result)
    {
        _lastSkyrimIntegrityResult = result;
        UpdateSkyrimIntegrityStatus(result);
    }

    internal void ShowInstalledActionsForTest()
    {
        ConfigureActionRows(installedMode: true);
        ShowActions();
    }

    internal void ShowSelectionsForTest()
    {
        ShowSelections();
    }

    /// <summary>
    /// Opens the selection screen, then moves the embedded form to its gameplay page.
    /// </summary>
    internal void ShowGameplayForTest()
    {
        ShowSelections();
        _selectionForm.ShowGameplayForTest();
    }

    internal void SetGameplayForTest(string id, bool enabled)
        => _selectionForm.SetGameplayForTest(id, enabled);

    internal bool SelectChoiceForTest(string groupId, string choiceId)
        => _selectionForm.SelectChoiceForTest(groupId, choiceId);

    internal void ShowLandingForTest() => ShowLanding();

    /// <summary>
    /// Collects the non-empty Text values of visible controls depth-first, starting with the form
    /// itself and skipping every subtree whose root is hidden.
    /// </summary>
    internal IReadOnlyList<string> VisibleTextsForTest()
    {
        var result = new List<string>();
        static void Visit(Control parent, ref List<string> values)
        {
            if (!parent.Visible) return;
            if (!string.IsNullOrWhiteSpace(parent.Text)) values.Add(parent.Text);
            foreach (Control child in parent.Controls) Visit(child, ref values);
        }
        Visit(this, ref result);
        return result;
    }
    internal int LandingBackgroundCountForTest() => Descendants(this).Count(control => control is LandingBackgroundPanel);
    internal int ThinProgressCountForTest() => Descendants(this).Count(control => control is ThinProgressBar);
    /// <summary>
    /// Lazy pre-order walk: each child is yielded before its own descendants, recursing to every
    /// depth.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control descendant in Descendants(child)) yield return descendant;
        }
    }
}
