/*
 * Runs a fixed list of named pass/fail checks against an unpacked release folder and returns them
 * as a TargetedQaReport. Run loads the package context once and reads its metadata: pages, option
 * groups, components, CBBE combinations and plugin plans. It then drives WizardSelectionState and
 * ComponentPlanner without any UI, opens a real MainForm to inspect its screens and embedded
 * controls, and fakes a saved install in a temporary folder to test the repeat-launch path. Each
 * check only records a result through the local Check function, so later checks still run after a
 * failure. Success is set at the end from the recorded results.
 */
using System.Text.Json;
namespace SolmeDor;
public static class TargetedQaRunner
{
    /// <summary>
    /// Page titles in the exact order expected. They are compared with SequenceEqual against both
    /// the metadata page titles and the tab captions of the embedded options form, so order and
    /// default string equality both matter.
    /// </summary>
    private static readonly string[] ExpectedPages = ["Начало игры", "CBBE", "MANS", "Girl's Heavy Armors", "Additional Outfits"];
    /// <summary>
    /// Action captions expected before anything is installed. The form's ActionTexts must equal
    /// this list exactly, in order.
    /// </summary>
    private static readonly string[] ExpectedSetupActions = ["Установить сборку"];
    /// <summary>
    /// Action captions expected once an installed state exists. They are matched exactly against
    /// ActionTexts and case-insensitively against the visible texts.
    /// </summary>
    private static readonly string[] ExpectedInstalledActions = ["Запустить через skse", "Установка обновлений и модов", "Найти и удалить мод", "Очистить кэш", "Удалить сборку"];
    /// <summary>
    /// Component ids that must each appear exactly once in the package and be required and hidden.
    /// A missing id or a duplicate id changes the count compared with this array's length.
    /// </summary>
    private static readonly string[] FixedComponents = ["fixed-core", "fixed-cbbe", "fixed-skysight-base", "fixed-skysight-beast-meshes", "fixed-enb", "fixed-enb-preset"];

