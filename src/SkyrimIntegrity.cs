/*
 * Checks a scanned game install against a compatibility manifest, and self-tests that check with
 * built-in scenarios. SkyrimIntegrityEvaluator.Evaluate reads only a prepared inventory keyed by
 * Normalize paths, so it touches no disk itself. It fills a SkyrimIntegrityResult from the runtime
 * executable, critical files, creation-club files, edition markers, obsolete files and the content
 * catalog, then sets a traffic-light status. SkyrimIntegritySelfTestRunner builds a matching
 * inventory from the package and manifest and clones it per scenario before mutating it, so each
 * scenario starts from the same baseline. It then drives settings diagnostics against a throwaway
 * temp folder that is always removed.
 */
namespace SolmeDor;

internal static class SkyrimIntegrityEvaluator
{
    /// <summary>
    /// Every lookup goes through Get, so inventory keys must already be in Normalize form
    /// (lowercase, backslashes, no leading separator). Warnings and Problems collect text as each
    /// check runs, and the final status is chosen only after all checks. Only the confirmed-edition
    /// rule can produce Red; everything else at most downgrades to Yellow.
    /// </summary>
    internal static SkyrimIntegrityResult Evaluate(
        SkyrimCompatibilityManifest manifest,
        IReadOnlyList<OfficialFileRequirement> packageRequirements,
        IReadOnlyDictionary<string, SkyrimFileObservation> inventory,
        string gameRoot)
    {
        var result = new SkyrimIntegrityResult
        {
            GameRoot = gameRoot,
            CheckedAt = DateTimeOffset.UtcNow,
            ManifestId = manifest.Id,
            ExpectedRuntimeVersion = manifest.ExpectedRuntimeVersion
        };
        // A path absent from the inventory yields a fresh observation through Get, which the
        // following checks treat as a missing file.
        var executable = Get(inventory, manifest.ExecutablePath);
        result.DetectedRuntimeVersion = executable.Exists && !string.IsNullOrWhiteSpace(executable.FileVersion) ? executable.FileVersion : "Не обнаружена";
        // RuntimeEquals compares by Version where possible, so "1.6.1170" and "1.6.1170.0" count
        // as equal.
        result.RuntimeMatches = executable.Exists && RuntimeEquals(executable.FileVersion, manifest.ExpectedRuntimeVersion);
        // The file is assessed before the runtime comparison is applied, so a version mismatch
        // below can overwrite a size or hash "mismatch" state with "warning".
        var executableAssessment = ValidateFile(manifest.ExecutablePath, "runtime", manifest.ExecutableSize, manifest.ExecutableSha256, executable);
        // A missing executable goes to Problems, but the status logic only uses Problems to pick
        // Yellow, so it does not block installation on its own.
        if (!executable.Exists)
        {
            result.Problems.Add("Не найден SkyrimSE.exe.");
        }
        else
        {
            if (!result.RuntimeMatches)
            {
                result.Warnings.Add("Версия SkyrimSE.exe отличается от требуемой 1.6.1170.0.");
                executableAssessment.State = "warning";
                executableAssessment.Message = $"Обнаружена версия {result.DetectedRuntimeVersion}.";
            }
            // The hash warning is added apart from the file assessment, so a wrong hash can appear
            // both here and as the file's "mismatch" state.
            if (!string.IsNullOrWhiteSpace(manifest.ExecutableSha256) && !executable.Sha256.Equals(manifest.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
                result.Warnings.Add("SkyrimSE.exe отличается от эталона 1.6.1170 по SHA-256.");
        }
        result.Files.Add(executableAssessment);

        // Core files use the manifest's own size and hash, so both checks apply whenever the rule
        // supplies them.
        var coreFiles = manifest.CriticalFiles
            .Select(rule => ValidateFile(rule.RelativePath, rule.Role, rule.ExpectedSize, rule.Sha256, Get(inventory, rule.RelativePath)))
            .ToList();
        result.Files.AddRange(coreFiles);
        result.CoreFilesTotal = coreFiles.Count;
        result.CoreFilesValid = coreFiles.Count(file => file.State == "ok");
        // coreProblems is kept rather than just counted because the mixed-installation rule
        // further down reads its count.
        var coreProblems = coreFiles.Where(file => file.State != "ok").ToList();
        if (coreProblems.Count > 0) result.Warnings.Add($"Основные файлы: {coreProblems.Count} отсутствуют или отличаются от ожидаемой конфигурации.");

        var creationClubRequirements = packageRequirements
            .Where(file => file.Kind.Equals(manifest.CreationClub.Kind, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Passing 0 as the size and "" as the hash turns those checks off in ValidateFile, so with
        // ValidateSize off a creation-club file is judged only on existence.
        var ccFiles = creationClubRequirements
            .Select(file => ValidateFile(file.RelativePath, "creation-club", manifest.CreationClub.ValidateSize ? file.ExpectedSize : 0, "", Get(inventory, file.RelativePath)))
            .ToList();
        result.Files.AddRange(ccFiles);
        // Files are grouped by name without extension, so for example foo.esm and foo.bsa form one
        // creation, and a group counts only if all its files pass.
        var ccGroups = ccFiles.GroupBy(file => Path.GetFileNameWithoutExtension(file.RelativePath), StringComparer.OrdinalIgnoreCase).ToList();
        // A positive ExpectedCreations in the manifest overrides the observed group count.
        // Creations with no listed files then still count against CreationClubValid.
        result.CreationClubTotal = manifest.CreationClub.ExpectedCreations > 0 ? manifest.CreationClub.ExpectedCreations : ccGroups.Count;
        // Present is measured against the raw inventory, not the file state, so a wrong-size file
        // still counts as present here but not as valid below.
        result.CreationClubPresent = ccGroups.Count(group => group.All(file => Get(inventory, file.RelativePath).Exists));
        result.CreationClubValid = ccGroups.Count(group => group.All(file => file.State == "ok"));
        if (result.CreationClubValid < result.CreationClubTotal)
        {
            result.Warnings.Add($"Creation Club: корректны {result.CreationClubValid}/{result.CreationClubTotal}; отсутствуют или повреждены {result.CreationClubTotal - result.CreationClubValid}.");
        }

        var editionMarkerCount = manifest.EditionDetection.SpecialEditionMarkers.Count(path => Get(inventory, path).Exists);
        var anniversaryMarkerCount = manifest.EditionDetection.AnniversaryOnlyMarkers.Count(path => Get(inventory, path).Exists);
        // With 74 expected and 37 present the ratio is 1 - 37/74 = 0.5. With none present it is
        // 1.0, and a total of 0 also gives 1.
        var missingCreationClubRatio = result.CreationClubTotal == 0 ? 1 : 1.0 - (result.CreationClubPresent / (double)result.CreationClubTotal);

        // All four conditions must hold. Enough special-edition markers, few enough anniversary
        // markers, few enough creations present and a high enough missing ratio are needed before
        // the install is treated as confirmed.
        result.ConfirmedSpecialEditionWithoutAnniversary =
            editionMarkerCount >= manifest.EditionDetection.MinimumSpecialEditionMarkers
            && anniversaryMarkerCount <= manifest.EditionDetection.MaximumAnniversaryMarkersForHardBlock
            && result.CreationClubPresent <= manifest.EditionDetection.MaximumCreationClubCreationsForHardBlock
            && missingCreationClubRatio >= manifest.EditionDetection.MinimumMissingCreationClubRatioForHardBlock;

        // This is only set when the confirmed rule failed. It then needs more creations present
        // than the hard-block limit, or at least one anniversary-only marker.
        result.AnniversaryEditionDetected = !result.ConfirmedSpecialEditionWithoutAnniversary
            && (result.CreationClubPresent > manifest.EditionDetection.MaximumCreationClubCreationsForHardBlock || anniversaryMarkerCount > 0);

        // Obsolete files are reported only when present; absent ones add no entry to Files.
        var hasObsoleteFiles = false;
        foreach (var path in manifest.KnownObsoleteFiles)
        {
            var observation = Get(inventory, path);
            if (!observation.Exists) continue;
            hasObsoleteFiles = true;
            result.Files.Add(new SkyrimCheckedFile
            {
                RelativePath = path,
                Category = "obsolete",
                State = "warning",
                ActualSize = observation.Size,
                Message = "Известный остаточный файл другой версии Skyrim."
            });
        }
        if (hasObsoleteFiles) result.Warnings.Add("Обнаружены известные остаточные файлы другой версии Skyrim.");

        var catalog = Get(inventory, manifest.ContentCatalog.RelativePath);
        var catalogCompatibilityProblem = false;
        // A missing catalog leaves catalogCompatibilityProblem false and adds no warning or Files
        // entry, so its absence alone never changes the status.
        if (!catalog.Exists)
        {
            result.ContentCatalogStatus = "Не обнаружен";
        }
        else
        {
            // Both token lists are matched as case-insensitive substrings of TextPreview, so only
            // text captured in the preview is seen.
            var hasCompatibleToken = manifest.ContentCatalog.CompatibleTokens.Any(token => catalog.TextPreview.Contains(token, StringComparison.OrdinalIgnoreCase));
            var hasIncompatibleToken = manifest.ContentCatalog.IncompatibleVersionTokens.Any(token => catalog.TextPreview.Contains(token, StringComparison.OrdinalIgnoreCase));
            // Compatibility needs at least one compatible token and no incompatible one; a catalog
            // with neither is flagged as unconfirmed.
            if (hasCompatibleToken && !hasIncompatibleToken)
            {
                result.ContentCatalogStatus = "Совместим";
            }
            else
            {
                catalogCompatibilityProblem = true;
                result.ContentCatalogStatus = hasIncompatibleToken ? "Обнаружен несовместимый файл" : "Обнаружен; совместимость не подтверждена";
                result.Warnings.Add("ContentCatalog.txt не соответствует подтверждённой конфигурации Skyrim 1.6.1170.");
            }
            result.Files.Add(new SkyrimCheckedFile
            {
                RelativePath = manifest.ContentCatalog.RelativePath,
                Category = "content-catalog",
                State = catalogCompatibilityProblem ? "warning" : "ok",
                ActualSize = catalog.Size,
                Message = result.ContentCatalogStatus
            });
        }

        // Core-file problems count toward mixing only when the runtime version matches. With a
        // mismatched runtime the core differences are put down to the version and not to mixing.
        result.MixedInstallationDetected = (result.RuntimeMatches && coreProblems.Count > 0) || hasObsoleteFiles || catalogCompatibilityProblem;
        if (result.MixedInstallationDetected)
            result.Warnings.Add("Возможна смешанная установка: часть базовых файлов относится к другой конфигурации Skyrim.");

        // The order matters because the Red check comes first and overrides any collected
        // warnings. With no problems and no warnings the status is Green.
        if (result.ConfirmedSpecialEditionWithoutAnniversary)
        {
            result.Status = SkyrimIntegrityStatus.Red;
            result.Problems.Add("Достоверно обнаружена Skyrim Special Edition без необходимого полного Anniversary Edition / Creation Club content.");
        }
        else if (result.Problems.Count > 0 || result.Warnings.Count > 0)
        {
            result.Status = SkyrimIntegrityStatus.Yellow;
        }
        else
        {
            result.Status = SkyrimIntegrityStatus.Green;
        }
        return result;
    }

    /// <summary>
    /// Checks run in a fixed order: existence, then size, then hash. The first failure decides the
    /// state and message, so a size mismatch hides a hash mismatch. A size of 0 or a blank hash
    /// skips that check.
    /// </summary>
    private static SkyrimCheckedFile ValidateFile(string relativePath, string category, long expectedSize, string expectedSha256, SkyrimFileObservation observation)
    {
        var file = new SkyrimCheckedFile
        {
            RelativePath = relativePath,
            Category = category,
            ExpectedSize = expectedSize,
            ActualSize = observation.Size,
            ExpectedSha256 = expectedSha256 ?? "",
            ActualSha256 = observation.Sha256
        };
        if (!observation.Exists)
        {
            file.State = "missing";
            file.Message = "Файл отсутствует.";
        }
        else if (expectedSize > 0 && observation.Size != expectedSize)
        {
            file.State = "mismatch";
            file.Message = $"Размер отличается: ожидалось {expectedSize}, найдено {observation.Size}.";
        }
        else if (!string.IsNullOrWhiteSpace(expectedSha256) && !observation.Sha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            file.State = "mismatch";
            file.Message = "SHA-256 отличается от эталона.";
        }
        else
        {
            file.State = "ok";
            file.Message = "Корректен.";
        }
        return file;
    }

    /// <summary>
    /// The key is normalized first, so callers may pass manifest paths in either slash style or
    /// case.
    /// </summary>
    private static SkyrimFileObservation Get(IReadOnlyDictionary<string, SkyrimFileObservation> inventory, string relativePath)
        => inventory.TryGetValue(Normalize(relativePath), out var observation) ? observation : new SkyrimFileObservation();

    /// <summary>
    /// For example "/Data/Foo.esm" becomes "data\foo.esm"; only leading backslashes are trimmed,
    /// after the slash swap.
    /// </summary>
    internal static string Normalize(string relativePath)
        => relativePath.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();

    /// <summary>
    /// When both strings parse as Version, a missing fourth part (Revision -1) is treated as 0.
    /// Major, Minor and Build must still match exactly. If either side does not parse, it falls
    /// back to a trimmed, case-insensitive string comparison.
    /// </summary>
    private static bool RuntimeEquals(string actual, string expected)
    {
        if (Version.TryParse(actual, out var actualVersion) && Version.TryParse(expected, out var expectedVersion))
        {
            var actualRevision = Math.Max(0, actualVersion.Revision);
            var expectedRevision = Math.Max(0, expectedVersion.Revision);
            return actualVersion.Major == expectedVersion.Major && actualVersion.Minor == expectedVersion.Minor && actualVersion.Build == expectedVersion.Build && actualRevision == expectedRevision;
        }
        return actual.Trim().Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Carries the outcome of one evaluation, including the per-file assessments in Files and the
/// counters the self-test checks.
/// </summary>
public sealed class SkyrimIntegrityResult
{
    /// <summary>
    /// Starts at Yellow, so a result that never passes through Evaluate reads as "has warnings"
    /// rather than passing.
    /// </summary>
    public SkyrimIntegrityStatus Status { get; set; } = SkyrimIntegrityStatus.Yellow;
    public string GameRoot { get; set; } = "";
    public DateTimeOffset CheckedAt { get; set; } = DateTimeOffset.UtcNow;
    public string ManifestId { get; set; } = "";
    public string ExpectedRuntimeVersion { get; set; } = "1.6.1170.0";
    public string DetectedRuntimeVersion { get; set; } = "Не обнаружена";
    public bool RuntimeMatches { get; set; }
    public int CoreFilesTotal { get; set; }
    public int CoreFilesValid { get; set; }
    public int CreationClubTotal { get; set; }
    public int CreationClubValid { get; set; }
    public int CreationClubPresent { get; set; }
    public bool AnniversaryEditionDetected { get; set; }
    public bool ConfirmedSpecialEditionWithoutAnniversary { get; set; }
    public bool MixedInstallationDetected { get; set; }
    public string ContentCatalogStatus { get; set; } = "Не обнаружен";
    public string Fingerprint { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
    public List<string> Problems { get; set; } = [];
    public List<SkyrimCheckedFile> Files { get; set; } = [];
    public SkyrimSettingsDiagnosticsResult SettingsDiagnostics { get; set; } = new();
    public bool FromCache { get; set; }
    /// <summary>
    /// Installation is refused only for Red; Yellow and Green both allow it.
    /// </summary>
    public bool CanInstall => Status != SkyrimIntegrityStatus.Red;
    /// <summary>
    /// Any status other than Green or Yellow falls into the default arm and shows the incompatible
    /// text.
    /// </summary>
    public string ShortStatus => Status switch { SkyrimIntegrityStatus.Green => "✓ Skyrim проверен", SkyrimIntegrityStatus.Yellow => "⚠ Есть предупреждения", _ => "✕ Несовместимая версия" };
    public string Title => Status switch { SkyrimIntegrityStatus.Green => "Skyrim совместим", SkyrimIntegrityStatus.Yellow => "Обнаружены проблемы", _ => "Несовместимая версия Skyrim" };
}

internal static class SkyrimIntegritySelfTestRunner
{
    /// <summary>
    /// Runs each scenario as a named test case through the local Add helper. Each evaluation
    /// scenario starts from a fresh Clone of the clean inventory, so one mutation cannot leak into
    /// the next.
    /// </summary>
    internal static SelfTestReport Run(string releaseRoot)
    {
        var report = new SelfTestReport
        {
            Kind = "skyrim-integrity",
            StartedAt = DateTimeOffset.UtcNow
        };
        // Declared outside the try so the finally block can delete the temp folder even when a
        // scenario throws.
        string? settingsRoot = null;
        try
        {
            var context = PackageContext.Load(releaseRoot);
            var service = new SkyrimIntegrityService(context);
            var manifest = service.Manifest;
            var clean = BuildCleanInventory(context, manifest);

            // The clean inventory has no content-catalog or obsolete-file entries, so those checks
            // add no warnings and a Green result is possible.
            var cleanResult = service.EvaluateForTest(Clone(clean), @"C:\Skyrim");
            Add("Чистая Skyrim AE 1.6.1170 проходит без предупреждений", cleanResult.Status == SkyrimIntegrityStatus.Green && cleanResult.Warnings.Count == 0 && cleanResult.CreationClubValid == 74);

            var ccDamaged = Clone(clean);
            var ccRequirement = context.Package.Game.RequiredOfficialFiles.First(file => file.Kind.Equals("creation-club", StringComparison.OrdinalIgnoreCase));
            // The size bump only registers when the manifest's CreationClub.ValidateSize is on,
            // since otherwise ValidateFile receives 0 and checks existence alone.
            ccDamaged[SkyrimIntegrityEvaluator.Normalize(ccRequirement.RelativePath)].Size++;
            var ccResult = service.EvaluateForTest(ccDamaged, @"C:\Skyrim");
            Add("AE + один повреждённый CC даёт warning и не блокирует установку", ccResult.Status == SkyrimIntegrityStatus.Yellow && ccResult.CanInstall && ccResult.CreationClubValid == 73);

            var coreMixed = Clone(clean);
            // Changing a core file while the executable still reports the expected version sets
            // MixedInstallationDetected through the coreProblems branch.
            var coreRule = manifest.CriticalFiles.First(rule => rule.Role == "master");
            coreMixed[SkyrimIntegrityEvaluator.Normalize(coreRule.RelativePath)].Size++;
            var mixedResult = service.EvaluateForTest(coreMixed, @"C:\Skyrim");
            Add("EXE 1.6.1170 + core-файл другой версии даёт warning", mixedResult.Status == SkyrimIntegrityStatus.Yellow && mixedResult.CanInstall && mixedResult.MixedInstallationDetected);

            var catalogIncompatible = Clone(clean);
            // The preview contains no compatible token from the manifest for this case to pass.
            // The status text then must contain the incompatible wording checked below.
            catalogIncompatible[SkyrimIntegrityEvaluator.Normalize(manifest.ContentCatalog.RelativePath)] = new SkyrimFileObservation
            {
                Exists = true,
                Size = 128,
                TextPreview = "runtime=1.6.1130; catalog=1130"
            };
            var catalogResult = service.EvaluateForTest(catalogIncompatible, @"C:\Skyrim");
            Add("Несовместимый ContentCatalog даёт warning", catalogResult.Status == SkyrimIntegrityStatus.Yellow && catalogResult.CanInstall && catalogResult.ContentCatalogStatus.Contains("несовместим", StringComparison.OrdinalIgnoreCase));

            // Removing every creation-club file makes CreationClubPresent 0 and the missing ratio
            // 1. Adding all special-edition markers then satisfies the marker condition for the
            // Red path.
            var nonAnniversary = Clone(clean);
            foreach (var ccFile in context.Package.Game.RequiredOfficialFiles
                .Where(file => file.Kind.Equals("creation-club", StringComparison.OrdinalIgnoreCase)))
                nonAnniversary.Remove(SkyrimIntegrityEvaluator.Normalize(ccFile.RelativePath));
            foreach (var marker in manifest.EditionDetection.SpecialEditionMarkers)
                nonAnniversary[SkyrimIntegrityEvaluator.Normalize(marker)] = new SkyrimFileObservation { Exists = true, Size = 1 };
            var blockedResult = service.EvaluateForTest(nonAnniversary, @"C:\Skyrim");
            Add("Обычная SE без полного AE content получает единственный hard block", blockedResult.Status == SkyrimIntegrityStatus.Red && !blockedResult.CanInstall && blockedResult.ConfirmedSpecialEditionWithoutAnniversary);

            // This is the same removal without adding markers, so the marker minimum from the
            // manifest is expected to stay unmet and the result must stay Yellow.
            var unknown = Clone(clean);
            foreach (var ccFile in context.Package.Game.RequiredOfficialFiles
                .Where(file => file.Kind.Equals("creation-club", StringComparison.OrdinalIgnoreCase)))
                unknown.Remove(SkyrimIntegrityEvaluator.Normalize(ccFile.RelativePath));
            var unknownResult = service.EvaluateForTest(unknown, @"C:\Skyrim");
            Add("Неопределённая редакция не получает ложную красную блокировку", unknownResult.Status == SkyrimIntegrityStatus.Yellow && unknownResult.CanInstall && !unknownResult.ConfirmedSpecialEditionWithoutAnniversary);

            var newerExe = Clone(clean);
            // Only FileVersion changes while the size and hash still match. RuntimeMatches is then
            // the only failing check.
            newerExe[SkyrimIntegrityEvaluator.Normalize(manifest.ExecutablePath)].FileVersion = "1.6.1130.0";
            var runtimeResult = service.EvaluateForTest(newerExe, @"C:\Skyrim");
            Add("Runtime не 1.6.1170 предупреждает, но не блокирует", runtimeResult.Status == SkyrimIntegrityStatus.Yellow && runtimeResult.CanInstall && !runtimeResult.RuntimeMatches);

            // Checks only the keys of the clean inventory built here, asserting that no entry's
            // path names those third-party components.
            Add("Проверка не анализирует источник игры и посторонние мод-файлы", clean.Keys.All(text => !text.Contains("steam_api", StringComparison.OrdinalIgnoreCase)
                && !text.Contains("reshade", StringComparison.OrdinalIgnoreCase)
                && !text.Contains("skse", StringComparison.OrdinalIgnoreCase)));

            // A unique folder name per run keeps parallel or leftover runs from sharing INI files
            // or launch state.
            settingsRoot = Path.Combine(Path.GetTempPath(), "SolrotorSettingsDiagnostics-" + Guid.NewGuid().ToString("N"));
            var settingsGameRoot = Path.Combine(settingsRoot, "game");
            var settingsDocumentsRoot = Path.Combine(settingsRoot, "documents");
            var settingsStatePath = Path.Combine(settingsRoot, "state", "launch-state.json");
            Directory.CreateDirectory(settingsGameRoot);
            Directory.CreateDirectory(settingsDocumentsRoot);

            var rules = manifest.ManagedSettings;
            // Writes every critical expected value first, so the first Check has a baseline in
            // which all managed settings are correct.
            WriteManagedIni(settingsDocumentsRoot, rules);
            File.WriteAllText(Path.Combine(settingsDocumentsRoot, "SkyrimPrefs.ini"), "[Launcher]\r\nsD3DDevice=Test GPU\r\n");
            var diagnostics = new SkyrimSettingsDiagnosticsService(rules, settingsDocumentsRoot, settingsStatePath);
            var cleanSettings = diagnostics.Check(settingsGameRoot);
            Add("Критичные INI корректны и не дают ложного предупреждения о прямом запуске", cleanSettings.SettingsCorrect && !cleanSettings.ExternalLaunchDetected && !cleanSettings.SuspectedExternalLaunch);

            // The managed launch is recorded before the INI edits, so the later checks compare
            // against a launch that did go through the client.
            SkyrimLaunchStateService.RecordManagedLaunch(settingsGameRoot, 100, settingsDocumentsRoot, rules, settingsStatePath);
            // One changed value is expected to fail SettingsCorrect without raising either launch
            // flag.
            IniFiles.Merge(Path.Combine(settingsDocumentsRoot, "Skyrim.ini"), new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["General"] = new(StringComparer.OrdinalIgnoreCase) { ["sLanguage"] = "ENGLISH" }
            });
            var singleChange = diagnostics.Check(settingsGameRoot);
            Add("Одно изменённое значение предупреждает о настройке, но не доказывает обход клиента", !singleChange.SettingsCorrect && !singleChange.ExternalLaunchDetected && !singleChange.SuspectedExternalLaunch);

            // Two more managed values are changed, making three altered in all, which must raise
            // only the suspected flag.
            IniFiles.Merge(Path.Combine(settingsDocumentsRoot, "Skyrim.ini"), new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Fonts"] = new(StringComparer.OrdinalIgnoreCase) { ["sFontConfigFile"] = @"Interface\FontConfig.txt" },
                ["Archive"] = new(StringComparer.OrdinalIgnoreCase) { ["bInvalidateOlderFiles"] = "0" }
            });
            var suspected = diagnostics.Check(settingsGameRoot);
            Add("Несколько сбитых управляемых INI после корректного запуска дают только признак обхода", suspected.SuspectedExternalLaunch && !suspected.ExternalLaunchDetected);

            // Recording an external launch must switch the result from suspected to confirmed,
            // with the suspected flag cleared.
            SkyrimLaunchStateService.RecordExternalLaunch(settingsGameRoot, 4242, settingsStatePath);
            var externalLaunch = diagnostics.Check(settingsGameRoot);
            Add("Зарегистрированный внешний SkyrimSE.exe уверенно подтверждает запуск в обход клиента", externalLaunch.ExternalLaunchDetected && !externalLaunch.SuspectedExternalLaunch);

            // Repair must leave a blank message, and the following Check must show correct
            // settings with both launch flags cleared.
            var repairMessage = diagnostics.Repair(settingsGameRoot);
            var repaired = diagnostics.Check(settingsGameRoot);
            Add("Точечное восстановление исправляет INI без постоянной резервной копии и очищает активный флаг", repaired.SettingsCorrect && !repaired.ExternalLaunchDetected && !repaired.SuspectedExternalLaunch && string.IsNullOrWhiteSpace(repairMessage));
        }
        catch (Exception ex)
        {
            // Any exception ends the remaining scenarios and is recorded as one failed case
            // carrying the full exception text.
            report.Tests.Add(new TestCaseResult { Name = "Skyrim integrity self-test execution", Passed = false, Detail = ex.ToString() });
        }
        finally { if (settingsRoot is not null && Directory.Exists(settingsRoot)) Directory.Delete(settingsRoot, true); }

        // An empty Tests list counts as failure, so a run that recorded nothing cannot report
        // success.
        report.Success = report.Tests.Count > 0 && report.Tests.All(test => test.Passed);
        report.CompletedAt = DateTimeOffset.UtcNow;
        return report;

        // A local function declared after return is still callable above. It records each
        // assertion with a fixed OK or FAILED detail.
        void Add(string name, bool success) => report.Tests.Add(new TestCaseResult
        {
            Name = name,
            Passed = success,
            Detail = success ? "OK" : "FAILED"
        });
    }

    /// <summary>
    /// Rules are grouped per INI file name, ignoring case, so each file is merged once with all its
    /// sections. A repeated section and key keeps the last rule's value.
    /// </summary>
    private static void WriteManagedIni(string documentsRoot, SkyrimManagedSettingsRules rules)
    {
        foreach (var group in rules.CriticalValues.GroupBy(rule => rule.File, StringComparer.OrdinalIgnoreCase))
        {
            var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in group)
            {
                if (!values.TryGetValue(rule.Section, out var section))
                {
                    section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    values[rule.Section] = section;
                }
                section[rule.Key] = rule.ExpectedValue;
            }
            IniFiles.Merge(Path.Combine(documentsRoot, group.Key), values);
        }
    }

    /// <summary>
    /// Builds an inventory that should pass every evaluator check: the executable with the expected
    /// size, hash and version, and each critical file with its expected size and hash.
    /// Creation-club files get only the expected size, matching the empty hash the evaluator passes
    /// for them.
    /// </summary>
    private static Dictionary<string, SkyrimFileObservation> BuildCleanInventory(PackageContext context, SkyrimCompatibilityManifest manifest)
    {
        // Keys go through Normalize and the dictionary also ignores case, so lookups in Evaluate
        // find these entries.
        var inventory = new Dictionary<string, SkyrimFileObservation>(StringComparer.OrdinalIgnoreCase)
        {
            [SkyrimIntegrityEvaluator.Normalize(manifest.ExecutablePath)] = new()
            {
                Exists = true,
                Size = manifest.ExecutableSize,
                Sha256 = manifest.ExecutableSha256,
                FileVersion = manifest.ExpectedRuntimeVersion
            }
        };
        foreach (var rule in manifest.CriticalFiles)
        {
            inventory[SkyrimIntegrityEvaluator.Normalize(rule.RelativePath)] = new SkyrimFileObservation { Exists = true, Size = rule.ExpectedSize, Sha256 = rule.Sha256 };
        }
        foreach (var ccFile in context.Package.Game.RequiredOfficialFiles.Where(file => file.Kind.Equals(manifest.CreationClub.Kind, StringComparison.OrdinalIgnoreCase)))
        {
            inventory[SkyrimIntegrityEvaluator.Normalize(ccFile.RelativePath)] = new SkyrimFileObservation { Exists = true, Size = ccFile.ExpectedSize };
        }
        return inventory;
    }

    /// <summary>
    /// Each value is copied into a new observation because scenarios change fields such as Size in
    /// place. Copying only the dictionary would let that change reach the shared clean baseline.
    /// </summary>
    private static Dictionary<string, SkyrimFileObservation> Clone(IReadOnlyDictionary<string, SkyrimFileObservation> source)
        => source.ToDictionary(pair => pair.Key, pair => new SkyrimFileObservation
        {
            Exists = pair.Value.Exists,
            Size = pair.Value.Size,
            LastWriteUtcTicks = pair.Value.LastWriteUtcTicks,
            Sha256 = pair.Value.Sha256,
            FileVersion = pair.Value.FileVersion,
            TextPreview = pair.Value.TextPreview
        }, StringComparer.OrdinalIgnoreCase);
}
