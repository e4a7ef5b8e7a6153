/*
 * Builds and shows two modal WinForms dialogs from an integrity check result: a details view with
 * a summary/technical tab switch, and an install gate that turns the pressed button into a gate
 * action. ShowDetails and ShowInstallGate build their form through the matching Build*Preview
 * method, run it modally, dispose it and translate its DialogResult. The Build*Preview methods
 * return a form that has not been shown, and the caller owns and disposes it. The gate's details
 * button opens the details dialog as a nested modal. If the repair button is chosen there, the
 * gate closes with Abort, which ShowInstallGate reports as RepairSettings. Shared helpers create
 * the form, the buttons and the colour, glyph and text for each status, and they treat any status
 * other than Green or Yellow as red.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SolmeDor;

/// <summary>
/// Holds no state: every call builds new controls, so dialogs share nothing except the result
/// object passed in.
/// </summary>
internal static class SkyrimIntegrityDialog
{
    /// <summary>
    /// Returns true only when the details dialog closes with Yes. Only the repair button produces
    /// Yes, and that button exists only when RepairAvailable is set. The close button, Enter and
    /// Escape all give OK, so they return false.
    /// </summary>
    internal static bool ShowDetails(
        IWin32Window owner,
        SkyrimIntegrityResult result,
        bool technicalInitiallyVisible = false)
    {
        using Form form = BuildDetailsPreview(result, technicalInitiallyVisible);

        return form.ShowDialog(owner) == DialogResult.Yes;
    }

    /// <summary>
    /// The form is disposed when the call returns, so the mapped action is the only thing that
    /// survives.
    /// </summary>
    internal static SkyrimGateAction ShowInstallGate(
        IWin32Window owner,
        SkyrimIntegrityResult result)
    {
        using Form form = BuildGatePreview(result);

        // Ignore comes only from the incompatible layout's folder button, and Abort only from the
        // nested details dialog's repair path. Cancel, None and any other way of closing fall
        // through to Cancel.
        return form.ShowDialog(owner) switch
        {
            DialogResult.Yes => SkyrimGateAction.ContinueAnyway,
            DialogResult.Retry => SkyrimGateAction.Retry,
            DialogResult.Ignore => SkyrimGateAction.ChooseAnotherFolder,
            DialogResult.Abort => SkyrimGateAction.RepairSettings,
            _ => SkyrimGateAction.Cancel,
        };
    }

    /// <summary>
    /// The four rows hold the header, the checked path, the tab area and the action bar. The three
    /// fixed rows keep their height, so only the tab area grows or shrinks with the form.
    /// </summary>
    internal static Form BuildDetailsPreview(
        SkyrimIntegrityResult result,
        bool technicalInitiallyVisible = false)
    {
        // The single accent colour drives the outer border, the title, the tab frame and the
        // selected tab, so a status change recolours the whole dialog consistently.
        Color accent = StatusColor(result.Status);
        Form form = CreateForm(
            "Проверка Skyrim",
            new Size(860, 680));

        // Alpha 150 blends the accent into a softer border; the tab frame uses 125 so that it
        // reads as a level below the outer border.
        OutlinedPanel over = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28, 24, 28, 22),
            BorderColor = Color.FromArgb(150, accent),
        };

        TableLayoutPanel layout = new SmoothTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));

        Panel header = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
        };

        // This label is docked top and the description is docked bottom; their heights of 43 + 39
        // = 82 px fit inside the 88 px header row.
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Top,
            Height = 43,
            Text = StatusGlyph(result.Status) + "  " + result.Title,
            ForeColor = accent,
            Font = UiTheme.CreateFont(UiFontRole.Heading, 21F),
            TextAlign = ContentAlignment.MiddleLeft,
        });

        header.Controls.Add(new Label
        {
            Dock = DockStyle.Bottom,
            Height = 39,
            Text = StatusDescription(result),
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 10.5F),
            TextAlign = ContentAlignment.TopLeft,
        });

        layout.Controls.Add(header, 0, 0);

        // The path goes on its own second line. AutoEllipsis cuts a long path with an ellipsis
        // instead of letting it overflow the fixed 58 px row.
        Label pathCaption = new()
        {
            Dock = DockStyle.Fill,
            Text = "Проверенная папка\r\n" + result.GameRoot,
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 9.5F),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
        };
        layout.Controls.Add(pathCaption, 0, 1);

        layout.Controls.Add(
            BuildStyledTabs(
                result,
                accent,
                technicalInitiallyVisible),
            0,
            2);

        // With RightToLeft flow the first control added sits at the right edge, so Close is
        // rightmost and the optional repair button appears to its left.
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 6, 0, 0),
        };

        OutlinedButton close = Button(
            "ЗАКРЫТЬ",
            DialogResult.OK,
            140);
        actions.Controls.Add(close);

        // The Yes result of this button is exactly what ShowDetails reports as true, and what the
        // gate turns into RepairSettings.
        if (result.SettingsDiagnostics.RepairAvailable)
        {
            actions.Controls.Add(Button(
                "ВОССТАНОВИТЬ НАСТРОЙКИ SOLROTOR EXTENDED",
                DialogResult.Yes,
                330));
        }

        layout.Controls.Add(actions, 0, 3);
        over.Controls.Add(layout);
        form.Controls.Add(over);

        // Making Close both Accept and Cancel means Enter and Escape dismiss the dialog with OK
        // and can never trigger the repair path.
        form.AcceptButton = close;
        form.CancelButton = close;

        return form;
    }

    /// <summary>
    /// Two buttons act as tab headers over one content panel. Both pages are created at once and
    /// switched by visibility, so switching tabs never rebuilds the text or the table.
    /// </summary>
    private static Control BuildStyledTabs(
        SkyrimIntegrityResult result,
        Color accent,
        bool technicalInitiallyVisible)
    {
        OutlinedPanel frame = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Surface,
            BorderColor = Color.FromArgb(125, accent),
            Padding = new Padding(1),
        };

        TableLayoutPanel layout = new SmoothTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = UiTheme.Surface,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        FlowLayoutPanel tabs = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = UiTheme.SurfaceRaised,
            Padding = new Padding(6, 5, 6, 3),
            Margin = Padding.Empty,
        };

        // DialogResult.None keeps a click on a tab header from closing the form. The same applies
        // to the gate's details button.
        OutlinedButton summaryButton = Button(
            "РЕЗУЛЬТАТ",
            DialogResult.None,
            142,
            true);

        OutlinedButton technicalButton = Button(
            "ТЕХНИЧЕСКИЕ ПОДРОБНОСТИ",
            DialogResult.None,
            248,
            true);

        summaryButton.Height = 42;
        technicalButton.Height = 42;
        // A 5 px right gap separates the two tab headers; the default 8 px left margin from Button
        // is dropped here.
        summaryButton.Margin = new Padding(0, 0, 5, 0);
        technicalButton.Margin = Padding.Empty;

        tabs.Controls.Add(summaryButton);
        tabs.Controls.Add(technicalButton);

        Panel content = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Card,
            Padding = new Padding(18),
            Margin = Padding.Empty,
        };

        Control summary = BuildSummary(result, accent);
        Control technical = BuildTechnicalText(result);

        // Both pages fill the same panel. ShowTab hides one and brings the other to the front, so
        // the order they are added in does not decide which one shows.
        content.Controls.Add(technical);
        content.Controls.Add(summary);

        // The single place that keeps page visibility and header styling in step. The selected
        // header gets accent text and borders, and the other gets secondary styling.
        void ShowTab(bool showTechnical)
        {
            summary.Visible = !showTechnical;
            technical.Visible = showTechnical;
            (showTechnical ? technical : summary).BringToFront();

            void Style(OutlinedButton button, bool selected)
            {
                button.Secondary = !selected;
                button.ForeColor = selected
                    ? accent
                    : UiTheme.TextSecondary;
                button.BorderColor = selected
                    ? Color.FromArgb(210, accent)
                    : UiTheme.LineSubtle;
                button.ActiveBorderColor = selected
                    ? accent
                    : UiTheme.Line;
                // Requests a repaint so the changed colours and Secondary flag show at once.
                button.Invalidate();
            }

            Style(summaryButton, !showTechnical);
            Style(technicalButton, showTechnical);
        }

        summaryButton.Click += (_, _) => ShowTab(false);
        technicalButton.Click += (_, _) => ShowTab(true);

        layout.Controls.Add(tabs, 0, 0);
        layout.Controls.Add(content, 0, 1);
        frame.Controls.Add(layout);

        // This first call is needed to hide one page and style both headers. Without it both pages
        // would be visible together and neither header would look selected.
        ShowTab(technicalInitiallyVisible);

        return frame;
    }

    /// <summary>
    /// Only a Red status selects the incompatible layout, which is narrower at 780 px, offers a
    /// different folder and has no install option. Any other status, including Green, gets the 920
    /// px warning layout that allows installing anyway.
    /// </summary>
    internal static Form BuildGatePreview(
        SkyrimIntegrityResult result)
    {
        bool incompatible =
            result.Status == SkyrimIntegrityStatus.Red;
        // settingsProblem only changes the explanation text in the non-red layout. Any one of the
        // three settings or launch flags is enough to set it.
        bool settingsProblem =
            !result.SettingsDiagnostics.SettingsCorrect ||
            result.SettingsDiagnostics.ExternalLaunchDetected ||
            result.SettingsDiagnostics.SuspectedExternalLaunch;
        Color accent = StatusColor(result.Status);

        Form form = CreateForm(
            incompatible
                ? "Несовместимая версия Skyrim"
                : "Предупреждение проверки Skyrim",
            new Size(
                incompatible ? 780 : 920,
                520));

        OutlinedPanel over = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(30, 26, 30, 22),
            BorderColor = Color.FromArgb(165, accent),
        };

        TableLayoutPanel layout = new SmoothTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.Transparent,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 106F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = incompatible
                ? "✕  Эта версия Skyrim несовместима"
                : "⚠  Базовая игра может быть установлена некорректно",
            ForeColor = accent,
            Font = UiTheme.CreateFont(UiFontRole.Heading, 20F),
            TextAlign = ContentAlignment.MiddleLeft,
        }, 0, 0);

        // Red always wins. Otherwise the settings or launch message takes priority over the
        // generic file-difference message.
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = incompatible
                ? "Обнаружена Skyrim Special Edition без необходимого контента Anniversary Edition.\r\n\r\nSolrotor Extended использует файлы Creation Club и рассчитан на Skyrim Anniversary Edition 1.6.1170. Установка на эту версию игры невозможна."
                : settingsProblem
                ? "Обнаружены изменённые настройки Skyrim или признаки запуска игры в обход Solrotor Extended Client.\r\n\r\nЗапуск через Steam, SkyrimSE.exe или стандартный Launcher может сбить локализацию, FontConfig и загрузку ресурсов — это приводит к английскому тексту, квадратам, фиолетовым текстурам и пропавшим LOD."
                : "Solrotor Extended рассчитан на Skyrim AE 1.6.1170. Обнаружены файлы, которые отличаются от ожидаемой конфигурации.\r\n\r\nЭто часто происходит после неполного обновления, отката версии или установки поверх старой Skyrim. Сборку можно установить, но стабильная работа игры не гарантируется.",
            ForeColor = UiTheme.TextSecondary,
            Font = UiTheme.CreateFont(UiFontRole.Body, 11F),
            TextAlign = ContentAlignment.MiddleLeft,
        }, 0, 1);

        FlowLayoutPanel problems = new SmoothFlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = UiTheme.Card,
            Padding = new Padding(16, 12, 16, 12),
        };

        // Problems come before warnings, and the case-insensitive Distinct keeps the first
        // occurrence, so a problem's wording is kept over a duplicate warning. At most 8 items are
        // shown: for example, 6 problems plus 5 warnings with 2 repeats leave 9 distinct items,
        // and only 8 are shown.
        foreach (string item in result.Problems
            .Concat(result.Warnings)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8))
        {
            // A MaximumSize of 650 × 0 wraps text at 650 px with no height limit, and the panel's
            // AutoScroll handles overflow past its row.
            problems.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(650, 0),
                Text = "• " + item,
                ForeColor = UiTheme.TextSecondary,
                Font = UiTheme.CreateFont(UiFontRole.Body, 10F),
                Margin = new Padding(0, 0, 0, 7),
            });
        }

        layout.Controls.Add(problems, 0, 2);

        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 7, 0, 0),
        };

        // Because the flow is right to left, the first button added is rightmost. The incompatible
        // layout reads Cancel, Retry, Choose folder from left to right. The warning layout reads
        // Cancel, Retry, Details, Install anyway.
        if (incompatible)
        {
            actions.Controls.Add(Button(
                "ВЫБРАТЬ ДРУГУЮ ПАПКУ",
                DialogResult.Ignore,
                220));
            actions.Controls.Add(Button(
                "ПРОВЕРИТЬ СНОВА",
                DialogResult.Retry,
                176,
                true));
        }
        else
        {
            actions.Controls.Add(Button(
                "ВСЁ РАВНО УСТАНОВИТЬ",
                DialogResult.Yes,
                220));

            OutlinedButton details = Button(
                "ПОКАЗАТЬ ПОДРОБНОСТИ",
                DialogResult.None,
                216,
                true);
            // This button does not close the gate itself. The details dialog opens as a modal
            // owned by the gate form, and only a repair choice there closes the gate with Abort;
            // otherwise the gate stays open.
            details.Click += (_, _) =>
            {
                if (ShowDetails(form, result))
                {
                    form.DialogResult = DialogResult.Abort;
                    form.Close();
                }
            };
            actions.Controls.Add(details);
            actions.Controls.Add(Button(
                "ПРОВЕРИТЬ СНОВА",
                DialogResult.Retry,
                176,
                true));
        }

        actions.Controls.Add(Button(
            "ОТМЕНА",
            DialogResult.Cancel,
            112,
            true));
        layout.Controls.Add(actions, 0, 3);

        over.Controls.Add(layout);
        form.Controls.Add(over);
        // Escape picks the Cancel button. First cannot fail here because the Cancel button is
        // added in both layouts just above.
        form.CancelButton = actions.Controls
            .OfType<OutlinedButton>()
            .First(button => button.DialogResult == DialogResult.Cancel);

        return form;
    }

    /// <summary>
    /// A two-column name/value table with exactly 12 rows, filled in order by seven result rows,
    /// one section heading and four settings rows.
    /// </summary>
    private static Control BuildSummary(
        SkyrimIntegrityResult result,
        Color accent)
    {
        TableLayoutPanel table = new SmoothTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 12,
            BackColor = Color.Transparent,
            Padding = new Padding(6),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));

        // Each row gets an equal share, 100 / 12 ≈ 8.33 % of the height.
        for (int i = 0; i < table.RowCount; i++)
        {
            table.RowStyles.Add(
                new RowStyle(SizeType.Percent, 100F / table.RowCount));
        }

        void Add(
            string name,
            string text,
            bool good,
            Color? overrideColor = null)
        {
            // The next row is one past the row of the last control added. After an Add that is the
            // value label, and after a Section it is the spanning heading. Example: the seventh
            // Add fills row 6, the Section takes row 7, and the first settings row lands on row 8.
            int row = table.Controls.Count == 0
                ? 0
                : table.GetRow(
                    table.Controls[table.Controls.Count - 1]) + 1;

            table.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = name,
                ForeColor = UiTheme.TextSecondary,
                Font = UiTheme.CreateFont(UiFontRole.Body, 11F),
                TextAlign = ContentAlignment.MiddleLeft,
            }, 0, row);

            table.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = overrideColor
                    ?? (good
                        ? Color.FromArgb(128, 201, 151)
                        : Color.FromArgb(224, 187, 106)),
                Font = UiTheme.CreateFont(UiFontRole.Body, 11F),
                TextAlign = ContentAlignment.MiddleLeft,
            }, 1, row);
        }

        void Section(string text)
        {
            int row = table.Controls.Count == 0
                ? 0
                : table.GetRow(
                    table.Controls[table.Controls.Count - 1]) + 1;
            Label section = new()
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = accent,
                Font = UiTheme.CreateFont(UiFontRole.Body, 9.2F),
                TextAlign = ContentAlignment.BottomLeft,
            };
            table.Controls.Add(section, 0, row);
            table.SetColumnSpan(section, 2);
        }

        // Three states are shown. The confirmed-missing flag is tested first, so it wins if both
        // flags are set. The row's colour follows AnniversaryEditionDetected alone, so "could not
        // confirm" shows amber.
        string anniversaryText = result.ConfirmedSpecialEditionWithoutAnniversary
                ? "Не обнаружено  ✕"
                : result.AnniversaryEditionDetected
                    ? "Обнаружено  ✓"
                    : "Не удалось подтвердить  ⚠";

        Add(
            "Версия Skyrim",
            result.DetectedRuntimeVersion +
            (result.RuntimeMatches ? "  ✓" : "  ⚠"),
            result.RuntimeMatches);
        // Shows the count of differing files: for example, 12 total with 9 valid shows "3
        // отличаются".
        Add(
            "Основные файлы",
            result.CoreFilesValid == result.CoreFilesTotal
                ? "Корректны  ✓"
                : $"{result.CoreFilesTotal - result.CoreFilesValid} отличаются  ⚠",
            result.CoreFilesValid == result.CoreFilesTotal);
        Add(
            "Anniversary Edition",
            anniversaryText,
            result.AnniversaryEditionDetected);
        // Shows valid/total, for example "70/74  ⚠" when 4 are not valid.
        Add(
            "Creation Club",
            $"{result.CreationClubValid}/{result.CreationClubTotal}" +
            (result.CreationClubValid == result.CreationClubTotal
                ? "  ✓"
                : "  ⚠"),
            result.CreationClubValid == result.CreationClubTotal);
        Add(
            "Файлы другой версии",
            result.MixedInstallationDetected
                ? "Возможны  ⚠"
                : "Не обнаружены  ✓",
            !result.MixedInstallationDetected);

        // The status text must exactly match one of two literals to count as good. Any other text
        // gets the warning mark, and the same test sets the row colour below.
        string catalogText = result.ContentCatalogStatus +
            (result.ContentCatalogStatus is
                "Не обнаружен" or
                "Совместим"
                ? "  ✓"
                : "  ⚠");

        Add(
            "ContentCatalog",
            catalogText,
            result.ContentCatalogStatus is
                "Не обнаружен" or
                "Совместим");
        Add(
            "Итог",
            result.ShortStatus,
            result.Status == SkyrimIntegrityStatus.Green,
            accent);

        Section("НАСТРОЙКИ И ЗАПУСК SKYRIM");

        SkyrimSettingsDiagnosticsResult settings =
            result.SettingsDiagnostics;
        Add(
            "Настройки Skyrim",
            settings.SettingsCorrect
                ? "Корректны  ✓"
                : "Требуется восстановление  ⚠",
            settings.SettingsCorrect);
        Add(
            "Русская локализация",
            settings.LocalizationCorrect
                ? "Настроена правильно  ✓"
                : "Настроена некорректно  ⚠",
            settings.LocalizationCorrect);
        Add(
            "Конфигурация шрифтов",
            settings.FontConfigurationCorrect
                ? "Корректна  ✓"
                : "Некорректна  ⚠",
            settings.FontConfigurationCorrect);
        // Launch counts as good only when neither the confirmed nor the suspected flag is set. The
        // text reports the confirmed case ahead of the suspected one.
        bool launchGood =
            !settings.ExternalLaunchDetected &&
            !settings.SuspectedExternalLaunch;
        Add(
            "Запуск через Solrotor Client",
            settings.ExternalLaunchDetected
                ? "Обход клиента подтверждён  ✕"
                : settings.SuspectedExternalLaunch
                    ? "Обнаружены признаки обхода  ⚠"
                    : "Нарушений не обнаружено  ✓",
            launchGood);

        return table;
    }

    /// <summary>
    /// Builds a plain-text report: identity and cache lines, settings and launch state, inspected
    /// INI files, each managed setting with expected and actual values, a blank line, then one
    /// block per checked file. It is shown read-only in a monospace font without wrapping, so long
    /// hashes and paths stay on one line and scroll sideways.
    /// </summary>
    private static Control BuildTechnicalText(
        SkyrimIntegrityResult result)
    {
        StringBuilder details = new();
        details.AppendLine("Manifest: " + result.ManifestId);
        // CheckedAt is converted to local time and printed with its offset, for example "+03:00",
        // so the time reads unambiguously.
        details.AppendLine(
            "Проверка: " +
            result.CheckedAt.ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss zzz"));
        details.AppendLine(
            "Кэш: " +
            (result.FromCache
                ? "использован"
                : "не использован"));
        details.AppendLine("Fingerprint: " + result.Fingerprint);
        details.AppendLine(
            "Documents: " +
            result.SettingsDiagnostics.DocumentsRoot);
        details.AppendLine(
            "Настройки: " +
            (result.SettingsDiagnostics.SettingsCorrect
                ? "корректны"
                : "изменены"));
        details.AppendLine(
            "Внешний запуск: " +
            (result.SettingsDiagnostics.ExternalLaunchDetected
                ? "подтверждён"
                : result.SettingsDiagnostics.SuspectedExternalLaunch
                    ? "есть признаки"
                    : "не обнаружен"));
        foreach (KeyValuePair<string, string> item in
                 result.SettingsDiagnostics.InspectedFiles)
        {
            details.AppendLine($"INI {item.Key}: {item.Value}");
        }

        // Each check prints a status tag, the file, the section and the key, then its expected and
        // actual values. When Exists is false the actual value is printed as "<missing>" instead.
        foreach (SkyrimManagedSettingCheck check in
                 result.SettingsDiagnostics.Checks)
        {
            details.Append('[')
                .Append(check.Matches ? "OK" : "WARNING")
                .Append("] ")
                .Append(check.File)
                .Append(" [")
                .Append(check.Section)
                .Append("] ")
                .AppendLine(check.Key);
            details.Append("  expected=")
                .AppendLine(check.ExpectedValue);
            details.Append("  actual=  ")
                .AppendLine(
                    check.Exists ? check.ActualValue : "<missing>");
        }
        details.AppendLine();

        // OrderBy on a bool puts false before true, so every file whose State is not exactly "ok"
        // is listed first, then paths in case-insensitive order. The "ok" comparison is
        // case-sensitive.
        IEnumerable<SkyrimCheckedFile> orderedFiles =
            result.Files
                .OrderBy(file => file.State == "ok")
                .ThenBy(file => file.RelativePath,
                    StringComparer.OrdinalIgnoreCase);

        foreach (SkyrimCheckedFile file in orderedFiles)
        {
            details.Append('[')
                .Append(file.State.ToUpperInvariant())
                .Append("] ")
                .AppendLine(file.RelativePath);
            details.Append("  Категория: ")
                .AppendLine(file.Category);
            details.Append("  Размер: expected=")
                .Append(file.ExpectedSize)
                .Append("; actual=")
                .AppendLine(file.ActualSize.ToString());
            // The hash lines are written when either side has a hash, so one of the two values may
            // print empty.
            if (!string.IsNullOrWhiteSpace(file.ExpectedSha256) ||
                !string.IsNullOrWhiteSpace(file.ActualSha256))
            {
                details.Append("  SHA-256 expected: ")
                    .AppendLine(file.ExpectedSha256);
                details.Append("  SHA-256 actual:   ")
                    .AppendLine(file.ActualSha256);
            }
            // Every file block ends with the checker's message line, even when that message is
            // empty.
            details.Append("  ")
                .AppendLine(file.Message);
        }

        RichTextBox technical = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = UiTheme.Card,
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Consolas", 9.2F),
            Text = details.ToString(),
            DetectUrls = false,
            WordWrap = false,
        };

        return technical;
    }

    /// <summary>
    /// Every dialog comes from here: borderless with no title bar, centred on the owner passed to
    /// ShowDialog, kept off the taskbar and scaled for DPI. The 1 px padding leaves a thin edge of
    /// window background around the content.
    /// </summary>
    private static Form CreateForm(string title, Size size)
    {
        return new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = UiTheme.WindowBackground,
            ForeColor = UiTheme.TextPrimary,
            ClientSize = size,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            Padding = new Padding(1),
        };
    }

    /// <summary>
    /// The shared button factory: 42 px high, no arrow, with an 8 px left margin that spaces the
    /// buttons in the right-to-left action rows. The DialogResult passed in decides whether a click
    /// closes the form.
    /// </summary>
    private static OutlinedButton Button(
        string text,
        DialogResult result,
        int width,
        bool secondary = false)
    {
        return new OutlinedButton
        {
            Text = text,
            DialogResult = result,
            Width = width,
            Height = 42,
            Secondary = secondary,
            ShowArrow = false,
            Font = UiTheme.CreateFont(UiFontRole.Body, 9.4F),
            Margin = new Padding(8, 0, 0, 0),
        };
    }

    /// <summary>
    /// Any status other than Green or Yellow, such as Red, falls to the default red colour.
    /// StatusGlyph and StatusDescription use the same fallback, so the three always agree.
    /// </summary>
    private static Color StatusColor(
        SkyrimIntegrityStatus status)
    {
        return status switch
        {
            SkyrimIntegrityStatus.Green =>
                Color.FromArgb(112, 203, 146),
            SkyrimIntegrityStatus.Yellow =>
                Color.FromArgb(227, 184, 91),
            _ => Color.FromArgb(226, 103, 103),
        };
    }

    private static string StatusGlyph(
        SkyrimIntegrityStatus status)
    {
        return status switch
        {
            SkyrimIntegrityStatus.Green => "✓",
            SkyrimIntegrityStatus.Yellow => "⚠",
            _ => "✕",
        };
    }

    /// <summary>
    /// The default text describes the missing required content, the same case the gate's
    /// incompatible layout explains for Red.
    /// </summary>
    private static string StatusDescription(
        SkyrimIntegrityResult result)
    {
        return result.Status switch
        {
            SkyrimIntegrityStatus.Green =>
                "Базовые файлы Skyrim соответствуют требованиям Solrotor Extended.",
            SkyrimIntegrityStatus.Yellow =>
                "Проверка обнаружила отличия в файлах или настройках. Возможны проблемы локализации, фиолетовые текстуры и пропавшие LOD.",
            _ =>
                "Обнаружена обычная Skyrim Special Edition без полного обязательного контента Anniversary Edition.",
        };
    }
}