    /// <summary>
    /// Checks run in source order, and some of them reuse state built by earlier ones. For example,
    /// installSelection is built before the form opens and is read again inside the UI block.
    /// </summary>
    public static TargetedQaReport Run(string root)
    {
        // The report keeps the normalized full path, while every later path is built from root
        // exactly as passed in.
        var report = new TargetedQaReport { ApplicationRoot = Path.GetFullPath(root) };
        // Every metadata check below reads this one context, so all of them see the same loaded
        // package.
        var ctx = PackageContext.Load(root);

        // Each required entry may be either a file or a directory, because Exists accepts both.
        Check("Ресурсы клиента находятся рядом с EXE", RequiredReleaseResources(root).All(Exists), "");
        var pages = ctx.UserOptions.Pages.Select(page => page.Title).ToArray();
        // The joined titles go into Details so a failing order can be read from the report.
        Check("Пять пользовательских разделов, начало игры расположено раньше CBBE", pages.SequenceEqual(ExpectedPages), string.Join(" | ", pages));
        // Flattens the effective groups of every page into one list. The group lookups by id below
        // search across all pages.
        var userGroups = ctx.UserOptions.Pages.SelectMany(page => page.EffectiveGroups()).ToList();
        // The null-conditional lookups here and below let a missing group or choice end as a
        // failed check instead of an exception.
        var startGroup = userGroups.FirstOrDefault(group => group.Id.Equals("start-mode", StringComparison.OrdinalIgnoreCase));
        var standardStart = startGroup?.Choices.FirstOrDefault(choice => choice.Id.Equals("standard-start", StringComparison.OrdinalIgnoreCase));
        var alternateStart = startGroup?.Choices.FirstOrDefault(choice => choice.Id.Equals("alternate-start", StringComparison.OrdinalIgnoreCase));
        // Requires a single-choice group with exactly two choices. The standard choice must be
        // recommended and add no component, and the alternate choice must add exactly the one
        // component alternate-perspective.
        Check("Первый выбор предлагает стандартный и альтернативный старт",
            startGroup != null && startGroup.SelectionMode.Equals("single", StringComparison.OrdinalIgnoreCase) && startGroup.Choices.Count == 2 &&
            standardStart is { Recommended: true, ComponentIds.Count: 0 } &&
            alternateStart?.ComponentIds.SequenceEqual(["alternate-perspective"], StringComparer.OrdinalIgnoreCase) == true);
        // Each start choice must resolve to exactly one image at the given packaged relative path.
        // The comparison ignores case.
        Check("Оба варианта начала используют упакованные изображения",
            standardStart?.EffectiveImages.SequenceEqual(["Assets/Installer/Start/standard.jpg"], StringComparer.OrdinalIgnoreCase) == true &&
            alternateStart?.EffectiveImages.SequenceEqual(["Assets/Installer/Start/alternate.jpg"], StringComparer.OrdinalIgnoreCase) == true);
        // A fresh state is built once before any selection, which gives the default route. It is
        // built again after switching to alternate-start, so the two builds differ only in the
        // start choice.
        var startState = new WizardSelectionState(ctx);
        var standardSelection = startState.Build(root);
        startState.SelectSingle("start-mode", "alternate-start");
        var alternateSelection = startState.Build(root);
        Check("Стандартный старт исключает мод, альтернативный старт включает его",
            !standardSelection.ComponentIds.Contains("alternate-perspective", StringComparer.OrdinalIgnoreCase) &&
            alternateSelection.ComponentIds.Contains("alternate-perspective", StringComparer.OrdinalIgnoreCase));
        // The plugin must satisfy three conditions: a payload file under the alternate-perspective
        // component, an entry in the plugin list, and a place in the enabled order of every plugin
        // plan.
        Check("AlternatePerspective.esp описан в payload и плане плагинов",
            ctx.Files.Any(file => file.ComponentId.Equals("alternate-perspective", StringComparison.OrdinalIgnoreCase) && file.RelativePath.Equals("AlternatePerspective.esp", StringComparison.OrdinalIgnoreCase)) &&
            ctx.PluginPlans.Plugins.Any(plugin => plugin.Name.Equals("AlternatePerspective.esp", StringComparison.OrdinalIgnoreCase)) &&
            ctx.PluginPlans.Plans.All(plan => plan.OrderedEnabled.Contains("AlternatePerspective.esp", StringComparer.OrdinalIgnoreCase)));
        // The edition question must be absent from every user page. AE must be required,
        // preselected and hidden, while SE must be neither required nor preselected and also
        // hidden.
        Check("Выбор AE/SE удалён, AE обязателен и скрыт",
            !userGroups.Any(group => group.Id.Equals("skyrim-edition", StringComparison.OrdinalIgnoreCase)) &&
            ctx.Package.Components.Any(component => component.Id.Equals("skyrim-ae", StringComparison.OrdinalIgnoreCase) && component.Required && component.DefaultSelected && !component.Visible) &&
            ctx.Package.Components.Any(component => component.Id.Equals("skyrim-se", StringComparison.OrdinalIgnoreCase) && !component.Required && !component.DefaultSelected && !component.Visible));
        // Resolving with only skyrim-se passed in must throw InvalidDataException. Any other
        // exception type is not caught here and leaves Run.
        var forcedSeRejected = false;
        try { ComponentPlanner.Resolve(ctx.Package, ["skyrim-se"]); }
        catch (InvalidDataException) { forcedSeRejected = true; }
        Check("Принудительная передача SE-компонента отклоняется конфликтом с обязательным AE", forcedSeRejected);
        // Head age must be a single choice of 3 and skin a single choice of 4. No group id may
        // contain beast or paws, and no choice caption may contain Vanilla head.
        Check("SkySight — High Poly Head и кожа без выбора лап",
            SingleGroup(userGroups, "skysight-head-age", 3) && SingleGroup(userGroups, "skysight-skin", 4) &&
            !userGroups.Any(group => group.Id.Contains("beast", StringComparison.OrdinalIgnoreCase) || group.Id.Contains("paws", StringComparison.OrdinalIgnoreCase)) &&
            !userGroups.SelectMany(group => group.Choices).Any(choice => choice.DisplayName.Contains("Vanilla head", StringComparison.OrdinalIgnoreCase)));
        Check("Girl's Heavy Armors — три взаимоисключающих варианта", SingleGroup(userGroups, "girls-heavy", 3));
        // First requires the girls-heavy group to exist, so if it is absent Run throws here rather
        // than recording a failure. The same applies to the other First lookups below.
        var orcOnlyChoice = userGroups.First(group => group.Id.Equals("girls-heavy", StringComparison.OrdinalIgnoreCase)).Choices
            .FirstOrDefault(choice => choice.Id.Equals("solrotor-orcish-only", StringComparison.OrdinalIgnoreCase));
        var heavyArmorsChoice = userGroups.First(group => group.Id.Equals("girls-heavy", StringComparison.OrdinalIgnoreCase)).Choices
            .FirstOrDefault(choice => choice.Id.Equals("girls-heavy-armors", StringComparison.OrdinalIgnoreCase));
        var orcOnlyComponent = ctx.Package.Components.FirstOrDefault(component => component.Id.Equals("solrotor-orcish-only", StringComparison.OrdinalIgnoreCase));
        // The orc-only choice must map to exactly one component, and that component must declare
        // no dependencies.
        Check("Третий Heavy Armor вариант устанавливает только урезанный Solrotor Orcish",
            orcOnlyChoice?.ComponentIds.SequenceEqual(["solrotor-orcish-only"], StringComparer.OrdinalIgnoreCase) == true &&
            orcOnlyComponent?.DependsOn.Count == 0);
        // The full-armor choice must show exactly one image. The HeavyArmor asset folder must hold
        // no file whose name contains overview or не использовать. EnumerateFiles throws
        // DirectoryNotFoundException if that folder is missing.
        Check("Помеченное неиспользуемым Heavy Armor preview исключено",
            heavyArmorsChoice?.EffectiveImages.SequenceEqual(["Assets/Installer/HeavyArmor/girls-heavy-full.jpg"], StringComparer.OrdinalIgnoreCase) == true &&
            !Directory.EnumerateFiles(Path.Combine(root, "Assets", "Installer", "HeavyArmor")).Any(path => Path.GetFileName(path).Contains("overview", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).Contains("не использовать", StringComparison.OrdinalIgnoreCase)));
        // The mode group is a single choice of 2, and the item group allows multiple picks among
        // 4.
        Check("Additional Outfits — один режим и множественный набор",
            SingleGroup(userGroups, "additional-outfits-mode", 2) && MultipleGroup(userGroups, "additional-outfits-items", 4));
        var additiveChoice = userGroups.First(group => group.Id.Equals("additional-outfits-mode", StringComparison.OrdinalIgnoreCase)).Choices
            .FirstOrDefault(choice => choice.Id.Equals("additional-outfits", StringComparison.OrdinalIgnoreCase));
        var additiveGroup = userGroups.First(group => group.Id.Equals("additional-outfits-items", StringComparison.OrdinalIgnoreCase));
        var viperChoice = additiveGroup.Choices.FirstOrDefault(choice => choice.Id.Equals("viper-skyforge-armor", StringComparison.OrdinalIgnoreCase));
        // The mode choice itself has no images, while every item choice has at least one.
        Check("Outfit preview находятся только у отдельных нарядов",
            additiveChoice?.EffectiveImages.Count == 0 && additiveGroup.Choices.All(choice => choice.EffectiveImages.Count > 0));
        // The caption must match Viper Armor exactly (ordinal). The description must be null or
        // whitespace, and that part is reached only when viperChoice is non-null.
        Check("Viper отображается без пояснения про кузницу",
            viperChoice?.DisplayName.Equals("Viper Armor", StringComparison.Ordinal) == true && string.IsNullOrWhiteSpace(viperChoice.Description));
        // Reads the CBBE page by id rather than by title, and reads its own Groups list rather
        // than EffectiveGroups.
        var cbbe = ctx.UserOptions.Pages.First(page => page.Id.Equals("cbbe", StringComparison.OrdinalIgnoreCase));
        string[] expectedQuestions = ["cbbe-body-type", "cbbe-base-layer", "cbbe-underwear-style", "cbbe-underwear-color", "cbbe-game-outfits"];
        // Both the question ids and their choice counts must match position by position: 3, 3, 2,
        // 5 and 2 choices.
        Check("CBBE состоит из пяти последовательных вопросов", cbbe.Groups.Select(group => group.Id).SequenceEqual(expectedQuestions) && cbbe.Groups.Select(group => group.Choices.Count).SequenceEqual([3, 3, 2, 5, 2]));
        // Each combination's When pairs are sorted by key and joined into one string, for example
        // cbbe-base-layer=nude|cbbe-body-type=curvy|cbbe-game-outfits=with-outfits. Requiring 72
        // distinct strings among 72 entries rules out duplicate routes. 72 matches 3 body types ×
        // (two layers without underwear questions + one layer with 2 styles × 5 colors) × 2 outfit
        // answers, while the full product 3×3×2×5×2 would be 180.
        Check("CBBE использует скрытую полную матрицу комбинаций",
            cbbe.Combinations.Count == 72 && cbbe.Combinations.Select(combination => string.Join("|", combination.When.OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value))).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 72);
        string[] fixedCbbe = ["cbbe-morph-body", "cbbe-morph-outfits", "cbbe-normal-current"];
        // Each of these ids must exist as a required, hidden component. Whether it is preselected
        // is not checked.
        Check("Технические CBBE-компоненты автоматические и скрытые", fixedCbbe.All(id => ctx.Package.Components.Any(component => component.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && component.Required && !component.Visible)));
        var routedCombinations = 0;
        // Each combination gets a fresh state, so answers from one route cannot leak into the
        // next. A route counts only when every component listed for it appears in the built
        // selection.
        foreach (var combination in cbbe.Combinations)
        {
            try
            {
                var combinationState = new WizardSelectionState(ctx);
                foreach (var pair in combination.When) combinationState.SelectSingle(pair.Key, pair.Value);
                var routed = combinationState.Build(root);
                if (combination.ComponentIds.All(component => routed.ComponentIds.Contains(component, StringComparer.OrdinalIgnoreCase))) routedCombinations++;
            }
            catch { }
        }
        Check("Все 72 CBBE-маршрута собирают соответствующие компоненты", routedCombinations == 72, "Корректно: " + routedCombinations);
        var state = new WizardSelectionState(ctx);
        // The style and color questions are left unset, which matches the nude base layer chosen
        // here. Two of the four outfit items are switched on.
        state.SelectSingle("cbbe-body-type", "curvy"); state.SelectSingle("cbbe-base-layer", "nude"); state.SelectSingle("cbbe-game-outfits", "with-outfits"); state.SelectSingle("girls-heavy", "solrotor-orcish-only");
        state.SelectSingle("additional-outfits-mode", "additional-outfits"); state.SetMultiple("additional-outfits-items", "einherjr-armor", true); state.SetMultiple("additional-outfits-items", "viper-skyforge-armor", true);
        var installSelection = state.Build(root);
        // Resolves the chosen ids into package components. If the selection conflicts, this throws
        // InvalidDataException out of Run, because no try surrounds it.
        var resolvedComponents = ComponentPlanner.Resolve(ctx.Package, installSelection.ComponentIds);
        var routedIds = resolvedComponents.Select(component => component.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every required component in the package must also be among the resolved ids, in addition
        // to the listed picks and exclusions.
        Check("Выборы маршрутизируются без смешивания взаимоисключающих компонентов", installSelection.SkyrimEdition == "AE" && routedIds.Contains("skyrim-ae") && !routedIds.Contains("skyrim-se") && routedIds.Contains("solrotor-orcish-only") && !routedIds.Contains("girls-heavy-full") && routedIds.Contains("outfit-einherjr") && routedIds.Contains("outfit-viper-skyforge") && !routedIds.Contains("outfit-melony") && !routedIds.Contains("outfit-twilight-princess") && ctx.Package.Components.Where(component => component.Required).All(component => routedIds.Contains(component.Id)));
        var fixedComponents = ctx.Package.Components.Where(component => FixedComponents.Contains(component.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        Check("Фиксированные компоненты обязательны и скрыты", fixedComponents.Count == FixedComponents.Length && fixedComponents.All(component => component.Required && !component.Visible));
        // VerifyPackage compares the payload with the manifest. Its Missing and Changed entries
        // are joined into Details when the check fails.
        var verification = InstallEngine.VerifyPackage(ctx, false);
        Check("Release payload и manifest включены и структурно согласованы", ctx.Package.PayloadReady && ctx.Package.Archives.Count > 0 && ctx.Files.Count > 0 && verification.Success, string.Join(" | ", verification.Missing.Concat(verification.Changed)));
        // Collects the distinct image paths of every choice and every group, ignoring case.
        var previewPaths = userGroups.SelectMany(group => group.Choices).SelectMany(choice => choice.EffectiveImages).Concat(userGroups.SelectMany(group => group.EffectiveImages)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // At least 11 distinct paths are required. Each must pass SafePaths.IsSafeRelative, must
        // not be rooted, and must name an existing file once resolved under root.
        Check("Preview используют только packaged assets", previewPaths.Count >= 11 && previewPaths.All(text => SafePaths.IsSafeRelative(text) && !Path.IsPathRooted(text) && File.Exists(SafePaths.UnderRoot(root, text))), string.Join("; ", previewPaths));
        var uiRoot = Path.Combine(root, "Assets", "UI");
        var fontRoot = Path.Combine(uiRoot, "Fonts");
        var landingBackground = Path.Combine(uiRoot, "landing-background.jpg");
        var logo = Path.Combine(uiRoot, "solrotor-logo.png");
        // Only .ttf or .otf files directly inside Fonts count, with the extension compared
        // case-insensitively. A missing Fonts folder yields an empty array and fails the check.
        var uiFonts = Directory.Exists(fontRoot) ? Directory.EnumerateFiles(fontRoot, "*", SearchOption.TopDirectoryOnly).Where(path => Path.GetExtension(path).Equals(".ttf", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".otf", StringComparison.OrdinalIgnoreCase)).ToArray() : [];
        Check("Фон, логотип и шрифты UI упакованы вместе с клиентом", File.Exists(landingBackground) && File.Exists(logo) && uiFonts.Length > 0, $"Фон: {File.Exists(landingBackground)}; логотип: {File.Exists(logo)}; шрифтов: {uiFonts.Length}");
        var themeAccents = new[] { UiTheme.Line, UiTheme.LineStrong, UiTheme.Selection };
        // The details list each accent as R/G/B so a failing color can be read off directly.
        Check("Акценты UI — холодное серебро без тёплого уклона", themeAccents.All(IsColdSilver), string.Join("; ", themeAccents.Select(color => $"R{color.R}/G{color.G}/B{color.B}")));
        // A real MainForm is shown, and Application.DoEvents lets it process pending window
        // messages before its state is read. The using block disposes it even if a check throws.
        using (var form = new MainForm(ctx, false))
        {
            form.Show(); Application.DoEvents();
            var landingTexts = form.VisibleTextsForTest();
            Check("Главное окно открывается на landing", form.CurrentScreenIdForTest.Equals("landing", StringComparison.OrdinalIgnoreCase), form.CurrentScreenIdForTest);
            Check("Landing использует упакованные фон и логотип", form.LandingHasBackgroundForTest && form.LandingHasLogoForTest);
            Check("Фоновая картинка существует только на landing", form.LandingBackgroundCountForTest() == 1, "LandingBackgroundPanel: " + form.LandingBackgroundCountForTest());
            Check("На landing видна только кнопка «Приступить», без действий сборки",
                landingTexts.Any(text => text.Equals("ПРИСТУПИТЬ", StringComparison.OrdinalIgnoreCase)) &&
                ExpectedSetupActions.Concat(ExpectedInstalledActions).Distinct(StringComparer.OrdinalIgnoreCase).All(action => !landingTexts.Any(text => text.Equals(action, StringComparison.OrdinalIgnoreCase))),
                string.Join(" | ", landingTexts));
            Check("Используется один фирменный тонкий индикатор прогресса", form.ThinProgressCountForTest() == 1, "ThinProgressBar: " + form.ThinProgressCountForTest());
            // 37 of 100 bytes with no archive total must put the bar at exactly 37. This shows the
            // value comes from bytes and not from an archive counter.
            var windows100 = new InstallProgress
            {
                Stage = "Загрузка — 37%",
                ProcessedBytes = 37,
                TotalBytes = 100,
                TotalArchives = 0
            };
            form.ApplyProgressForTest(windows100);
            Application.DoEvents();
            Check("Полоса принимает реальный байтовый процент без счётчика архивов", form.ProgressValueForTest == 37, "Значение полосы: " + form.ProgressValueForTest);
            // Top-level visible forms are counted before and after switching to selections. An
            // unchanged count shows that no extra window opened.
            var beforeWindowCount = Application.OpenForms.Cast<Form>().Count(form => form.Visible && form.TopLevel);
            form.ShowSelectionsForTest(); Application.DoEvents();
            // Descendants walks the whole control tree, so exactly one InstallOptionsForm must be
            // nested somewhere inside the main form.
            var embedded = Descendants(form).OfType<InstallOptionsForm>().ToList();
            var optionsForm = embedded.SingleOrDefault();
            var afterWindowCount = Application.OpenForms.Cast<Form>().Count(form => form.Visible && form.TopLevel);
            var selectionInNewWindow = Application.OpenForms.Cast<Form>().Any(form => form is InstallOptionsForm && form.TopLevel && form.Visible);
            Check("Выбор конфигурации встроен в главное окно",
                form.CurrentScreenIdForTest.Equals("selections", StringComparison.OrdinalIgnoreCase) &&
                form.SelectionIsEmbeddedForTest && embedded.Count == 1 && optionsForm != null &&
                !optionsForm.TopLevel && optionsForm.IsEmbeddedForTest,
                $"Экран: {form.CurrentScreenIdForTest}; embedded forms: {embedded.Count}");
            Check("Экран конфигурации заполняет всё окно после перехода", form.ActiveScreenFillsClientForTest);
            Check("Заголовок и кнопки окна конфигурации выровнены", form.ActiveChromeIsAlignedForTest());
            Check("Выбор не открывает отдельное top-level окно",
                !selectionInNewWindow && afterWindowCount == beforeWindowCount,
                $"До: {beforeWindowCount}; после: {afterWindowCount}");
            // The first TabControl found in the options form is taken as the page tabs. Later
            // lookups on tabs treat a null result as a failure.
            var tabs = optionsForm == null ? null : Descendants(optionsForm).OfType<TabControl>().FirstOrDefault();
            var tabNames = tabs?.TabPages.Cast<TabPage>().Select(tab => tab.Text).ToArray() ?? [];
            // Only pictures with a loaded Image are counted, and they are deduplicated by their
            // Tag string, so the same preview shown twice counts once. Pictures whose Tag is
            // missing or not a string all collapse into a single null entry.
            var uniquePreviewCount = optionsForm == null ? 0 : Descendants(optionsForm).OfType<PictureBox>()
                .Where(picture => picture.Image != null)
                .Select(picture => picture.Tag as string)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            Check("Встроенный экран показывает пять вкладок без выбора AE/SE",
                tabNames.SequenceEqual(ExpectedPages), string.Join(" | ", tabNames));
            Check("Все 13 packaged preview доступны во встроенном экране",
                uniquePreviewCount == 13,
                "Загружено preview: " + uniquePreviewCount);
            Check("Preview открываются по клику",
                optionsForm is not null && Descendants(optionsForm).OfType<PictureBox>()
                    .Where(picture => picture.Image != null)
                    .All(picture => picture.Cursor == Cursors.Hand));
            var choiceRadios = optionsForm is null
                ? new List<RadioButton>()
                : Descendants(optionsForm).OfType<RadioButton>().ToList();
            var optionCheckBoxes = optionsForm is null
                ? new List<CheckBox>()
                : Descendants(optionsForm).OfType<CheckBox>().ToList();
            // Radio buttons and check boxes must be the themed types with a size of at least
            // 120×60. Exactly four check boxes are expected, one per additional outfit item.
            Check("Все варианты имеют собственные заметные карточки и индикаторы выбора",
                choiceRadios.Count > 0 &&
                choiceRadios.All(radio => radio is ThemedRadioButton && radio.Width >= 120 && radio.Height >= 60) &&
                optionCheckBoxes.Count == 4 &&
                optionCheckBoxes.All(check => check is ThemedCheckBox && check.Width >= 120 && check.Height >= 60));
            Check("В интерфейсе отсутствуют переключатели AE/SE",
                tabs is not null && !tabs.TabPages.Cast<TabPage>().Any(tab => tab.Text.Equals("AE / SE", StringComparison.Ordinal)) &&
                !Descendants(optionsForm!).OfType<RadioButton>().Any(radio => radio.Text.Equals("AE", StringComparison.Ordinal) || radio.Text.Equals("SE", StringComparison.Ordinal)));
            var cbbeTab = tabs?.TabPages.Cast<TabPage>().FirstOrDefault(tab => tab.Text.Equals("CBBE", StringComparison.Ordinal));
            // Switching to the CBBE tab and pumping messages first lets the group boxes there take
            // their visibility before it is read.
            if (tabs is not null && cbbeTab is not null) tabs.SelectedTab = cbbeTab;
            Application.DoEvents();
            // The underwear groups are found by their exact captions. Both must be visible now and
            // hidden after Без белья is clicked, so one check needs both states.
            var underwearGroup = cbbeTab is null ? null : Descendants(cbbeTab).OfType<GroupBox>().FirstOrDefault(group => group.Text.Equals("Выберите стиль белья", StringComparison.Ordinal));
            var underwearColorGroup = cbbeTab is null ? null : Descendants(cbbeTab).OfType<GroupBox>().FirstOrDefault(group => group.Text.Equals("Выберите цвет", StringComparison.Ordinal));
            var modernUnderwearVisible = underwearGroup is not null && underwearGroup.Visible && (underwearColorGroup?.Visible ?? false);
            var noneUnderwear = cbbeTab is null ? null : Descendants(cbbeTab).OfType<RadioButton>().FirstOrDefault(radio => radio.Text.Equals("Без белья", StringComparison.Ordinal));
            noneUnderwear?.PerformClick();
            Application.DoEvents();
            var modernUnderwearHidden = underwearGroup is not null && !underwearGroup.Visible && underwearColorGroup is not null && !underwearColorGroup.Visible;
            Check("CBBE не содержит длинного dropdown", cbbeTab is not null && !Descendants(cbbeTab).OfType<ComboBox>().Any());
            Check("Стиль и цвет показываются только для современного белья", modernUnderwearVisible && modernUnderwearHidden);
            var girlTab = tabs?.TabPages.Cast<TabPage>().FirstOrDefault(tab => tab.Text.Equals("Girl's Heavy Armors", StringComparison.Ordinal));
            if (tabs is not null && girlTab is not null) tabs.SelectedTab = girlTab;
            Application.DoEvents();
            // These clicks and checkbox changes repeat in the embedded form the same choices that
            // were given to the WizardSelectionState earlier.
            var orcOnlyRadio = girlTab is null ? null : Descendants(girlTab).OfType<RadioButton>().FirstOrDefault(radio => radio.Text.Equals("Solrotor Orcish Armor only", StringComparison.Ordinal));
            orcOnlyRadio?.PerformClick();
            var outfitsTab = tabs?.TabPages.Cast<TabPage>().FirstOrDefault(tab => tab.Text.Equals("Additional Outfits", StringComparison.Ordinal));
            if (tabs is not null && outfitsTab is not null) tabs.SelectedTab = outfitsTab;
            Application.DoEvents();
            var additiveRadio = outfitsTab is null ? null : Descendants(outfitsTab).OfType<RadioButton>().FirstOrDefault(radio => radio.Text.Equals("Additional Outfits", StringComparison.Ordinal));
            additiveRadio?.PerformClick(); Application.DoEvents();
            // The check boxes were collected from the whole options form, so the two outfits are
            // found by caption rather than through the Outfits tab.
            foreach (var check in optionCheckBoxes.Where(check => check.Text.Equals("Einherjr Armor", StringComparison.Ordinal) || check.Text.Equals("Viper Armor", StringComparison.Ordinal))) check.Checked = true;
            var curvyMatrix = cbbe.Combinations.FirstOrDefault(combination => combination.Id.Equals(
                "curvy-nude-outfits-True",
                StringComparison.OrdinalIgnoreCase));
            // For the nude route only body type, base layer and game outfits are recorded, so
            // there are three keys and neither underwear key. Every component of the matching
            // curvy-nude-outfits-True route must be in the selection.
            Check("Ответы CBBE автоматически собирают одну установочную комбинацию",
                installSelection.CbbeConfiguration.Count == 3 &&
                !installSelection.CbbeConfiguration.ContainsKey("cbbe-underwear-style") &&
                !installSelection.CbbeConfiguration.ContainsKey("cbbe-underwear-color") &&
                curvyMatrix is not null &&
                curvyMatrix.ComponentIds.All(component => installSelection.ComponentIds.Contains(component, StringComparer.OrdinalIgnoreCase)));
            // AdditionalOutfits is sorted before comparison, so the order of the two picks does
            // not matter.
            Check("Маршрутизация передаёт точные AE/Heavy/Outfits выборы без альтернатив",
                installSelection.SkyrimEdition == "AE" &&
                installSelection.HeavyArmorMode == "solrotor-orcish-only" &&
                installSelection.AdditionalOutfits.OrderBy(value => value).SequenceEqual(new[] { "einherjr-armor", "viper-skyforge-armor" }.OrderBy(value => value)) &&
                installSelection.ComponentIds.Contains("solrotor-orcish-only", StringComparer.OrdinalIgnoreCase) &&
                !installSelection.ComponentIds.Contains("girls-heavy-full", StringComparer.OrdinalIgnoreCase) &&
                installSelection.ComponentIds.Contains("outfit-einherjr", StringComparer.OrdinalIgnoreCase) &&
                installSelection.ComponentIds.Contains("outfit-viper-skyforge", StringComparer.OrdinalIgnoreCase) &&
                !installSelection.ComponentIds.Contains("outfit-melony", StringComparer.OrdinalIgnoreCase));
            // The visible texts on the actions screen are captured once and reused by several
            // checks below, including the forbidden-word scan.
            form.ShowActionsForTest(); Application.DoEvents();
            var actionTexts = form.VisibleTextsForTest();
            var expectedActionsVisible = ExpectedSetupActions.All(action => actionTexts.Any(text => text.Equals(action, StringComparison.OrdinalIgnoreCase)));
            // The embedded options form must still exist but be hidden after the switch to
            // actions.
            Check("При переходе к действиям встроенный экран выбора скрыт",
                form.CurrentScreenIdForTest.Equals("actions", StringComparison.OrdinalIgnoreCase) && optionsForm is not null && !optionsForm.Visible);
            Check("Экран действий заполняет всё окно после перехода", form.ActiveScreenFillsClientForTest);
            Check("Заголовок и кнопки окна действий выровнены", form.ActiveChromeIsAlignedForTest());
            Check("До установки экран действий содержит только установку сборки",
                form.CurrentScreenIdForTest.Equals("actions", StringComparison.OrdinalIgnoreCase) &&
                form.ActionTexts.SequenceEqual(ExpectedSetupActions) && expectedActionsVisible,
                string.Join(" | ", form.ActionTexts));
            Check("Небольшая проверка целостности доступна отдельно от основных действий",
                actionTexts.Any(text => text.Equals("Проверить целостность", StringComparison.OrdinalIgnoreCase)));
            // Switches the same form to the installed-state action list without running an
            // install.
            form.ShowInstalledActionsForTest(); Application.DoEvents();
            var installedActionTexts = form.VisibleTextsForTest();
            Check("Повторный запуск показывает управление установленной сборкой без новой установки",
                form.CurrentScreenIdForTest.Equals("actions", StringComparison.OrdinalIgnoreCase) &&
                form.ActionTexts.SequenceEqual(ExpectedInstalledActions) &&
                ExpectedInstalledActions.All(action => installedActionTexts.Any(text => text.Equals(action, StringComparison.OrdinalIgnoreCase))) &&
                !installedActionTexts.Any(text => text.Equals("Установить сборку", StringComparison.OrdinalIgnoreCase)),
                string.Join(" | ", form.ActionTexts));
            // Matches the stem перетащ so that any wording of the drag-and-drop hint passes.
            Check("Экран действий принимает выбор и перетаскивание архивов или ESP/ESL/ESM",
                form.ActionsAcceptZipDropForTest && installedActionTexts.Any(text => text.Contains("перетащ", StringComparison.OrdinalIgnoreCase)));
            Check("На экране действий нет уплывшей служебной строки",
                !actionTexts.Any(text => text.Contains("Выбор конфигурации сохранён", StringComparison.OrdinalIgnoreCase)),
                string.Join(" | ", actionTexts));
            Check("На экране действий нет поля ввода или пустого журнала", !form.HasVisibleOperationTextInputForTest);
            Check("Переходы экранов не используют тяжёлый покадровый захват", !form.UsesHeavyStageTransitionsForTest);
            var allText = string.Join(" | ", actionTexts);
            // These strings are searched only in the actions screen texts captured earlier,
            // case-insensitively.
            string[] forbidden = ["План", "Проверка", "Диагностика", "Rudy ENB", "Без ENB", "CBBE Creation Club Outfits", "Vanilla head", "Игровые меши лап"];
            Check("Технические этапы отсутствуют в главном окне", forbidden.All(value => !allText.Contains(value, StringComparison.OrdinalIgnoreCase)), allText);
            form.Close(); Application.DoEvents();
        }

        // A fresh GUID in N format (32 hex digits) gives each run its own temporary folder.
        var repeatLaunchParent = Path.Combine(Path.GetTempPath(), "solrotor-repeat-launch-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(repeatLaunchParent);
            // The folder gets a SkyrimSE.exe file and then a saved state describing an installed
            // pack.
            File.WriteAllText(Path.Combine(repeatLaunchParent, "SkyrimSE.exe"), "qa", System.Text.Encoding.UTF8);
            // The engine is built only to get the state file path for this folder. Its parent
            // directory is created because the path may point into a subfolder.
            var savedStatePath = new InstallEngine(ctx, null, null).StatePath(repeatLaunchParent);
            Directory.CreateDirectory(Path.GetDirectoryName(savedStatePath)!);
            // The saved state copies the package's PackId, PackVersion and BuildId and stores the
            // folder as a trimmed full path. It is written as UTF-8 without a byte-order mark.
            File.WriteAllText(savedStatePath,
                JsonSerializer.Serialize(new InstallState
                {
                    PackId = ctx.Package.PackId,
                    PackVersion = ctx.Package.PackVersion,
                    BuildId = ctx.Package.BuildId,
                    GameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(repeatLaunchParent)),
                    InstalledAt = DateTimeOffset.UtcNow,
                    IsInstalled = true
                }, JsonSupport.Options), new System.Text.UTF8Encoding(false));
            // Passing the temporary folder as LastGameRoot lets a new form find the saved state
            // when it starts.
            using (var repeatForm = new MainForm(ctx, false, new ClientSettings { LastGameRoot = repeatLaunchParent }))
            {
                repeatForm.Show(); Application.DoEvents();
                var repeatLaunchTexts = repeatForm.VisibleTextsForTest();
                // The form must open directly on the installed actions. ПРИСТУПИТЬ must not appear
                // anywhere among the visible texts.
                Check("Валидный install-state при повторном запуске пропускает landing и выборы",
                    repeatForm.CurrentScreenIdForTest.Equals("actions", StringComparison.OrdinalIgnoreCase) &&
                    repeatForm.ActionTexts.SequenceEqual(ExpectedInstalledActions) &&
                    ExpectedInstalledActions.All(action => repeatLaunchTexts.Any(text => text.Equals(action, StringComparison.OrdinalIgnoreCase))) &&
                    !repeatLaunchTexts.Any(text => text.Equals("ПРИСТУПИТЬ", StringComparison.OrdinalIgnoreCase)),
                    "Экран: " + repeatForm.CurrentScreenIdForTest + "; действия: " + string.Join(" | ", repeatForm.ActionTexts));
                // The resolved update target must equal the same trimmed full path, compared
                // ignoring case.
                Check("Update использует сохранённый GameRoot автоматически, без выбора папки назначения",
                    repeatForm.TryResolveUpdateTargetForTest(out var repeatTarget) &&
                    repeatTarget.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(repeatLaunchParent)), StringComparison.OrdinalIgnoreCase));
                repeatForm.Close(); Application.DoEvents();
            }
        }
        catch (Exception ex)
        {
            // Any exception in this block is recorded as a failure under the repeat-launch check
            // name, with the exception message as Details.
            Check("Валидный install-state при повторном запуске пропускает landing и выборы", false, ex.Message);
        }
        finally
        {
            // The temporary folder is deleted recursively whether the block passed, failed or
            // threw.
            if (Directory.Exists(repeatLaunchParent)) Directory.Delete(repeatLaunchParent, true);
        }
        // Each of the three Documents INI files must be rejected by EnsureAllowed.
        Check("Skyrim INI блокируются политикой", IsBlocked("DocumentsMyGames", "Skyrim.ini") && IsBlocked("DocumentsMyGames", "SkyrimPrefs.ini") && IsBlocked("DocumentsMyGames", "SkyrimCustom.ini"));
        // A targeted merge into the Archive section of Skyrim.ini must be accepted even though the
        // whole file is blocked.
        Check("Полный Skyrim INI запрещён, точечный [Archive] merge разрешён", !IsIniMergeBlocked());
        // These two files, one in the game root and one under Data, must both pass the policy.
        Check("Конфиг мода SSE Display Tweaks и переносимый ENB preset разрешены", !IsBlocked("GameRoot", "enblocal.ini") && !IsBlocked("Data", "SKSE\\Plugins\\SSEDisplayTweaks.ini"));
        Check("Новый release payload активен", ctx.Package.PayloadReady && ctx.Package.Archives.Count > 0 && ctx.Files.Count > 0);
        // Success is true only when every recorded check passed.
        report.CompletedAt = DateTimeOffset.UtcNow; report.Success = report.Checks.All(check => check.Passed); return report;

        // Appends one result to the report. Details defaults to an empty string.
        void Check(string name, bool passed, string details = "") => report.Checks.Add(new TargetedQaCheck { Name = name, Passed = passed, Details = details });
    }
    /// <summary>
    /// True only when a group with this id exists, its selection mode is single and it has exactly
    /// choiceCount choices. Lookup and mode comparison ignore case.
    /// </summary>
    private static bool SingleGroup(IEnumerable<UserOptionGroup> groups, string id, int choiceCount)
    {
        var group = groups.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        return group != null && group.SelectionMode.Equals("single", StringComparison.OrdinalIgnoreCase) && group.Choices.Count == choiceCount;
    }
    /// <summary>
    /// Same as SingleGroup but requires the mode multiple.
    /// </summary>
    private static bool MultipleGroup(IEnumerable<UserOptionGroup> groups, string id, int choiceCount)
    {
        var group = groups.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        return group != null && group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase) && group.Choices.Count == choiceCount;
    }
    /// <summary>
    /// Treats InvalidDataException from EnsureAllowed as blocked. Other exception types propagate
    /// to the caller.
    /// </summary>
    private static bool IsBlocked(string targetRoot, string path)
    {
        try { MachineSpecificFilePolicy.EnsureAllowed(targetRoot, path); return false; }
        catch (InvalidDataException) { return true; }
    }
    /// <summary>
    /// Submits a merge that sets two keys in the Archive section of Skyrim.ini. It returns true
    /// only if the policy rejects the merge with InvalidDataException.
    /// </summary>
    private static bool IsIniMergeBlocked()
    {
        try
        {
            MachineSpecificFilePolicy.EnsureIniMergeAllowed(new IniMergeDefinition
            {
                Id = "archive-required",
                TargetKind = "DocumentsMyGames",
                RelativePath = "Skyrim.ini",
                Values = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["Archive"] = new(StringComparer.OrdinalIgnoreCase)
                    {
                        ["bInvalidateOlderFiles"] = "1",
                        ["sResourceDataDirsFinal"] = ""
                    }
                }
            });
            return false;
        }
        catch (InvalidDataException)
        {
            return true;
        }
    }
    /// <summary>
    /// Paths that must exist next to the executable, as either files or directories.
    /// </summary>
    private static IEnumerable<string> RequiredReleaseResources(string root) => [
        Path.Combine(root, "package.json"), Path.Combine(root, "manifests"), Path.Combine(root, "payload"), Path.Combine(root, "Assets", "Installer"), Path.Combine(root, "tools")
    ];
    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
    /// <summary>
    /// A color counts as cold silver when R ≤ G ≤ B. For example R150/G160/B175 passes, while
    /// R180/G170/B160 fails.
    /// </summary>
    private static bool IsColdSilver(System.Drawing.Color color) => color.R <= color.G && color.G <= color.B;
    /// <summary>
    /// Yields every nested control depth-first, with each parent before its children. Each call
    /// re-walks the live tree, so results reflect the current controls.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
}
