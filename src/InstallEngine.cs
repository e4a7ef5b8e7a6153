/*
 * Installs a packaged build into a chosen game folder, later swaps its optional components, checks
 * and repairs what it placed, and removes it again, all driven by the manifests in the shared
 * PackageContext. Install picks one winning payload file per target and extracts archives straight
 * into the target folders. It then adds external runtime files, merges INI values and rewrites the
 * two plugin profile files. Every placed file is appended to an InstallState journal saved as JSON
 * under the game root, where a later entry for a target supersedes an earlier one. Apply,
 * rollback, verify, repair and uninstall all read that journal.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolmeDor;

/// <summary>
/// Keeps no per-operation data in fields. Each public operation builds or loads its own
/// InstallState and works on the disk, so separate calls share only what earlier calls left in the
/// state, cache and profile folders.
/// </summary>
public sealed class InstallEngine
{
    /// <summary>
    /// Package definition, manifests, plugin plans, external requirements and package root, read by
    /// every step; set once in the constructor.
    /// </summary>
    private readonly PackageContext _ctx;
    /// <summary>
    /// Single extractor built from ctx.SevenZipPath and used for all extraction and archive listing
    /// in instance methods; the static VerifyPackage builds its own because it has no instance.
    /// </summary>
    private readonly SevenZipService _sevenZip;
    /// <summary>
    /// Optional line sink. Log sends every timestamped line here as well as into the journal log;
    /// Uninstall calls it directly for lines that belong to no saved state.
    /// </summary>
    private readonly Action<string>? _log;
    /// <summary>
    /// Optional progress sink. When it is null, ReportProgress does not even build the
    /// InstallProgress record, because the null-conditional call skips evaluating its argument.
    /// </summary>
    private readonly Action<InstallProgress>? _progress;

    public InstallEngine(PackageContext ctx, Action<string>? log = null, Action<InstallProgress>? progress = null)
    {
        _ctx = ctx;
        _sevenZip = new SevenZipService(ctx.SevenZipPath);
        _log = log;
        _progress = progress;
    }

    /// <summary>
    /// The state folder sits at a fixed path under the game root. The file named by StatePath is
    /// the installed marker: Install refuses to start when it exists, while ApplyConfiguration,
    /// Verify, Repair and Uninstall need it to load the journal.
    /// </summary>
    public string StateDirectory(string gameRoot) => Path.Combine(gameRoot, ".solrotor-client", "state");
    public string StatePath(string gameRoot) => Path.Combine(StateDirectory(gameRoot), "install-state.json");

    /// <summary>
    /// Convenience overload for plain component ids. The selection it builds carries no page
    /// answers, so Install tries to recover them from the ids when the package defines option
    /// pages.
    /// </summary>
    public async Task<OperationResult> InstallAsync(string gameRoot, string externalArchives,
        IEnumerable<string> selectedComponentIds, string profileRoot, string documentsMyGamesRoot,
        bool skipProcessCheck = false, int injectFailureAfterCopies = 0,
        CancellationToken cancellationToken = default)
    {
        var selection = InstallSelection.FromComponents(selectedComponentIds);
        selection.GameRoot = gameRoot;
        return await InstallAsync(gameRoot, externalArchives, selection, profileRoot, documentsMyGamesRoot,
            skipProcessCheck, injectFailureAfterCopies, cancellationToken);
    }

    /// <summary>
    /// Runs the blocking Install on the thread pool. A token that is already cancelled keeps the
    /// task from starting; after that the token is only polled inside the work, where cancellation
    /// becomes an exception that triggers rollback.
    /// </summary>
    public async Task<OperationResult> InstallAsync(string gameRoot, string externalArchives,
        InstallSelection selection, string profileRoot, string documentsMyGamesRoot,
        bool skipProcessCheck = false, int injectFailureAfterCopies = 0,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() => Install(gameRoot, externalArchives, selection, profileRoot,
            documentsMyGamesRoot, skipProcessCheck, injectFailureAfterCopies, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Phases run in a fixed order: checks that write nothing to the game folder, then, inside the
    /// try, a pending journal, archive extraction, external files, INI merges, plugin profile
    /// files, promotion to the state file, the critical check and the cache moves. Any exception
    /// inside the try undoes the journal through Rollback and deletes both state files before
    /// rethrowing. Exceptions thrown before the try leave game files untouched, although the state,
    /// cache and staging folders may already have been created.
    /// </summary>
    private OperationResult Install(string gameRoot, string externalArchives,
        InstallSelection selection, string profileRoot, string documentsMyGamesRoot,
        bool skipProcessCheck, int injectFailureAfterCopies, CancellationToken cancellationToken)
    {
        // Recovery runs only when the caller supplied no page answers and the package has option
        // pages. The recovered selection replaces the caller's, so GameRoot has to be set again on
        // it.
        if (selection.SingleChoices.Count == 0 && selection.MultipleChoices.Count == 0 &&
            _ctx.UserOptions.Pages.Count > 0)
        {
            selection = InstallSelectionPersistence.Recover(_ctx, selection.ComponentIds);
            selection.GameRoot = gameRoot;
        }
        // Used only to record how long passed before the first archive extraction began.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var result = new OperationResult { Operation = "install" };
        // A package whose payload is not marked ready stops here, before any check touches the
        // game folder, using the package's own status text when it has one.
        if (!_ctx.Package.PayloadReady)
        {
            throw new InvalidOperationException(_ctx.Package.PayloadStatusMessage ??
                "Новые перепакованные установочные пакеты ещё не подключены.");
        }
        // Only the AE edition is accepted, and a selection that lists the SE component id is
        // refused even when the edition is AE.
        if (!selection.SkyrimEdition.Equals("AE", StringComparison.OrdinalIgnoreCase) ||
            selection.ComponentIds.Contains("skyrim-se", StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Этот выпуск Solrotor поддерживает только профиль Skyrim AE с runtime 1.6.1170.");
        }
        // Ids become component definitions, then a plugin plan is chosen for that set. A plan
        // flagged not installable stops the install, reporting its BlockedReason or, when that is
        // null, its id.
        var selected = ComponentPlanner.Resolve(_ctx.Package, selection.ComponentIds);
        var initialPlan = ComponentPlanner.SelectPluginPlan(_ctx, selected);
        if (!initialPlan.Installable)
        {
            throw new InvalidOperationException("Выбранная комбинация заблокирована: " +
                (initialPlan.BlockedReason ?? initialPlan.Id));
        }
        // PluginPlanRequired switches to the stricter ValidateRequired. All returned messages
        // abort together, one per line.
        var initialErrors = _ctx.Package.PluginPlanRequired
            ? PluginPlanValidator.ValidateRequired(_ctx.PluginPlans, initialPlan)
            : PluginPlanValidator.Validate(_ctx.PluginPlans, initialPlan);
        if (initialErrors.Count > 0)
        {
            throw new InvalidDataException(string.Join(Environment.NewLine, initialErrors));
        }
        // Club plugins are detected in the game folder and the plan is adjusted to them. Missing
        // masters found by that adjustment abort before the running-process check, and the
        // adjusted plan replaces the initial one.
        var clubProfile = CreationClubService.Detect(_ctx, gameRoot);
        var clubPlanResolution = CreationClubService.ResolvePluginPlan(_ctx, initialPlan, clubProfile);
        if (clubPlanResolution.MissingMasterErrors.Count > 0)
        {
            throw new InvalidDataException(string.Join(Environment.NewLine,
                clubPlanResolution.MissingMasterErrors));
        }
        initialPlan = clubPlanResolution.Plan;

        // skipProcessCheck bypasses the running-process check; otherwise any blocker aborts, with
        // every blocker name joined by commas in the message.
        if (!skipProcessCheck)
        {
            var blockers = CompatibilityService.RunningBlockers();
            if (blockers.Count > 0) throw new InvalidOperationException("Закройте активные процессы: " + string.Join(", ", blockers));
        }

        // winners holds one payload record per target path from the selected components.
        // FilterPayload then drops club-only files whose club content is absent, and its Included
        // list is exactly what gets extracted and journaled.
        var selectedIds = new HashSet<string>(selected.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
        var winners = ResolvePayloadWinners(selected);
        var clubPayload = CreationClubService.FilterPayload(_ctx, winners, clubProfile);
        var effectiveFiles = clubPayload.Included;
        // The plan is derived again from the files that will really be placed, so plugins removed
        // by filtering, or whose masters were removed, are dropped; the result is validated under
        // the same rule as the initial plan.
        var plan = ResolvePluginPlanForPayload(initialPlan, effectiveFiles,
            clubProfile);
        var payloadPlanErrors = _ctx.Package.PluginPlanRequired
            ? PluginPlanValidator.ValidateRequired(_ctx.PluginPlans, plan)
            : PluginPlanValidator.Validate(_ctx.PluginPlans, plan);
        if (payloadPlanErrors.Count > 0)
            throw new InvalidDataException(string.Join(Environment.NewLine, payloadPlanErrors));
        // Only archives that contribute at least one effective file are opened, in ascending
        // Order.
        var archiveIds = effectiveFiles.Select(f => f.ArchiveId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var archives = _ctx.Package.Archives.Where(a => archiveIds.Contains(a.Id))
            .OrderBy(a => a.Order).ToList();
        var stateDir = StateDirectory(gameRoot);
        // An existing state file means this folder is already installed. The check comes after
        // planning but before preflight or any write.
        if (File.Exists(StatePath(gameRoot)))
        {
            throw new InvalidOperationException("Эта сборка уже установлена. Используйте «Восстановить» или «Удалить сборку».");
        }
        // Sums manifest sizes of every effective file, including ones that copyIfMissing later
        // keeps. The sum is both the free-space requirement and the progress denominator.
        var totalBytes = effectiveFiles.Sum(file => file.Size);
        ReportProgress("Подготовка к установке", 0, archives.Count, 0L, totalBytes, 0);
        // Preflight only reads, apart from a write probe it deletes itself, so a failure here
        // leaves the game files as they were.
        PreflightInstall(gameRoot, externalArchives, effectiveFiles, archives, selectedIds, totalBytes);
        Directory.CreateDirectory(stateDir);
        // CacheDirectory may first move an older backup folder from the state folder into the
        // cache, so it has to run before any backup is written.
        var backupRoot = CacheDirectory(gameRoot);
        // Each install gets a uniquely named staging folder for external files; the finally block
        // deletes it whatever the outcome.
        var stagingRoot = Path.Combine(stateDir, $"staging-{Guid.NewGuid():N}");
        // The pending journal exists only while the install runs. It is written before the first
        // change and again after each archive's originals are moved, so an interrupted run still
        // records where those originals went; success deletes it after the final state is written.
        var pendingStatePath = Path.Combine(stateDir, "install-state.pending.json");
        Directory.CreateDirectory(backupRoot);
        Directory.CreateDirectory(stagingRoot);

        // The journal is created with the selection and final plan before any file moves, with
        // IsInstalled already true. Files and ProfileFiles start empty and grow as each step
        // places something, and Rollback later walks exactly these lists.
        var state = new InstallState
        {
            PackId = _ctx.Package.PackId,
            PackVersion = _ctx.Package.PackVersion,
            BuildId = _ctx.Package.BuildId,
            GameRoot = Path.GetFullPath(gameRoot),
            InstalledAt = DateTimeOffset.UtcNow,
            IsInstalled = true,
            SkyrimEdition = selection.SkyrimEdition,
            CbbeConfiguration = new(selection.CbbeConfiguration, StringComparer.OrdinalIgnoreCase),
            SkySightConfiguration = new(selection.SkySightConfiguration, StringComparer.OrdinalIgnoreCase),
            HeavyArmorMode = selection.HeavyArmorMode,
            AdditionalOutfitsMode = selection.AdditionalOutfitsMode,
            AdditionalOutfits = selection.AdditionalOutfits,
            PluginPlan = plan.Id,
            ResolvedPluginPlan = plan,
            DetectedCreationClubPlugins = clubProfile.Detected,
            MissingCreationClubPlugins = clubProfile.Missing,
            SelectedComponents = selected.Select(c => c.Id).ToList()
        };
        // Club detection and filtering go into state.Log, which becomes part of the result
        // messages on success.
        LogCreationClubSelection(state, clubProfile, clubPlanResolution, clubPayload, winners);
        // Page answers are validated and stored only when there are some. Validate runs before the
        // try, so a bad answer throws with no journal to undo.
        if (selection.SingleChoices.Count > 0 || selection.MultipleChoices.Count > 0)
        {
            InstallSelectionPersistence.Validate(_ctx, selection);
            InstallSelectionPersistence.Save(state, selection);
        }
        // Counts every file staged across all archives and external requirements; it is passed by
        // reference into InstallExternal so the failure-injection threshold spans both phases.
        var copyCount = 0;
        try
        {
            // The first pending write happens before any file in the game folder is touched.
            WriteStateFile(pendingStatePath, state);
            ReportProgress("Подготовка установки", 0, archives.Count, 0L, totalBytes, 2);
            var processedArchiveBytes = 0L;
            for (var archiveIndex = 0; archiveIndex < archives.Count; archiveIndex++)
            {
                var archive = archives[archiveIndex];
                cancellationToken.ThrowIfCancellationRequested();
                // Locates this archive's file; PreflightInstall already made the same call for
                // every archive before any change.
                var archivePath = PackageArchiveLocator.Resolve(_ctx, archive);
                var archiveFiles = effectiveFiles.Where(f => f.ArchiveId.Equals(archive.Id,
                    StringComparison.OrdinalIgnoreCase)).ToList();
                var extractionFiles = new List<PayloadFileRecord>();
                // A target that already exists under the copyIfMissing policy is kept and neither
                // journaled nor extracted. Any other existing target is moved into the backup
                // cache and journaled now, before extraction, so Rollback can restore it even if
                // extraction fails halfway.
                foreach (var file in archiveFiles)
                {
                    var target = ResolveTarget(gameRoot, documentsMyGamesRoot, file.TargetRoot, file.RelativePath);
                    if (file.InstallPolicy.Equals("copyIfMissing", StringComparison.OrdinalIgnoreCase) && File.Exists(target))
                    {
                        Log(state, $"Существующий файл сохранён: {file.RelativePath}");
                        continue;
                    }
                    state.Files.Add(PrepareDirectInstallFile(target, file, backupRoot));
                    extractionFiles.Add(file);
                    copyCount++;
                    // Failure injection: with a positive value N, the N-th staged file across the
                    // whole install throws, so N = 3 fails on the third file and runs the rollback
                    // path; zero or less disables it.
                    if (injectFailureAfterCopies > 0 && copyCount >= injectFailureAfterCopies)
                        throw new IOException("Тестовая ошибка для проверки rollback");
                }
                // Сначала закрепляем уже перемещённые старые версии. После этого
                // любая ошибка или отмена откатит частично установленный пакет.
                WriteStateFile(pendingStatePath, state);
                // The stage label is logged and reported before extraction, even when every file
                // of this archive was kept.
                var archiveStage = DescribeArchiveStage(archive, archiveIndex + 1, archives.Count);
                Log(state, archiveStage);
                ReportProgress(archiveStage, archiveIndex, archives.Count, processedArchiveBytes,
                    totalBytes, PayloadInstallPercent(processedArchiveBytes, totalBytes,
                        archiveIndex, archives.Count));
                // When every file of this archive was kept, the extractor does not run and only
                // the byte counter advances.
                if (extractionFiles.Count > 0)
                {
                    if (!result.FirstPayloadExtractionMilliseconds.HasValue)
                    {
                        result.FirstPayloadExtractionMilliseconds = timer.ElapsedMilliseconds;
                        Log(state, $"Распаковка первого payload archive началась через {timer.Elapsed.TotalSeconds:F1} с после запуска установки.");
                    }
                    var archiveTargetRoot = ResolveArchiveTargetRoot(gameRoot, documentsMyGamesRoot, archive.TargetRoot);
                    try
                    {
                        // Progress inside an archive uses the size of all its manifest files, kept
                        // ones included, which matches what is added to processedArchiveBytes
                        // after the archive finishes.
                        var archiveBytes = archiveFiles.Sum(file => Math.Max(0L, file.Size));
                        // Files go straight into the target root, not into staging. overwrite is
                        // false because the existing targets were already moved into the backup
                        // cache, so the extractor writes into empty slots.
                        _sevenZip.Extract(archivePath, archiveTargetRoot,
                            extractionFiles.Select(f => f.RelativePath), overwrite: false,
                            percent: percent =>
                            {
                                // The token is checked on each percent report, so cancellation can
                                // surface during a long extraction instead of only between
                                // archives.
                                cancellationToken.ThrowIfCancellationRequested();
                                // Scales the archive's bytes by the reported percent: with 1,000
                                // bytes already done, a 400-byte archive at 50 percent gives 1,000
                                // + 400 × 50 / 100 = 1,200.
                                var processedBytes = processedArchiveBytes + archiveBytes * percent / 100L;
                                ReportProgress(archiveStage, archiveIndex, archives.Count,
                                    processedBytes, totalBytes, PayloadInstallPercent(
                                        processedBytes, totalBytes, archiveIndex, archives.Count));
                            });

                        // Every extracted file is hashed against its manifest SHA-256. A missing
                        // or different file throws, and the catch below adds the archive name to
                        // the message.
                        foreach (var file in extractionFiles)
                        {
                            var target = ResolveTarget(gameRoot, documentsMyGamesRoot, file.TargetRoot, file.RelativePath);
                            if (!File.Exists(target) || !Hashing.Matches(target, file.Sha256))
                                throw new InvalidDataException("Установленный файл не совпадает с manifest: " + file.TargetRoot + ":" + file.RelativePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure from extraction or hashing, including cancellation raised
                        // in the callback, leaves here as InvalidDataException with the original
                        // as inner exception; the outer catch then rolls back.
                        throw new InvalidDataException("Не удалось распаковать архив " + archive.File + ": " + ex.Message, ex);
                    }
                }
                // Adds the full manifest size of this archive's files whether or not they were
                // extracted, so the counter reaches totalBytes after the last archive.
                processedArchiveBytes += archiveFiles.Sum(file => file.Size);
                ReportProgress(archiveStage, archiveIndex + 1, archives.Count, processedArchiveBytes,
                    totalBytes, PayloadInstallPercent(processedArchiveBytes, totalBytes,
                        archiveIndex + 1, archives.Count));
            }

            // From here progress uses fixed percentages (92, 95, 97, 99, 100), and the byte
            // counters stay frozen.
            ReportProgress("Установка SKSE/runtime и внешних компонентов", archives.Count,
                archives.Count, processedArchiveBytes, totalBytes, 92);
            // A null filter installs every applicable requirement. The shared copyCount and the 92
            // percent override carry on from the payload phase.
            InstallExternal(gameRoot, externalArchives, stagingRoot, backupRoot, state,
                selectedIds, cancellationToken, ref copyCount, injectFailureAfterCopies, null, 92);
            WriteStateFile(pendingStatePath, state);
            ReportProgress("Установка ENB/config", archives.Count, archives.Count,
                processedArchiveBytes, totalBytes, 95);
            // INI merges are journaled like copies, but their backups are copies of the original
            // taken inside ApplyIniMerges.
            ApplyIniMerges(gameRoot, documentsMyGamesRoot, backupRoot, state);
            ReportProgress("Применение порядка плагинов", archives.Count, archives.Count,
                processedArchiveBytes, totalBytes, 97);
            // Both plugin profile files are backed up, rewritten from the plan against the Data
            // folder, and journaled with their new hashes.
            WritePluginPlan(profileRoot, Path.Combine(gameRoot, "Data"), plan, backupRoot, state);
            // The final state is written before the pending file is deleted, so one of the two
            // files exists throughout.
            WriteStateFile(StatePath(gameRoot), state);
            if (File.Exists(pendingStatePath)) File.Delete(pendingStatePath);
            ReportProgress("Короткая финальная критическая проверка", archives.Count, archives.Count,
                processedArchiveBytes, totalBytes, 99);
            // The critical check loads the state file just written, so it checks the journal as
            // saved rather than the in-memory copy.
            var criticalResult = CriticalVerify(gameRoot, documentsMyGamesRoot, profileRoot, cancellationToken);
            // Counts only messages carrying the missing-master prefix that VerifyActivePlanMasters
            // writes, for the log summary.
            var missingMasters = criticalResult.Missing.Count(message =>
                message.StartsWith("Отсутствует master:", StringComparison.OrdinalIgnoreCase));
            Log(state, "BASE_COMPONENTS: " + (criticalResult.Success ? "OK" : "FAILED"));
            Log(state, "MISSING_MASTERS: " + missingMasters);
            // Written again so the two summary lines are saved in the journal log.
            WriteStateFile(StatePath(gameRoot), state);
            // A failed critical check throws inside the try, so an install that placed every file
            // is still rolled back completely.
            if (!criticalResult.Success)
            {
                throw new InvalidDataException(
                    "Критическая проверка установки не пройдена:\r\n" +
                    string.Join("\r\n", criticalResult.Missing.Concat(criticalResult.Changed)));
            }

            ReportProgress("Перемещение установочных архивов в cache", archives.Count,
                archives.Count, processedArchiveBytes, totalBytes, 99);
            // Archives are moved into the cache only after the check passed; any earlier failure
            // leaves them where they were.
            var cacheMoveSummary = new PackageCacheService(_ctx).MoveDisposableArchives(archiveIds, false);
            Log(state, $"CACHE_MOVE: без копирования перемещено {cacheMoveSummary.MovedFiles} архивов ({cacheMoveSummary.MovedBytes} байт); cache содержит {cacheMoveSummary.FileCount} архивов ({cacheMoveSummary.TotalBytes} байт), невыбранных вариантов {cacheMoveSummary.UnusedVariantFiles}.");
            foreach (var warning in cacheMoveSummary.Warnings)
                Log(state, "CACHE_WARNING: " + warning);
            // Saves the cache log lines before installer sources are moved.
            WriteStateFile(StatePath(gameRoot), state);
            // Still inside the try: if moving installer sources throws, the verified install is
            // rolled back like any other failure.
            MoveInstallerSourcesToCache(state, cancellationToken);
            // Always true here, because a failed check has already thrown.
            result.Success = criticalResult.Success;
            result.DisposableCachePath = cacheMoveSummary.CacheRoot;
            result.DisposableCacheBytes = cacheMoveSummary.TotalBytes;
            result.DisposableCacheFiles = cacheMoveSummary.FileCount;
            result.UnusedVariantArchiveFiles = cacheMoveSummary.UnusedVariantFiles;
            result.Missing.AddRange(criticalResult.Missing);
            result.Changed.AddRange(criticalResult.Changed);
            // The whole journal log, one line per entry, becomes the result's messages.
            result.Messages.AddRange(state.Log);
            result.Messages.Add("Cache готов к удалению: " + cacheMoveSummary.CacheRoot);
            result.Messages.Add(criticalResult.Success ? "Критическая проверка: PASS" : "Критическая проверка: FAIL");
            ReportProgress(criticalResult.Success ? "Установка завершена" : "Установка завершена с ошибкой критической проверки",
                archives.Count, archives.Count, processedArchiveBytes, totalBytes, 100);
            return result;
        }
        catch
        {
            // Rollback works from the in-memory journal, which can hold entries added after the
            // last pending write. The state files are then deleted so the folder does not look
            // installed, and the original exception is rethrown.
            Rollback(gameRoot, documentsMyGamesRoot, profileRoot, backupRoot, state);
            if (File.Exists(StatePath(gameRoot))) File.Delete(StatePath(gameRoot));
            if (File.Exists(pendingStatePath)) File.Delete(pendingStatePath);
            throw;
        }
        finally
        {
            // Staging holds only extracted external files and is removed on success and failure
            // alike.
            if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true);
        }
    }

    /// <summary>
    /// Runs checks that change nothing in the game folder apart from a probe file, in this order:
    /// folder, executable, manifest paths, archive locations, write access, free space, then
    /// external sources. The first failure throws.
    /// </summary>
    private void PreflightInstall(string gameRoot, string externalArchives,
        IReadOnlyCollection<PayloadFileRecord> selectedFiles, IReadOnlyCollection<ArchivePart> selectedArchives,
        ISet<string> selectedComponentIds, long requiredPayloadBytes)
    {
        if (!Directory.Exists(gameRoot))
        {
            throw new DirectoryNotFoundException("Папка Skyrim не найдена: " + gameRoot);
        }
        // The executable path comes from the package's game definition, resolved under the chosen
        // root; no other folder is searched.
        var executable = SafePaths.UnderRoot(gameRoot, _ctx.Package.Game.ExeRelativePath);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException(
                "В точно выбранной папке нет SkyrimSE.exe. Клиент не выполнял поиск другой установки и ничего не изменил: " + gameRoot, executable);
        }
        // Each effective file needs a relative path accepted by SafePaths.IsSafeRelative and a
        // target allowed by MachineSpecificFilePolicy; one bad record aborts the whole install.
        foreach (var file in selectedFiles)
        {
            if (!SafePaths.IsSafeRelative(file.RelativePath))
            {
                throw new InvalidDataException("Небезопасный путь в manifest: " + file.RelativePath);
            }
            MachineSpecificFilePolicy.EnsureAllowed(file.TargetRoot, file.RelativePath);
        }
        foreach (var archive in selectedArchives)
        {
            // The resolved path is discarded; the call is made so that every archive is located
            // before the first change.
            PackageArchiveLocator.Resolve(_ctx, archive);
        }
        // A random name with CreateNew avoids touching an existing file. DeleteOnClose removes the
        // probe on close, and the finally removes it if that did not happen.
        var probe = Path.Combine(gameRoot, $".solrotor-access-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var probeStream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                // Проверяем фактический контекст доступа без изменения игры.
                probeStream.WriteByte(0);
            }
        }
        catch (Exception ex)
        {
            throw new UnauthorizedAccessException("Выбранная папка Skyrim недоступна для записи.", ex);
        }
        finally
        {
            if (File.Exists(probe)) File.Delete(probe);
        }
        // Free space is compared with the whole effective payload size, without subtracting files
        // that will replace existing ones, so 8 GB of payload needs 8 GB free even when half of it
        // overwrites files already there.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameRoot))
            ?? throw new InvalidDataException("Не удалось определить диск Skyrim."));
        if (drive.AvailableFreeSpace < requiredPayloadBytes)
        {
            throw new IOException(
                $"Недостаточно свободного места. Требуется не менее {requiredPayloadBytes:N0} байт; доступно {drive.AvailableFreeSpace:N0} байт.");
        }
        // A requirement applies when it is Required or names any selected component;
        // InstallExternal uses the same rule to decide what to install.
        foreach (var requirement in _ctx.ExternalRequirements.Requirements.Where(r =>
            r.Required || r.AppliesToComponents.Any(selectedComponentIds.Contains)))
        {
            // Archive-type requirements must be found by accepted name and, when an exact hash is
            // given, must match it.
            if (requirement.AcceptedArchiveNames.Count > 0)
            {
                ResolveExternalArchive(externalArchives, requirement);
            }
            // Loose files only need to be findable here; their SHA-256 is checked when
            // InstallExternal copies them.
            foreach (var loose in requirement.LooseFiles)
            {
                if (!HasLooseSource(externalArchives, requirement, loose))
                {
                    throw new FileNotFoundException("Не найден необходимый source/runtime файл: " + loose.FileName);
                }
            }
        }
    }

    /// <summary>
    /// Builds the set of plugins allowed to stay enabled: official or club plugins in the catalog
    /// minus the club plugins CreationClubService expects, plus those actually detected, plus every
    /// .esp, .esm or .esl the payload puts into Data. The plan keeps only those names, then drops
    /// any plugin whose masters are not all enabled, repeating until a pass removes nothing.
    /// </summary>
    private PluginPlan ResolvePluginPlanForPayload(PluginPlan plan, IEnumerable<PayloadFileRecord> payload,
        CreationClubProfile creationClubProfile)
    {
        var expectedCreationClub = CreationClubService.ExpectedPlugins(_ctx)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var expected = _ctx.PluginPlans.Plugins
            .Where(plugin => plugin.OfficialOrCc && !expectedCreationClub.Contains(plugin.Name))
            .Select(plugin => plugin.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        expected.UnionWith(creationClubProfile.Detected);
        foreach (var file in payload)
        {
            var extension = Path.GetExtension(file.RelativePath);
            if (file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                (extension.Equals(".esp", StringComparison.OrdinalIgnoreCase) ||
                 extension.Equals(".esm", StringComparison.OrdinalIgnoreCase) ||
                 extension.Equals(".esl", StringComparison.OrdinalIgnoreCase)))
            {
                expected.Add(Path.GetFileName(file.RelativePath));
            }
        }
        // Filtered in plan order; any name outside the expected set is disabled outright.
        var enabled = plan.OrderedEnabled.Where(expected.Contains)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var byName = _ctx.PluginPlans.Plugins.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        bool changed;
        // Fixed-point loop. With A absent, B needing A and C needing B, and plan order C then B:
        // the first pass keeps C, because B is still enabled, and removes B. The second pass
        // removes C, and the third changes nothing, so the loop ends.
        do
        {
            changed = false;
            foreach (var pluginName in plan.OrderedEnabled.Where(enabled.Contains).ToList())
            {
                // Plugins absent from the catalog have no known masters and stay enabled.
                if (!byName.TryGetValue(pluginName, out var plugin)) continue;
                if (plugin.Masters.Any(master => !enabled.Contains(master)))
                {
                    enabled.Remove(pluginName);
                    changed = true;
                }
            }
        } while (changed);

        // The result keeps the original plan order.
        var ordered = plan.OrderedEnabled.Where(enabled.Contains).ToList();
        // The plugins list gets an asterisk before each enabled name, and the load order lists the
        // same names plain. DisabledCount is the catalog size minus the enabled count, never below
        // zero.
        return new PluginPlan
        {
            Id = plan.Id,
            DisplayName = plan.DisplayName,
            OrderedEnabled = ordered,
            ExplicitPluginsTxt = ordered.Select(name => "*" + name).ToList(),
            LoadOrderTxt = ordered.ToList(),
            EnabledCount = ordered.Count,
            DisabledCount = Math.Max(0, _ctx.PluginPlans.Plugins.Count - ordered.Count),
            Installable = plan.Installable,
            BlockedReason = plan.BlockedReason
        };
    }

    /// <summary>
    /// Moves an existing target into the backup cache before extraction and returns its journal
    /// entry. The entry carries the manifest hash and size instead of a hash from disk, because the
    /// file is not there yet; the check after extraction confirms it.
    /// </summary>
    private InstalledFileState PrepareDirectInstallFile(string target, PayloadFileRecord file,
        string backupRoot)
    {
        MachineSpecificFilePolicy.EnsureAllowed(file.TargetRoot, file.RelativePath);
        // The original's hash is taken before the move, so the journal describes what was there
        // before the install.
        var hadOriginal = File.Exists(target);
        var originalHash = hadOriginal ? Hashing.Sha256(target) : null;
        string? backup = null;
        if (hadOriginal)
        {
            // Backups are grouped by Payload, archive id, target root and relative path, so two
            // archives writing the same path keep separate backups.
            var relativeBackup = Path.Combine("Payload", file.ArchiveId, file.TargetRoot, file.RelativePath);
            var storedPath = CacheStorage.MoveFile(target, backupRoot, relativeBackup);
            // Stored relative to backupRoot; restores join it back with SafePaths.UnderRoot.
            backup = Path.GetRelativePath(backupRoot, storedPath);
        }
        return new InstalledFileState
        {
            TargetRoot = file.TargetRoot, RelativePath = file.RelativePath,
            InstalledHash = file.Sha256, InstalledSize = file.Size,
            ArchiveId = file.ArchiveId, HadOriginal = hadOriginal,
            OriginalHash = originalHash, BackupRelativePath = backup,
            InstalledByPack = true
        };
    }

    /// <summary>
    /// Maps a target-root name, ignoring case, to the folder an archive is extracted into, and
    /// throws on unknown names. Unlike ResolveTarget it returns a root folder, not a file path.
    /// </summary>
    private static string ResolveArchiveTargetRoot(string gameRoot,
        string documentsRoot, string targetRoot) => targetRoot.ToLowerInvariant() switch
        {
            "gameroot" => Path.GetFullPath(gameRoot),
            "data" => Path.GetFullPath(Path.Combine(gameRoot, "Data")),
            "documentsmygames" => Path.GetFullPath(documentsRoot),
            _ => throw new InvalidDataException("Неизвестная целевая область архива: " + targetRoot)
        };

    /// <summary>
    /// Writes to a randomly named file beside the target and then moves it over, so a reader sees
    /// either the previous state or the complete new one; the text is UTF-8 without a byte-order
    /// mark.
    /// </summary>
    private static void WriteStateFile(string path, InstallState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + $".{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, JsonSupport.Options), new System.Text.UTF8Encoding(false));
        File.Move(temporaryPath, path, true);
    }

    /// <summary>
    /// Chooses a label by substring tests in order, so an id containing both meshes and enb gets
    /// the meshes label, and core- counts only as a prefix. For example core-main at index 2 of 5
    /// gets the core label, the numbers 2 and 5, and its id.
    /// </summary>
    private static string DescribeArchiveStage(ArchivePart archive, int index, int total)
    {
        var prefix = archive.Id.Contains("meshes", StringComparison.OrdinalIgnoreCase)
            ? "Распаковка meshes"
            : archive.Id.StartsWith("core-", StringComparison.OrdinalIgnoreCase)
                ? "Установка core"
                : archive.Id.Contains("enb", StringComparison.OrdinalIgnoreCase)
                    ? "Установка ENB"
                    : "Установка выбранных компонентов";
        return $"{prefix} — архив {index} из {total}: {archive.Id}";
    }

    /// <summary>
    /// Picks a label from substrings of the requirement id, tested in this order; an id matching
    /// none gets the generic runtime label with its display name.
    /// </summary>
    private static string DescribeExternalStage(ExternalRequirement requirement)
    {
        if (requirement.Id.Contains("skse", StringComparison.OrdinalIgnoreCase)) return "Установка SKSE...";
        if (requirement.Id.Contains("enb", StringComparison.OrdinalIgnoreCase) ||
            requirement.Id.Contains("rudy", StringComparison.OrdinalIgnoreCase) ||
            requirement.Id.Contains("nat", StringComparison.OrdinalIgnoreCase)) return "Установка ENB...";
        return "Установка runtime: " + requirement.DisplayName;
    }

    /// <summary>
    /// Maps payload progress into the 5 to 90 percent band. With bytes known, 300 of 1,200 gives 5
    /// + 300 × 85 / 1,200 = 5 + 21 = 26. With zero total bytes archive counts are used instead, and
    /// with zero archives the divisor becomes 1 and processed is clamped to 0, giving 5.
    /// </summary>
    private static int PayloadInstallPercent(long processedBytes, long totalBytes,
        int processedArchives, int totalArchives)
    {
        var processed = totalBytes > 0
            ? Math.Clamp(processedBytes, 0L, totalBytes)
            : Math.Clamp(processedArchives, 0, Math.Max(0, totalArchives));
        var total = totalBytes > 0 ? totalBytes : Math.Max(1, totalArchives);
        return 5 + (int)(processed * 85L / total);
    }

    /// <summary>
    /// Packs the values into an InstallProgress for the optional sink. Every caller here passes a
    /// percent, except InstallExternal when ApplyConfiguration leaves progressPercent null.
    /// </summary>
    private void ReportProgress(string stage, int processedArchives, int totalArchives,
        long processedBytes, long totalBytes, int? percentOverride = null)
    {
        _progress?.Invoke(new InstallProgress
        {
            Stage = stage, ProcessedArchives = processedArchives,
            TotalArchives = totalArchives, ProcessedBytes = processedBytes,
            TotalBytes = totalBytes, PercentOverride = percentOverride
        });
    }

    /// <summary>
    /// Unlike the install overload, page answers are always recovered from the ids; the overload
    /// called next validates them before any work.
    /// </summary>
    public async Task<OperationResult> ApplyConfigurationAsync(string gameRoot, string externalArchives,
        IEnumerable<string> selectedComponentIds, string profileRoot, string documentsMyGamesRoot,
        bool skipProcessCheck = false, CancellationToken cancellationToken = default)
    {
        var selection = InstallSelectionPersistence.Recover(_ctx, selectedComponentIds);
        selection.GameRoot = gameRoot;
        return await ApplyConfigurationAsync(gameRoot, externalArchives, selection, profileRoot,
            documentsMyGamesRoot, skipProcessCheck, cancellationToken);
    }

    /// <summary>
    /// The selection is copied and validated before the worker is queued, so a validation error
    /// faults the returned task without starting any work.
    /// </summary>
    public async Task<OperationResult> ApplyConfigurationAsync(string gameRoot, string externalArchives,
        InstallSelection selection, string profileRoot, string documentsMyGamesRoot,
        bool skipProcessCheck = false, CancellationToken cancellationToken = default)
    {
        var snapshot = InstallSelectionPersistence.Copy(selection);
        InstallSelectionPersistence.Validate(_ctx, snapshot);
        return await Task.Run(() => ApplyConfiguration(gameRoot, externalArchives, snapshot,
            profileRoot, documentsMyGamesRoot, skipProcessCheck, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Switches an installed build to a new component selection without reinstalling unchanged
    /// files. It compares the old payload per target with the new one, removes entries whose target
    /// changed, installs new winners and newly needed external files, rewrites the plugin profile
    /// and saves the state. Every affected path and the state file are copied aside first, and any
    /// failure copies them back.
    /// </summary>
    private OperationResult ApplyConfiguration(string gameRoot, string externalArchives,
        InstallSelection selection, string profileRoot,
        string documentsRoot, bool skipProcessCheck, CancellationToken token)
    {
        // Needs an existing install, with the state file as the marker.
        if (!File.Exists(StatePath(gameRoot)))
            throw new InvalidOperationException("Сборка ещё не установлена. Сначала выполните полную установку.");
        if (!skipProcessCheck)
        {
            var blockers = CompatibilityService.RunningBlockers();
            if (blockers.Count > 0) throw new InvalidOperationException("Закройте активные процессы: " + string.Join(", ", blockers));
        }
        // The journal must belong to this package id; a journal from another package stops the
        // switch.
        var state = LoadState(gameRoot);
        if (!state.PackId.Equals(_ctx.Package.PackId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Установленное состояние принадлежит другому пакету.");
        var selected = ComponentPlanner.Resolve(_ctx.Package, selection.ComponentIds);
        var plannedSelection = ComponentPlanner.SelectPluginPlan(_ctx, selected);
        if (!plannedSelection.Installable)
        {
            throw new InvalidOperationException("Выбранная комбинация заблокирована: " +
                (plannedSelection.BlockedReason ?? plannedSelection.Id));
        }
        // The chosen plan is checked with the basic rule; the payload-derived plan below uses
        // ValidateRequired when the package requires it.
        var planErrors = PluginPlanValidator.Validate(_ctx.PluginPlans, plannedSelection);
        if (planErrors.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, planErrors));
        var clubProfile = CreationClubService.Detect(_ctx, gameRoot);
        var clubResolution = CreationClubService.ResolvePluginPlan(_ctx, plannedSelection, clubProfile);
        if (clubResolution.MissingMasterErrors.Count > 0)
        {
            throw new InvalidDataException(string.Join(Environment.NewLine,
                clubResolution.MissingMasterErrors));
        }
        // Old components come from the journal's stored ids looked up in the current package, so
        // ids the package no longer defines drop out of the comparison.
        var selectedIds = selected.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var oldComponentIds = state.SelectedComponents.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var oldComponents = _ctx.Package.Components.Where(c => oldComponentIds.Contains(c.Id)).ToList();
        var oldWinners = ResolvePayloadWinners(oldComponents);
        var newWinners = ResolvePayloadWinners(selected);
        _ = CreationClubService.FilterPayload(_ctx, oldWinners, clubProfile).Included;
        var clubPayload = CreationClubService.FilterPayload(_ctx, newWinners, clubProfile);
        var newWinnersEffective = clubPayload.Included;
        var plan = ResolvePluginPlanForPayload(clubResolution.Plan, newWinnersEffective, clubProfile);
        var payloadPlanErrors = _ctx.Package.PluginPlanRequired
            ? PluginPlanValidator.ValidateRequired(_ctx.PluginPlans, plan)
            : PluginPlanValidator.Validate(_ctx.PluginPlans, plan);
        if (payloadPlanErrors.Count > 0)
            throw new InvalidDataException(string.Join(Environment.NewLine, payloadPlanErrors));
        // Differences in archive ids feed only the counts in the result messages.
        var newArchiveIds = selected.SelectMany(c => c.ArchiveIds)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var oldArchiveIds = oldComponents.SelectMany(c => c.ArchiveIds)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removedArchiveIds = oldArchiveIds.Except(newArchiveIds, StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addedArchiveIds = newArchiveIds.Except(oldArchiveIds, StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Same applicability rule as PreflightInstall and InstallExternal, applied once to the old
        // ids and once to the new ones.
        HashSet<string> ExternalRequirementIds(HashSet<string> ids) =>
            _ctx.ExternalRequirements.Requirements
                .Where(r => r.Required || r.AppliesToComponents.Any(ids.Contains))
                .Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var oldExternalRequirements = ExternalRequirementIds(oldComponentIds);
        var newExternalRequirements = ExternalRequirementIds(selectedIds);
        var removedExternalIds = oldExternalRequirements.Except(newExternalRequirements,
            StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addedExternalIds = newExternalRequirements.Except(oldExternalRequirements,
            StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Old payload per target comes from the final journal entries the pack installed from an
        // archive, keyed by SourceTargetKey so slash style and a leading backslash do not matter.
        var oldPayloadByTarget = FinalInstalledFiles(state).Where(f => f.InstalledByPack && f.ArchiveId != null).ToDictionary(
            f => InstallEngine.SourceTargetKey(f.TargetRoot, f.RelativePath),
            f => new PayloadFileRecord
            {
                TargetRoot = f.TargetRoot, RelativePath = f.RelativePath,
                ArchiveId = f.ArchiveId!, Sha256 = f.InstalledHash, Size = f.InstalledSize
            }, StringComparer.OrdinalIgnoreCase);
        // Every archive and target pair the manifest knows, whether or not its component is
        // selected.
        var payloadBySelectedComponentFile = _ctx.Files.Select(f => f.ArchiveId + "|" +
            InstallEngine.SourceTargetKey(f.TargetRoot, f.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var knownArchiveIds = _ctx.Package.Archives.Select(a => a.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Targets that a DELETE_MANAGED_FILE reset action may remove.
        var specialResetTargets = _ctx.ResetActions.Groups.SelectMany(g => g.ResetActions)
            .Where(a => a.Action.Equals("DELETE_MANAGED_FILE", StringComparison.OrdinalIgnoreCase))
            .Select(a => InstallEngine.SourceTargetKey(a.TargetRoot, a.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Targets belonging to either of the two UI components.
        var uiPayloadTargets = _ctx.Files
            .Where(f => f.ComponentId.Equals("ui-classic", StringComparison.OrdinalIgnoreCase) ||
                        f.ComponentId.Equals("ui-modern", StringComparison.OrdinalIgnoreCase))
            .Select(f => InstallEngine.SourceTargetKey(f.TargetRoot, f.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Walks the whole journal, not only final entries, to fill targets whose last entry was
        // not archive payload, such as an external file placed over a payload file. An archive
        // entry is adopted when the manifest knows that archive and target, when the target
        // belongs to a UI component, or when a known archive has a reset action for it. The first
        // qualifying entry in journal order is kept, since later ones find the key already
        // present.
        foreach (var file in state.Files.Where(f => f.InstalledByPack && f.ArchiveId != null))
        {
            var key = InstallEngine.SourceTargetKey(file.TargetRoot, file.RelativePath);
            if (oldPayloadByTarget.ContainsKey(key)) continue;
            if (payloadBySelectedComponentFile.Contains(file.ArchiveId + "|" + key) ||
                uiPayloadTargets.Contains(key) ||
                (knownArchiveIds.Contains(file.ArchiveId!) && specialResetTargets.Contains(key)))
            {
                oldPayloadByTarget[key] = new PayloadFileRecord
                {
                    TargetRoot = file.TargetRoot, RelativePath = file.RelativePath,
                    ArchiveId = file.ArchiveId!, Sha256 = file.InstalledHash,
                    Size = file.InstalledSize
                };
            }
        }

        // The release store is opened only when the journal lists release files.
        var releaseStore = state.ReleaseFiles.Count > 0
            ? new UserModStore(_ctx, gameRoot, profileRoot) : null;
        var releaseFiles = state.ReleaseFiles.ToDictionary(
            f => SourceTargetKey(f.TargetRoot, f.RelativePath), StringComparer.OrdinalIgnoreCase);
        // Release deletions take precedence over the package: their targets are removed from the
        // new winners.
        var retiredReleaseTargets = state.ReleaseDeletes.Select(
            f => SourceTargetKey(f.TargetRoot, f.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        newWinnersEffective = newWinnersEffective.Where(
            f => !retiredReleaseTargets.Contains(SourceTargetKey(f.TargetRoot, f.RelativePath)))
            .ToList();
        // A release file replaces the new winner at its target when it has no MatchCurrentSha256,
        // or when the winner's hash equals either MatchCurrentSha256 or the release hash. Because
        // && binds tighter than ||, a file with a MatchCurrentSha256 and no winner at that target
        // adds nothing. Replacements use release-cache as their archive id.
        foreach (var pair in releaseFiles)
        {
            var file = pair.Value;
            var existing = newWinnersEffective.FirstOrDefault(f => SourceTargetKey(
                f.TargetRoot, f.RelativePath).Equals(pair.Key, StringComparison.OrdinalIgnoreCase));
            if (file.MatchCurrentSha256 == null || existing != null &&
                (existing.Sha256.Equals(file.MatchCurrentSha256, StringComparison.OrdinalIgnoreCase) ||
                 existing.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                newWinnersEffective.RemoveAll(
                    p => SourceTargetKey(p.TargetRoot, p.RelativePath)
                        .Equals(pair.Key, StringComparison.OrdinalIgnoreCase));
                newWinnersEffective.Add(new PayloadFileRecord
                {
                    TargetRoot = file.TargetRoot, RelativePath = file.RelativePath,
                    Sha256 = file.Sha256, Size = file.Size, ArchiveId = "release-cache",
                    ComponentId = "fixed-core"
                });
            }
            // When the old payload at this target already holds the release hash, its archive id
            // is switched to release-cache on the stored record, so an unchanged release file is
            // not counted as changed.
            if (oldPayloadByTarget.TryGetValue(pair.Key, out var oldMatch) &&
                oldMatch.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                oldMatch.ArchiveId = "release-cache";
        }
        // Old targets are forgotten when a release deleted them, or when an update: archive placed
        // them and no release file covers them any more.
        foreach (var staleKey in oldPayloadByTarget.Where(p => retiredReleaseTargets.Contains(p.Key) ||
                p.Value.ArchiveId.StartsWith("update:", StringComparison.OrdinalIgnoreCase) &&
                !releaseFiles.ContainsKey(p.Key)).Select(p => p.Key).ToList())
            oldPayloadByTarget.Remove(staleKey);

        // New payload is keyed the same way as the old payload, so the two maps can be compared
        // target by target.
        var newPayloadByTarget = newWinnersEffective.ToDictionary(
            f => SourceTargetKey(f.TargetRoot, f.RelativePath),
            StringComparer.OrdinalIgnoreCase);
        var allPayloadTargets = oldPayloadByTarget.Keys.Concat(newPayloadByTarget.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A target counts as changed when it exists on only one side, or when its archive id, hash
        // or size differs. The same file moving from archive A to archive B with an identical hash
        // still counts as changed.
        var changedPayloadTargets = allPayloadTargets.Where(key =>
        {
            if (!oldPayloadByTarget.TryGetValue(key, out var oldFile) ||
                !newPayloadByTarget.TryGetValue(key, out var newFile)) return true;
            return !oldFile.ArchiveId.Equals(newFile.ArchiveId, StringComparison.OrdinalIgnoreCase) ||
                   !oldFile.Sha256.Equals(newFile.Sha256, StringComparison.OrdinalIgnoreCase) ||
                   oldFile.Size != newFile.Size;
        }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Taken from the whole journal, so superseded entries for a changed target are included
        // too, together with every file of an external requirement that no longer applies.
        var changedInstalledFiles = state.Files.Where(f =>
            f.ArchiveId != null && changedPayloadTargets.Contains(
                SourceTargetKey(f.TargetRoot, f.RelativePath)) ||
            f.ExternalRequirementId != null && removedExternalIds.Contains(
                f.ExternalRequirementId)).ToList();
        // Only new winners at changed targets are installed; unchanged targets are left alone.
        var changedPayloadFiles = newWinnersEffective.Where(f => changedPayloadTargets.Contains(
            SourceTargetKey(f.TargetRoot, f.RelativePath))).ToList();
        var preflightArchiveIds = changedPayloadFiles.Select(f => f.ArchiveId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Release blobs for changed targets must exist and match their hash before anything is
        // touched.
        foreach (var file in changedPayloadFiles.Where(
            f => f.ArchiveId == "release-cache"))
        {
            if (releaseStore == null || !File.Exists(releaseStore.Blob(file.Sha256)) ||
                !Hashing.Matches(releaseStore.Blob(file.Sha256), file.Sha256))
            {
                throw new InvalidDataException("Не найден проверенный ресурс выпуска: " +
                    file.RelativePath + ". Повторно установите патч обновления.");
            }
        }
        // Each archive that will be opened is located now, with the result discarded, so a missing
        // archive fails before any change.
        foreach (var archive in _ctx.Package.Archives.Where(
            a => preflightArchiveIds.Contains(a.Id)))
        {
            _ctx.ResolvePackageFile(archive.File);
        }
        // When the package defines any DELETE_MANAGED_FILE actions, every journal entry about to
        // be removed must be listed among them; keys here use raw TargetRoot and RelativePath, not
        // SourceTargetKey. With no such actions nothing is restricted.
        var resetAllowList = _ctx.ResetActions.Groups.SelectMany(g => g.ResetActions)
            .Where(a => a.Action.Equals("DELETE_MANAGED_FILE", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.TargetRoot + "|" + a.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (resetAllowList.Count > 0)
        {
            var blocked = changedInstalledFiles.FirstOrDefault(
                f => !resetAllowList.Contains(f.TargetRoot + "|" + f.RelativePath));
            if (blocked != null)
                throw new InvalidDataException("Нет разрешённого reset-action для " + blocked.TargetRoot + ":" + blocked.RelativePath);
        }
        var stateDir = StateDirectory(gameRoot);
        var backupRoot = CacheDirectory(gameRoot);
        // Paths that will be written or removed: changed journal targets, new payload targets and
        // the targets of newly needed external files.
        var affectedTargets = changedInstalledFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath))
            .Concat(changedPayloadFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath)))
            .Concat(_ctx.ExternalRequirements.Requirements.Where(r => addedExternalIds.Contains(r.Id))
                .SelectMany(r => r.ArchiveFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.TargetPath))
                    .Concat(r.LooseFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.TargetPath)))))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With a user mod registry, BeginBaseUpdate is given the affected paths. Complete is
        // called only after the state is saved, and the outer finally disposes the snapshot either
        // way.
        var registrySnapshot = UserModStore.HasRegistry(gameRoot)
            ? new UserModStore(_ctx, gameRoot, profileRoot).BeginBaseUpdate(
                affectedTargets, null, false, null)
            : null;
        // The checks below run before the first deletion, so a failure among them leaves
        // everything untouched.
        try
        {
            // Проверяем готовность backup до удаления действующего варианта.
            foreach (var file in changedInstalledFiles)
            {
                var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
                // A variant file that was changed or removed on disk stops the switch instead of
                // being overwritten.
                if (!File.Exists(target) || !Hashing.Matches(target, file.InstalledHash))
                    throw new InvalidOperationException("Файл варианта изменён или отсутствует: " +
                        file.TargetRoot + ":" + file.RelativePath + ". Переключение остановлено без изменений.");
                // An entry that had an original needs its backup present, because removal copies
                // it back.
                if (file.HadOriginal && (file.BackupRelativePath == null ||
                    !File.Exists(SafePaths.UnderRoot(backupRoot, file.BackupRelativePath))))
                {
                    throw new FileNotFoundException("Не найдена резервная копия для " +
                                                    file.TargetRoot + ":" + file.RelativePath);
                }
            }
            // Plugin profile files must still hold what the client last wrote.
            foreach (var file in state.ProfileFiles)
            {
                var profilePath = Path.Combine(profileRoot, file.Name);
                if (!File.Exists(profilePath) || !Hashing.Matches(profilePath, file.InstalledHash))
                    throw new InvalidOperationException("Файл порядка плагинов изменён: " +
                        file.Name + ". Переключение остановлено без изменений.");
            }
            // Two random folders: one for extraction, one for copies of every affected file.
            var stagingRoot = Path.Combine(stateDir, $"switch-staging-{Guid.NewGuid():N}");
            var preservedAttempt = Path.Combine(stateDir, $"switch-snapshot-{Guid.NewGuid():N}");
            Directory.CreateDirectory(stagingRoot);
            Directory.CreateDirectory(preservedAttempt);
            // The snapshot list holds every affected target, both profile files and the state file
            // itself, each path once.
            var artifacts = changedInstalledFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath))
                .Concat(changedPayloadFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath)))
                .Concat(_ctx.ExternalRequirements.Requirements.Where(r => addedExternalIds.Contains(r.Id))
                    .SelectMany(r => r.ArchiveFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.TargetPath))
                        .Concat(r.LooseFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.TargetPath)))))
                .Concat(state.ProfileFiles.Select(p => Path.Combine(profileRoot, p.Name)))
                .Concat(new[] { StatePath(gameRoot) })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Each path gets a numbered slot such as 000003.bin plus a flag for whether it
            // existed, so the catch can tell a file to copy back from a new one to delete.
            var snapshot = artifacts.Select((path, index) => (path,
                    existed: File.Exists(path), backup: Path.Combine(preservedAttempt,
                        $"{index:D6}.bin"))).ToList();
            // Copies, not moves: the live files stay in place until the steps below change them.
            foreach (var item in snapshot.Where(s => s.existed))
                File.Copy(item.path, item.backup, true);
            try
            {
                // Удаляем только файлы, принадлежащие старому варианту. Изменённые
                // старые файлы остаются в preserved-слоте до успешного завершения.
                foreach (var file in changedInstalledFiles.AsEnumerable().Reverse())
                {
                    // Entries are undone newest first. Each target is deleted and, when it had an
                    // original, the backup is copied back, keeping the backup file; the entry then
                    // leaves the journal.
                    token.ThrowIfCancellationRequested();
                    var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
                    File.Delete(target);
                    if (file.HadOriginal && file.BackupRelativePath != null)
                    {
                        var original = SafePaths.UnderRoot(backupRoot, file.BackupRelativePath);
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Copy(original, target, true);
                    }
                    state.Files.Remove(file);
                    Log(state, "Вариант удалён: " + file.TargetRoot + ":" + file.RelativePath);
                }
                // Local counter with injection disabled; this operation has no failure-injection
                // parameter.
                var copyCount = 0;
                // Only requirements that became applicable are installed here.
                InstallExternal(gameRoot, externalArchives, stagingRoot, backupRoot, state,
                    selectedIds, token, ref copyCount, 0, addedExternalIds);
                // Release files are copied from their checked blobs, and CopyWithBackup checks the
                // hash of the copy again.
                foreach (var file in changedPayloadFiles.Where(f => f.ArchiveId == "release-cache"))
                {
                    token.ThrowIfCancellationRequested();
                    var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
                    state.Files.Add(CopyWithBackup(releaseStore!.Blob(file.Sha256), target, file.TargetRoot,
                        file.RelativePath, file.Sha256, file.Size, "release-cache", null, backupRoot));
                }
                // Archive files are extracted into per-archive staging with overwrite allowed,
                // then copied into place with verifyInstalledHash set to false.
                var winnerArchiveIds = changedPayloadFiles.Select(f => f.ArchiveId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var archive in _ctx.Package.Archives.Where(a => winnerArchiveIds.Contains(a.Id))
                    .OrderBy(a => a.Order))
                {
                    token.ThrowIfCancellationRequested();
                    var archivePath = _ctx.ResolvePackageFile(archive.File);
                    var archiveRoot = Path.Combine(stagingRoot, archive.Id);
                    try
                    {
                        _sevenZip.Extract(archivePath, archiveRoot,
                            changedPayloadFiles.Where(f => f.ArchiveId.Equals(archive.Id, StringComparison.OrdinalIgnoreCase))
                                .Select(f => f.RelativePath), overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidDataException("Не удалось распаковать архив " + archive.File + ": " + ex.Message, ex);
                    }
                    foreach (var file in changedPayloadFiles.Where(
                        f => f.ArchiveId.Equals(archive.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        var source = SafePaths.UnderRoot(archiveRoot, file.RelativePath);
                        var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
                        state.Files.Add(CopyWithBackup(source, target, file.TargetRoot, file.RelativePath,
                            file.Sha256, file.Size, archive.Id, null, backupRoot, verifyInstalledHash: false));
                        Log(state, "Вариант установлен: " + file.TargetRoot + ":" + file.RelativePath);
                    }
                    // Per-archive staging is removed right after its files are copied.
                    Directory.Delete(archiveRoot, true);
                }
                // File names of Data plugins from known archives that just left the install,
                // passed to UpdatePluginPlan together with the catalog names.
                var retiredManagedPlugins = changedInstalledFiles
                    .Where(f => f.InstalledByPack && f.ArchiveId != null &&
                                knownArchiveIds.Contains(f.ArchiveId) &&
                                f.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase))
                    .Select(f => Path.GetFileName(f.RelativePath))
                    .Where(PluginProfileSynchronizer.IsPluginName);
                // Rewrites both profile files and stores their new hashes in the journal.
                UpdatePluginPlan(profileRoot, Path.Combine(gameRoot, "Data"), plan, state, retiredManagedPlugins);
                state.SelectedComponents = selected.Select(c => c.Id).ToList();
                // Build id and version follow the package unless both versions parse and the
                // installed one is newer. Installed 1.2.0 with package 1.1.0 keeps 1.2.0, while a
                // version that fails to parse on either side takes the package values.
                if (!Version.TryParse(state.PackVersion, out var installedVersion) ||
                    !Version.TryParse(_ctx.Package.PackVersion, out var packageVersion) ||
                    packageVersion >= installedVersion)
                {
                    state.BuildId = _ctx.Package.BuildId;
                    state.PackVersion = _ctx.Package.PackVersion;
                }
                InstallSelectionPersistence.Save(state, selection);
                // The edition is set to AE, the only one Install accepts.
                state.SkyrimEdition = "AE";
                state.PluginPlan = plan.Id;
                state.ResolvedPluginPlan = plan;
                state.DetectedCreationClubPlugins = clubProfile.Detected;
                state.MissingCreationClubPlugins = clubProfile.Missing;
                LogCreationClubSelection(state, clubProfile, clubResolution, clubPayload, newWinners);
                // The same temp-then-move write as WriteStateFile, done inline.
                var attemptStatePath = StatePath(gameRoot) + $".{Guid.NewGuid():N}.tmp";
                File.WriteAllText(attemptStatePath, JsonSerializer.Serialize(state, JsonSupport.Options),
                    new System.Text.UTF8Encoding(false));
                File.Move(attemptStatePath, StatePath(gameRoot), true);
                registrySnapshot?.Complete();
                var result = new OperationResult { Operation = "apply-configuration", Success = true,
                    Messages = [
                        "Core не переустанавливался. Изменено файлов вариантов: " + changedPayloadTargets.Count + ".",
                        "Добавлено архивов вариантов: " + addedArchiveIds.Count + "; удалено: " + removedArchiveIds.Count + ".",
                        "Добавлено внешних runtime-компонентов: " + addedExternalIds.Count + ".",
                        "Удалено внешних runtime-компонентов: " + removedExternalIds.Count + ".",
                        "Применён план плагинов: " + plan.Id + "." ] };
                result.Messages.Add("SKYRIM_MODE: " + clubProfile.SkyrimMode);
                result.Messages.Add("CC_COMPONENTS_DETECTED: " + clubProfile.Detected.Count);
                result.Messages.Add("CC_COMPONENTS_SKIPPED: " + clubProfile.Missing.Count);
                result.Messages.Add("MISSING_MASTERS: " + clubResolution.MissingMasterErrors.Count);
                // A cache failure after the state is saved does not undo the switch; it only adds
                // a message.
                try
                {
                    var cacheSummary = new PackageCacheService(_ctx).MoveDisposableArchives(newArchiveIds, true);
                    result.Messages.AddRange(cacheSummary.Warnings);
                }
                catch (Exception ex)
                {
                    result.Messages.Add("Настройки применены. Не удалось полностью обновить кэш: " + ex.Message);
                }
                return result;
            }
            catch
            {
                // Every snapshot path is put back: existing ones are copied from their slots and
                // new ones deleted. This includes the state file, so the saved journal returns to
                // its earlier content.
                foreach (var item in snapshot)
                {
                    if (item.existed)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(item.path)!);
                        File.Copy(item.backup, item.path, true);
                    }
                    else if (File.Exists(item.path)) File.Delete(item.path);
                }
                throw;
            }
            finally
            {
                // Runs on success too, since the snapshot copies are not needed once the state is
                // saved.
                if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true);
                if (Directory.Exists(preservedAttempt)) Directory.Delete(preservedAttempt, true);
            }
        }
        finally
        {
            ((IDisposable?)registrySnapshot)?.Dispose();
        }
    }

    /// <summary>
    /// Installs the files of each applicable external requirement, optionally limited to given ids.
    /// Archive files are extracted into a per-requirement staging folder and checked before
    /// copying; loose files are found directly or inside an archive. Entries are journaled with a
    /// null archive id and the requirement id, so Repair has no payload archive to restore them
    /// from.
    /// </summary>
    private void InstallExternal(string gameRoot, string externalArchives, string stagingRoot,
        string backupRoot, InstallState state, ISet<string> selectedComponentIds,
        CancellationToken token, ref int copyCount, int injectFailureAfterCopies,
        ISet<string>? onlyRequirementIds = null, int? progressPercent = null)
    {
        foreach (var requirement in _ctx.ExternalRequirements.Requirements.Where(r =>
            (r.Required || r.AppliesToComponents.Any(selectedComponentIds.Contains)) &&
            (onlyRequirementIds == null || onlyRequirementIds.Contains(r.Id))))
        {
            token.ThrowIfCancellationRequested();
            var stage = DescribeExternalStage(requirement);
            // Reports only a stage name and the given percent, with zero counts.
            ReportProgress(stage, 0, 0, 0L, 0L, progressPercent);
            Log(state, stage);
            if (requirement.ArchiveFiles.Count > 0)
            {
                var archivePath = ResolveExternalArchive(externalArchives, requirement);
                // Staging subfolder per requirement id.
                var root = Path.Combine(stagingRoot, "external-" + requirement.Id);
                try
                {
                    _sevenZip.Extract(archivePath, root,
                        requirement.ArchiveFiles.Select(f => f.ArchivePath), overwrite: true);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(
                        "Не удалось распаковать внешний архив " + Path.GetFileName(archivePath) + ": " +
                        ex.Message, ex);
                }
                foreach (var file in requirement.ArchiveFiles)
                {
                    var source = SafePaths.UnderRoot(root, file.ArchivePath);
                    // The hash is checked on the extracted file, then CopyWithBackup checks the
                    // copy again.
                    if (!Hashing.Matches(source, file.Sha256)) throw new InvalidDataException("Не совпадает внешний файл: " + file.ArchivePath);
                    var target = ResolveTarget(gameRoot, "", file.TargetRoot, file.TargetPath);
                    state.Files.Add(CopyWithBackup(source, target, file.TargetRoot, file.TargetPath,
                        file.Sha256, file.Size, null, requirement.Id, backupRoot));
                    copyCount++;
                    if (injectFailureAfterCopies > 0 && copyCount >= injectFailureAfterCopies)
                        throw new IOException("Тестовая ошибка для проверки rollback");
                }
                // Per-requirement staging is deleted once all its copies succeed; on failure the
                // caller's finally removes the whole staging root.
                Directory.Delete(root, true);
            }
            foreach (var file in requirement.LooseFiles)
            {
                // A source found inside an archive lives in staging, so it is copied right away,
                // before any staging cleanup.
                var source = FindLooseSource(externalArchives, requirement, file, stagingRoot) ??
                    throw new FileNotFoundException("Не найден внешний файл: " + file.FileName);
                if (!Hashing.Matches(source, file.Sha256)) throw new InvalidDataException("SHA-256 внешнего файла не совпадает: " + file.FileName);
                var target = ResolveTarget(gameRoot, "", file.TargetRoot, file.TargetPath);
                state.Files.Add(CopyWithBackup(source, target, file.TargetRoot, file.TargetPath,
                    file.Sha256, file.Size, null, requirement.Id, backupRoot));
                copyCount++;
                if (injectFailureAfterCopies > 0 && copyCount >= injectFailureAfterCopies)
                    throw new IOException("Тестовая ошибка для проверки rollback");
            }
        }
    }

    /// <summary>
    /// Searches the given folder and then the package root, each recursively, for the first file
    /// whose name is accepted, ignoring case. The first root with a hit wins, and Distinct keeps
    /// the same folder from being scanned twice.
    /// </summary>
    private string? FindByName(string directory, IEnumerable<string> names)
    {
        var accepted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var roots = new[] { directory, _ctx.Root }
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            var found = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .FirstOrDefault(path => accepted.Contains(Path.GetFileName(path)));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// An empty or whitespace ExactSha256 accepts whatever file was found by name.
    /// </summary>
    internal string ResolveExternalArchive(string directory, ExternalRequirement requirement)
    {
        var found = FindByName(directory, requirement.AcceptedArchiveNames) ??
            throw new FileNotFoundException("Не найден необходимый внешний архив: " + requirement.DisplayName);
        if (!string.IsNullOrWhiteSpace(requirement.ExactSha256) &&
            !Hashing.Matches(found, requirement.ExactSha256))
        {
            throw new InvalidDataException(
                "Не совпадает SHA-256 внешнего архива: " + Path.GetFileName(found));
        }
        return found;
    }

    /// <summary>
    /// True when a file with an accepted name or the exact file name exists, or when an archive in
    /// the search roots has exactly one entry with that file name and all its entries pass
    /// IsSafeRelative. Two matching entries such as a/x.dll and b/x.dll do not count. No hash is
    /// checked here.
    /// </summary>
    private bool HasLooseSource(string directory, ExternalRequirement requirement,
        ExternalLooseFile file)
    {
        if (FindByName(directory, requirement.AcceptedFileNames.Concat([file.FileName])) != null)
            return true;
        var roots = new[] { directory, Path.Combine(_ctx.Root, "sources"),
            Path.Combine(_ctx.Root, "ExternalAcquisition") }
            .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
        var extensions = new HashSet<string>([".7z", ".zip", ".rar"], StringComparer.OrdinalIgnoreCase);
        foreach (var archivePath in roots.SelectMany(root => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                     .Where(path => extensions.Contains(Path.GetExtension(path)))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Archives that cannot be listed are skipped by the empty catch below.
                var entries = _sevenZip.ListEntries(archivePath);
                if (!entries.All(SafePaths.IsSafeRelative))
                    continue;
                if (entries.Count(entry => Path.GetFileName(entry).Equals(
                    file.FileName, StringComparison.OrdinalIgnoreCase)) == 1)
                {
                    return true;
                }
            }
            catch
            {
                // Неподходящий архив не должен блокировать другие пути;
                // установка отдельно проверит SHA-256.
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a path to the loose file: either a visible file found by exact name, not
    /// hash-checked here, or a copy extracted from the first archive that has exactly one matching
    /// entry with matching SHA-256. Extracted copies live in staging, and an extraction whose hash
    /// does not match is deleted before the next archive is tried.
    /// </summary>
    private string? FindLooseSource(string directory, ExternalRequirement requirement,
        ExternalLooseFile file, string stagingRoot)
    {
        // Only the exact file name is searched here, not the requirement's accepted names that
        // HasLooseSource also tries.
        var visibleFile = FindByName(directory, [file.FileName]);
        if (visibleFile != null) return visibleFile;
        var roots = new[] { directory, Path.Combine(_ctx.Root, "sources"),
            Path.Combine(_ctx.Root, "ExternalAcquisition") }
            .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
        var archives = roots.SelectMany(root => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            .Where(path => new HashSet<string>(
                [".7z", ".zip", ".rar"], StringComparer.OrdinalIgnoreCase).Contains(Path.GetExtension(path)))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var archivePath in archives)
        {
            IReadOnlyList<string> entries;
            // Listing errors skip the archive, but extraction errors below propagate.
            try { entries = _sevenZip.ListEntries(archivePath); }
            catch { continue; }
            if (entries.Any(entry => !SafePaths.IsSafeRelative(entry))) continue;
            var candidates = entries.Where(entry => Path.GetFileName(entry)
                .Equals(file.FileName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count != 1) continue;
            // A fresh folder per attempt keeps candidates from different archives apart.
            var outputRoot = Path.Combine(stagingRoot, $"external-loose-{requirement.Id}-{Guid.NewGuid():N}");
            _sevenZip.Extract(archivePath, outputRoot, candidates, overwrite: true);
            var candidate = SafePaths.UnderRoot(outputRoot, candidates[0]);
            if (Hashing.Matches(candidate, file.Sha256)) return candidate;
            Directory.Delete(outputRoot, true);
        }
        return null;
    }

    /// <summary>
    /// Places one file as a transaction: copy to a temporary file beside the target, check its hash
    /// when asked, move any existing target into the backup cache, then move the temporary file
    /// over the target. If that last move fails the backup is restored and the temporary file
    /// removed. The journal entry records the expected hash and size, not a fresh hash.
    /// </summary>
    private InstalledFileState CopyWithBackup(string source, string target, string targetRoot,
        string relative, string installedHash, long installedSize, string? archiveId,
        string? externalId, string backupRoot, bool verifyInstalledHash = true)
    {
        MachineSpecificFilePolicy.EnsureAllowed(targetRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The original's hash is taken before anything moves.
        var hadOriginal = File.Exists(target);
        var originalHash = hadOriginal ? Hashing.Sha256(target) : null;
        string? backup = null;
        // The temporary file sits in the target's folder, so the final move stays on one volume;
        // the leading dot and random part keep it from clashing with real files.
        var attempt = Path.Combine(Path.GetDirectoryName(target)!,
            $".{Path.GetFileName(target)}.solrotor-{Guid.NewGuid():N}.tmp");
        File.Copy(source, attempt, true);
        if (verifyInstalledHash && !Hashing.Matches(attempt, installedHash))
        {
            File.Delete(attempt);
            throw new InvalidDataException("Не прошла проверка транзакционного копирования: " + relative);
        }
        if (hadOriginal)
        {
            // Backup location by owner: Payload with the archive id, External with the requirement
            // id, otherwise Other with a random folder so no earlier backup is overwritten.
            var backupOwner = archiveId != null ? Path.Combine("Payload", archiveId)
                : externalId != null ? Path.Combine("External", externalId)
                : Path.Combine("Other", Guid.NewGuid().ToString("N"));
            var relativeBackup = Path.Combine(backupOwner, targetRoot, relative);
            var storedPath = CacheStorage.MoveFile(target, backupRoot, relativeBackup);
            backup = Path.GetRelativePath(backupRoot, storedPath);
        }
        try
        {
            File.Move(attempt, target, true);
        }
        catch
        {
            // Undoes the backup move so the target is not left empty.
            if (backup != null)
                CacheStorage.RestoreFile(SafePaths.UnderRoot(backupRoot, backup), target);
            if (File.Exists(attempt)) File.Delete(attempt);
            throw;
        }
        return new InstalledFileState
        {
            TargetRoot = targetRoot, RelativePath = relative, InstalledHash = installedHash,
            InstalledSize = installedSize, ArchiveId = archiveId, ExternalRequirementId = externalId,
            HadOriginal = hadOriginal, OriginalHash = originalHash, BackupRelativePath = backup,
            InstalledByPack = true
        };
    }

    /// <summary>
    /// For each INI merge, copies any existing target into the Ini backup folder, leaving the
    /// original to be merged in place, merges the values, then journals the hash and size read from
    /// disk afterwards. Entries have neither archive nor requirement id, so base verification
    /// counts them in the remainder and Repair reports them as needing their source.
    /// </summary>
    private void ApplyIniMerges(string gameRoot, string documentsRoot, string backupRoot, InstallState state)
    {
        foreach (var merge in _ctx.Package.IniMerges)
        {
            MachineSpecificFilePolicy.EnsureIniMergeAllowed(merge);
            var target = ResolveTarget(gameRoot, documentsRoot, merge.TargetKind, merge.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var hadOriginal = File.Exists(target);
            string? originalHash = null, backupRelative = null;
            if (hadOriginal)
            {
                originalHash = Hashing.Sha256(target);
                backupRelative = Path.Combine("Ini", merge.Id, merge.RelativePath);
                var backup = SafePaths.UnderRoot(backupRoot, backupRelative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(target, backup, true);
            }
            IniFiles.Merge(target, merge.Values);
            state.Files.Add(new InstalledFileState
            {
                TargetRoot = merge.TargetKind, RelativePath = merge.RelativePath,
                InstalledHash = Hashing.Sha256(target), InstalledSize = new FileInfo(target).Length,
                HadOriginal = hadOriginal, OriginalHash = originalHash, BackupRelativePath = backupRelative,
                InstalledByPack = true
            });
        }
    }

    /// <summary>
    /// Both profile files are recorded even when absent; HadOriginal false makes a later restore
    /// delete them instead of copying a backup. Existing ones are copied to Profile backups, then
    /// the plan is synchronized against the Data folder and the resulting hashes stored.
    /// </summary>
    private void WritePluginPlan(string profileRoot, string dataRoot, PluginPlan plan, string backupRoot, InstallState state)
    {
        Directory.CreateDirectory(profileRoot);
        foreach (var name in new[] { "plugins.txt", "loadorder.txt" })
        {
            var path = Path.Combine(profileRoot, name);
            var record = new ProfileFileState { Name = name, HadOriginal = File.Exists(path) };
            if (record.HadOriginal)
            {
                record.OriginalHash = Hashing.Sha256(path);
                record.BackupRelativePath = Path.Combine("Profile", name);
                var backup = SafePaths.UnderRoot(backupRoot, record.BackupRelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(path, backup, true);
            }
            state.ProfileFiles.Add(record);
        }
        // Catalog names go to the synchronizer along with the plan, and its messages go to the
        // journal log.
        PluginProfileSynchronizer.Synchronize(profileRoot, dataRoot, plan,
            _ctx.PluginPlans.Plugins.Select(plugin => plugin.Name), message => Log(state, message));
        foreach (var file in state.ProfileFiles.Where(file =>
            file.Name.Equals("plugins.txt", StringComparison.OrdinalIgnoreCase) ||
            file.Name.Equals("loadorder.txt", StringComparison.OrdinalIgnoreCase)))
        {
            file.InstalledHash = Hashing.Sha256(Path.Combine(profileRoot, file.Name));
        }
    }

    /// <summary>
    /// Used by ApplyConfiguration and Repair, where the journal already holds profile records. It
    /// synchronizes first, then refreshes or creates one record per profile file; a created record
    /// has no original, so a later restore would delete that file.
    /// </summary>
    private void UpdatePluginPlan(string profileRoot, string dataRoot, PluginPlan plan,
        InstallState state, IEnumerable<string>? retiredManagedPlugins = null)
    {
        Directory.CreateDirectory(profileRoot);
        PluginProfileSynchronizer.Synchronize(profileRoot, dataRoot, plan,
            _ctx.PluginPlans.Plugins.Select(plugin => plugin.Name)
                .Concat(retiredManagedPlugins ?? []), message => Log(state, message));
        foreach (var name in new[] { "plugins.txt", "loadorder.txt" })
        {
            var path = Path.Combine(profileRoot, name);
            var breadcrumb = state.ProfileFiles.FirstOrDefault(
                file => file.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (breadcrumb == null)
            {
                breadcrumb = new ProfileFileState { Name = name, HadOriginal = false };
                state.ProfileFiles.Add(breadcrumb);
            }
            // Hash of the file as the synchronizer left it.
            breadcrumb.InstalledHash = Hashing.Sha256(path);
        }
    }

    /// <summary>
    /// The verify entry points below only move their synchronous counterparts onto the thread pool.
    /// </summary>
    public async Task<OperationResult> VerifyAsync(string gameRoot, string documentsMyGamesRoot, string profileRoot,
        CancellationToken cancellationToken = default) =>
        await Task.Run(() => Verify(gameRoot, documentsMyGamesRoot, profileRoot, cancellationToken), cancellationToken);

    public async Task<OperationResult> VerifyBaseBuildAsync(string gameRoot,
        string documentsMyGamesRoot, CancellationToken cancellationToken = default) =>
        await Task.Run(() => VerifyBaseBuild(gameRoot, documentsMyGamesRoot,
            cancellationToken), cancellationToken);

    public async Task<OperationResult> CriticalVerifyAsync(string gameRoot,
        string documentsMyGamesRoot, string profileRoot,
        CancellationToken cancellationToken = default) =>
        await Task.Run(() => CriticalVerify(gameRoot, documentsMyGamesRoot, profileRoot,
            cancellationToken), cancellationToken);

    public async Task<OperationResult> FullVerifyAllAsync(string gameRoot,
        string documentsMyGamesRoot, string profileRoot,
        CancellationToken cancellationToken = default) =>
        await Task.Run(() => FullVerifyAll(gameRoot, documentsMyGamesRoot,
            profileRoot, cancellationToken), cancellationToken);

    /// <summary>
    /// The package check runs first, and an exception there is recorded as a change instead of
    /// stopping the run. Installed files are checked only when a state file exists. The combined
    /// result is always written to the state folder, replacing the previous run's file.
    /// </summary>
    private OperationResult FullVerifyAll(string gameRoot, string documentsRoot,
        string profileRoot, CancellationToken token)
    {
        var result = new OperationResult { Operation = "verify-full", Success = true };
        try
        {
            var packageResult = VerifyPackage(_ctx);
            result.Messages.AddRange(packageResult.Messages);
            result.Missing.AddRange(packageResult.Missing);
            result.Changed.AddRange(packageResult.Changed);
            result.Success &= packageResult.Success;
        }
        catch (Exception ex)
        {
            result.Changed.Add("Полная проверка payload остановлена: " + ex.Message);
            result.Success = false;
        }
        if (File.Exists(StatePath(gameRoot)))
        {
            var installedResult = Verify(gameRoot, documentsRoot, profileRoot, token);
            result.Messages.AddRange(installedResult.Messages);
            result.Missing.AddRange(installedResult.Missing);
            result.Changed.AddRange(installedResult.Changed);
            result.Success &= installedResult.Success;
        }
        Directory.CreateDirectory(StateDirectory(gameRoot));
        File.WriteAllText(FullVerifyResultPath(gameRoot),
            JsonSerializer.Serialize(result, JsonSupport.Options),
            new System.Text.UTF8Encoding(false));
        return result;
    }

    private string FullVerifyResultPath(string gameRoot) => Path.Combine(
        StateDirectory(gameRoot), "full-verify-result.json");

    /// <summary>
    /// Checks each final journal entry against disk. A Data file overridden by a registered user
    /// mod with no override hash is expected to be gone, so its presence counts as changed; with an
    /// override hash, that hash is expected instead of the installed one. Profile files, registered
    /// mod files and plan masters follow.
    /// </summary>
    private OperationResult Verify(string gameRoot, string documentsRoot, string profileRoot, CancellationToken token)
    {
        var state = LoadState(gameRoot);
        var result = new OperationResult { Operation = "verify-full-installed", Success = true };
        var registeredMods = UserModStore.HasRegistry(gameRoot)
            ? new UserModStore(_ctx, gameRoot, profileRoot) : null;
        foreach (var file in FinalInstalledFiles(state))
        {
            token.ThrowIfCancellationRequested();
            var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
            if (file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                registeredMods?.IsOverridden(file.RelativePath) == true &&
                registeredMods.OverrideHash(file.RelativePath) == null)
            {
                if (File.Exists(target))
                {
                    result.Changed.Add(file.TargetRoot + ":" + file.RelativePath);
                    result.Success = false;
                }
                continue;
            }
            if (!File.Exists(target))
            {
                result.Missing.Add(file.TargetRoot + ":" + file.RelativePath);
                result.Success = false;
            }
            else
            {
                // The ?? applies only to Data files; other roots always use the installed hash.
                var expectedHash = file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                    ? registeredMods?.OverrideHash(file.RelativePath) ?? file.InstalledHash
                    : file.InstalledHash;
                if (!Hashing.Matches(target, expectedHash))
                {
                    result.Changed.Add(file.TargetRoot + ":" + file.RelativePath);
                    result.Success = false;
                }
            }
        }
        foreach (var profile in state.ProfileFiles)
        {
            var path = Path.Combine(profileRoot, profile.Name);
            if (!File.Exists(path)) { result.Missing.Add("Профиль:" + profile.Name); result.Success = false; }
            else if (!Hashing.Matches(path, profile.InstalledHash)) { result.Changed.Add("Профиль:" + profile.Name); result.Success = false; }
        }
        if (registeredMods != null)
        {
            var modIssues = registeredMods.VerifyFiles();
            result.Changed.AddRange(modIssues);
            result.Success &= modIssues.Count == 0;
        }
        VerifyActivePlanMasters(gameRoot, state, result, token);
        return result;
    }

    /// <summary>
    /// Checks only files of the original build: entries with a non-update archive id and no
    /// requirement id, skipping Data files that registered mods override. Other entries are only
    /// counted for the messages, and progress goes from 0 to 100 by file index.
    /// </summary>
    private OperationResult VerifyBaseBuild(string gameRoot, string documentsRoot,
        CancellationToken token)
    {
        var state = LoadState(gameRoot);
        var result = new OperationResult { Operation = "verify-base-installed", Success = true };
        var finalFiles = FinalInstalledFiles(state).ToList();
        // Only IsOverridden is queried on this store.
        var registeredMods = UserModStore.HasRegistry(gameRoot)
            ? new UserModStore(_ctx, gameRoot, Path.Combine(gameRoot, ".unused-profile")) : null;
        var overriddenCount = finalFiles.Count(file =>
            file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
            (registeredMods?.IsOverridden(file.RelativePath) ?? false));
        var baseFiles = finalFiles.Where(IsBasePayloadFile)
            .Where(file => !file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) ||
                registeredMods?.IsOverridden(file.RelativePath) != true).ToList();
        result.Messages.Add("Учтены зарегистрированные пользовательские переопределения: " +
            overriddenCount);
        var updates = finalFiles.Count(IsUpdateFile);
        var independentPatches = finalFiles.Count(file => !IsUpdateFile(file) &&
            !string.IsNullOrWhiteSpace(file.ExternalRequirementId));
        // The remainder: entries with neither archive nor requirement id, such as INI merges, plus
        // base files skipped because a registered mod overrides them.
        var externalRuntime = finalFiles.Count - baseFiles.Count - updates - independentPatches;
        var basePayloadTotal = baseFiles.Sum(file => Math.Max(0L, file.InstalledSize));
        var processedPayloadBytes = 0L;
        // A journal without any base entry fails, even if every listed file is fine.
        if (!finalFiles.Any(IsBasePayloadFile))
        {
            result.Missing.Add("В install-state не найден список файлов исходной сборки Solrotor Extended.");
            result.Success = false;
        }
        for (var index = 0; index < baseFiles.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var file = baseFiles[index];
            // Percent by index: file 50 of 200 reports 50 × 100 / 200 = 25.
            var percent = baseFiles.Count == 0 ? 100 : index * 100 / baseFiles.Count;
            ReportProgress("Проверка файлов исходной сборки Solrotor Extended",
                index, baseFiles.Count, processedPayloadBytes, basePayloadTotal, percent);
            var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
            // Missing first, then size, then hash; a wrong length fails without the file being
            // hashed.
            if (!File.Exists(target))
            {
                result.Missing.Add(file.TargetRoot + ":" + file.RelativePath);
                result.Success = false;
            }
            else if (new FileInfo(target).Length != file.InstalledSize ||
                     !Hashing.Matches(target, file.InstalledHash))
            {
                result.Changed.Add(file.TargetRoot + ":" + file.RelativePath);
                result.Success = false;
            }
            processedPayloadBytes += Math.Max(0L, file.InstalledSize);
        }
        ReportProgress("Проверка исходной сборки Solrotor Extended завершена", baseFiles.Count, baseFiles.Count,
            basePayloadTotal, basePayloadTotal, 100);
        result.Messages.Add($"Проверены файлы исходной сборки: {baseFiles.Count:N0}.");
        result.Messages.Add($"Не проверялись файлы обновлений и модов: {updates:N0}.");
        result.Messages.Add($"Не проверялись отдельно догруженные файлы: {independentPatches:N0}.");
        if (externalRuntime > 0)
        {
            result.Messages.Add($"Не проверялись создаваемые клиентом файлы и настройки: {externalRuntime:N0}.");
        }
        return result;
    }

    /// <summary>
    /// A base build file has an archive id that is not an update, and no external requirement.
    /// </summary>
    private static bool IsBasePayloadFile(InstalledFileState file) =>
        !string.IsNullOrWhiteSpace(file.ArchiveId) && !IsUpdateFile(file) &&
        string.IsNullOrWhiteSpace(file.ExternalRequirementId);

    /// <summary>
    /// Update entries are those whose archive id starts with update:, ignoring case.
    /// </summary>
    private static bool IsUpdateFile(InstalledFileState file) =>
        file.ArchiveId?.StartsWith("update:", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Quick post-install check, run by Install and also callable alone. It reads the state from
    /// disk and compares its pack and build ids with the package. It then checks that files exist,
    /// without hashing them: two fixed executables, every payload DLL, every external file, every
    /// file of option components and every active plugin, followed by the profile files and plan
    /// masters.
    /// </summary>
    private OperationResult CriticalVerify(string gameRoot, string documentsRoot, string profileRoot,
        CancellationToken token)
    {
        var result = new OperationResult { Operation = "verify-critical", Success = true };
        InstallState state;
        // A missing or unreadable state file ends the check at once with a single missing item.
        try { state = LoadState(gameRoot); }
        catch (Exception ex) { result.Missing.Add("installation state: " + ex.Message); result.Success = false; return result; }
        if (!state.PackId.Equals(_ctx.Package.PackId, StringComparison.OrdinalIgnoreCase) ||
            !state.BuildId.Equals(_ctx.Package.BuildId, StringComparison.OrdinalIgnoreCase))
        { result.Changed.Add("installation state не соответствует текущему пакету"); result.Success = false; }
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each label is reported once, however many checks hit it, and the token is polled on
        // every call.
        void Missing(string label, string path)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(path) && reported.Add(label)) { result.Missing.Add(label); result.Success = false; }
        }
        Missing("SkyrimSE.exe", Path.Combine(gameRoot, "SkyrimSE.exe"));
        Missing("skse64_loader.exe", Path.Combine(gameRoot, "skse64_loader.exe"));
        var selectedIds = state.SelectedComponents.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedComponents = _ctx.Package.Components.Where(c => selectedIds.Contains(c.Id)).ToList();
        // SE journals are checked as if no club plugins exist; otherwise the folder is scanned
        // now, so club content added after install can change what counts as required.
        var criticalClubProfile = state.SkyrimEdition.Equals("SE", StringComparison.OrdinalIgnoreCase)
            ? CreationClubService.Simulate(_ctx, [])
            : CreationClubService.Detect(_ctx, gameRoot);
        var criticalEffectiveFiles = CreationClubService.FilterPayload(
            _ctx, ResolvePayloadWinners(selectedComponents), criticalClubProfile).Included;
        // Payload is recomputed from the stored component ids, so the check follows the current
        // package manifest rather than the journal's file list.
        foreach (var df in criticalEffectiveFiles.Where(f => Path.GetExtension(f.RelativePath).Equals(".dll", StringComparison.OrdinalIgnoreCase)))
            Missing(df.TargetRoot + ":" + df.RelativePath, ResolveTarget(gameRoot, documentsRoot, df.TargetRoot, df.RelativePath));
        foreach (var df in FinalInstalledFiles(state).Where(f => f.ExternalRequirementId != null))
            Missing(df.TargetRoot + ":" + df.RelativePath, ResolveTarget(gameRoot, documentsRoot, df.TargetRoot, df.RelativePath));
        // Component ids reachable from any option page, through group choices or combinations;
        // every effective file of those components must exist.
        var optionComponentIds = _ctx.UserOptions.Pages.SelectMany(page => page.EffectiveGroups()).SelectMany(group => group.Choices).SelectMany(choice => choice.ComponentIds).Concat(_ctx.UserOptions.Pages.SelectMany(page => page.Combinations).SelectMany(combination => combination.ComponentIds)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var df in criticalEffectiveFiles.Where(f => optionComponentIds.Contains(f.ComponentId)))
            Missing(df.TargetRoot + ":" + df.RelativePath, ResolveTarget(gameRoot, documentsRoot, df.TargetRoot, df.RelativePath));
        // The resolved plan saved in the journal is preferred; otherwise the plan is looked up by
        // id, and when neither exists the check stops here.
        var activePlan = state.ResolvedPluginPlan ?? _ctx.PluginPlans.Plans.FirstOrDefault(p => p.Id.Equals(state.PluginPlan, StringComparison.OrdinalIgnoreCase));
        if (activePlan == null) { result.Missing.Add("Активный план плагинов не найден: " + state.PluginPlan); result.Success = false; return result; }
        foreach (var plugin in activePlan.OrderedEnabled) Missing("Active plugin: " + plugin,
            SafePaths.UnderRoot(Path.Combine(gameRoot, "Data"), plugin));
        // Profile files must agree with the plan and the Data folder as PluginProfileSynchronizer
        // sees them.
        foreach (var issue in PluginProfileSynchronizer.Verify(profileRoot, Path.Combine(gameRoot, "Data"), activePlan))
        { result.Changed.Add(issue); result.Success = false; }
        VerifyActivePlanMasters(gameRoot, state, result, token);
        return result;
    }

    /// <summary>
    /// With a user mod registry, each enabled plugin present in Data has its header masters read,
    /// and every master must be both enabled and present; header read errors become changes. Then
    /// every master the catalog lists for an enabled plugin must exist in Data, checked in sorted
    /// order so the output is stable.
    /// </summary>
    private void VerifyActivePlanMasters(string gameRoot, InstallState state, OperationResult result,
        CancellationToken token)
    {
        var activePlan = state.ResolvedPluginPlan ?? _ctx.PluginPlans.Plans.FirstOrDefault(
            plan => plan.Id.Equals(state.PluginPlan, StringComparison.OrdinalIgnoreCase));
        if (activePlan == null)
        {
            result.Missing.Add("Активный план плагинов не найден: " + state.PluginPlan);
            result.Success = false;
            return;
        }
        var enabled = new HashSet<string>(activePlan.OrderedEnabled, StringComparer.OrdinalIgnoreCase);
        var dataRoot = Path.Combine(gameRoot, "Data");
        if (UserModStore.HasRegistry(gameRoot))
        {
            foreach (var pluginName in enabled)
            {
                var installedPlugin = SafePaths.UnderRoot(dataRoot, pluginName);
                if (!File.Exists(installedPlugin)) continue;
                try
                {
                    foreach (var master in ModPluginHeader.Read(installedPlugin).Masters)
                    {
                        if (!enabled.Contains(master) ||
                            !File.Exists(SafePaths.UnderRoot(dataRoot, master)))
                        {
                            result.Missing.Add("Неактивный или отсутствующий master: " +
                                pluginName + " → " + master);
                            result.Success = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.Changed.Add(ex.Message);
                    result.Success = false;
                }
            }
        }
        // Catalog masters only need to exist here, not to be enabled.
        var masters = _ctx.PluginPlans.Plugins.Where(plugin => enabled.Contains(plugin.Name)).SelectMany(plugin => plugin.Masters).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var master in masters.OrderBy(master => master, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(SafePaths.UnderRoot(dataRoot, master)))
            {
                result.Missing.Add("Отсутствует master: " + master);
                result.Success = false;
            }
        }
    }

    /// <summary>
    /// Thread-pool wrapper for Repair.
    /// </summary>
    public async Task<OperationResult> RepairAsync(string gameRoot, string externalArchives,
        string documentsMyGamesRoot, string profileRoot, bool replaceChanged = false,
        CancellationToken cancellationToken = default) =>
        await Task.Run(() => Repair(gameRoot, externalArchives, documentsMyGamesRoot, profileRoot,
            replaceChanged, cancellationToken), cancellationToken);

    /// <summary>
    /// Restores missing files, and changed ones when replaceChanged is set, from their package
    /// archives. Classification runs first and throws on an entry with no manifest record before
    /// any archive is extracted. Extraction goes to a temporary folder, and each file is checked
    /// twice before moving into place; the replaced file is not backed up. Profile files are then
    /// resynchronized and the journal saved.
    /// </summary>
    private OperationResult Repair(string gameRoot, string externalArchives, string documentsRoot,
        string profileRoot, bool replaceChanged, CancellationToken token)
    {
        var state = LoadState(gameRoot);
        var result = new OperationResult { Operation = "repair", Success = true };
        // Manifest keyed by archive, target root and raw relative path; a duplicate key in the
        // manifest makes ToDictionary throw.
        var payloadByTarget = _ctx.Files.ToDictionary(f => $"{f.ArchiveId}|{f.TargetRoot}|{f.RelativePath}", StringComparer.OrdinalIgnoreCase);
        var groups = new Dictionary<string, List<(InstalledFileState installed, PayloadFileRecord payload)>>(StringComparer.OrdinalIgnoreCase);
        // Opened only when a user mod registry exists; used for override checks and for restoring
        // tracked base files.
        var releaseStore = UserModStore.HasRegistry(gameRoot)
            ? new UserModStore(_ctx, gameRoot, profileRoot) : null;
        foreach (var installed in FinalInstalledFiles(state))
        {
            token.ThrowIfCancellationRequested();
            // Data files overridden by a registered user mod are left as they are.
            if (installed.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                releaseStore?.IsOverridden(installed.RelativePath) == true)
            {
                result.Messages.Add("Пользовательский вариант сохранён: " + installed.RelativePath);
                continue;
            }
            var target = ResolveTarget(gameRoot, documentsRoot, installed.TargetRoot, installed.RelativePath);
            var missing = !File.Exists(target);
            var changed = !missing && !Hashing.Matches(target, installed.InstalledHash);
            if (!missing && !changed) continue;
            // Without replaceChanged, a modified file is reported and kept.
            if (changed && !replaceChanged)
            {
                result.Changed.Add("Изменённый файл сохранён: " + installed.TargetRoot + ":" + installed.RelativePath);
                continue;
            }
            // The registry gets the first chance to restore a tracked base file; the archive path
            // runs only when it returns false.
            if (installed.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                releaseStore?.RestoreTrackedBase(installed.RelativePath,
                    installed.InstalledHash) == true)
            {
                result.Messages.Add("Восстановлен обновлённый ресурс: " +
                    installed.RelativePath);
                continue;
            }
            // No archive id means an INI merge or external file, which has no payload source to
            // restore from.
            if (installed.ArchiveId == null)
            {
                result.Missing.Add("Внешний/объединённый файл требует восстановления из источника: " + installed.TargetRoot + ":" + installed.RelativePath);
                result.Success = false; continue;
            }
            if (!payloadByTarget.TryGetValue($"{installed.ArchiveId}|{installed.TargetRoot}|{installed.RelativePath}", out var payload))
                throw new InvalidDataException("Нет payload-записи для " + installed.RelativePath);
            // Grouped by archive so each archive is extracted once.
            if (!groups.TryGetValue(installed.ArchiveId!, out var list)) groups[installed.ArchiveId!] = list = [];
            list.Add((installed, payload));
        }
        var temp = Path.Combine(StateDirectory(gameRoot), $"repair-{Guid.NewGuid():N}");
        try
        {
            foreach (var group in groups)
            {
                // First throws when a journal archive id is not in the package; groups handled
                // before it stay restored.
                var archive = _ctx.Package.Archives.First(a => a.Id.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
                var archivePath = _ctx.ResolvePackageFile(archive.File);
                var extractRoot = Path.Combine(temp, archive.Id);
                try
                {
                    _sevenZip.Extract(archivePath, extractRoot,
                        group.Value.Select(x => x.payload.RelativePath), overwrite: true);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException("Не удалось распаковать архив восстановления " +
                        archive.File + ": " + ex.Message, ex);
                }
                foreach (var item in group.Value)
                {
                    var source = SafePaths.UnderRoot(extractRoot, item.payload.RelativePath);
                    if (!Hashing.Matches(source, item.payload.Sha256))
                        throw new InvalidDataException("Не совпадает источник восстановления: " + item.payload.RelativePath);
                    var target = ResolveTarget(gameRoot, documentsRoot, item.payload.TargetRoot, item.payload.RelativePath);
                    // A temporary copy beside the target is checked again after copying, then
                    // moved over it.
                    var attempt = target + $".solrotor-repair-{Guid.NewGuid():N}.tmp";
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(source, attempt, true);
                    if (!Hashing.Matches(attempt, item.payload.Sha256))
                        throw new IOException("Не удалось проверить восстановленную копию: " + item.payload.RelativePath);
                    File.Move(attempt, target, true);
                    result.Messages.Add("Восстановлен " + item.payload.TargetRoot + ":" + item.payload.RelativePath);
                }
            }
            var activePlan = state.ResolvedPluginPlan ??
                _ctx.PluginPlans.Plans.FirstOrDefault(plan => plan.Id.Equals(
                    state.PluginPlan, StringComparison.OrdinalIgnoreCase));
            if (activePlan == null)
            {
                result.Missing.Add("Repair: активный план плагинов не найден: " + state.PluginPlan);
                result.Success = false;
            }
            else
            {
                try
                {
                    UpdatePluginPlan(profileRoot, Path.Combine(gameRoot, "Data"), activePlan, state);
                    result.Messages.Add("Repair: plugins.txt/loadorder.txt синхронизированы, активность и дубли проверены.");
                }
                catch (InvalidDataException ex)
                {
                    result.Changed.Add("Repair плагинов: " + ex.Message);
                    result.Success = false;
                }
            }
            // Saved because UpdatePluginPlan refreshed the profile hashes.
            WriteStateFile(StatePath(gameRoot), state);
            return result;
        }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
    }

    /// <summary>
    /// Thread-pool wrapper for Uninstall.
    /// </summary>
    public async Task<OperationResult> UninstallAsync(string gameRoot, string documentsMyGamesRoot,
        string profileRoot, bool skipProcessCheck = false,
        CancellationToken cancellationToken = default) =>
        await Task.Run(() => Uninstall(gameRoot, documentsMyGamesRoot, profileRoot, skipProcessCheck, cancellationToken), cancellationToken);

    // Удаление запрещено говорить «уже удалено» по отсутствию одного install-state.
    // Явный выбор папки и marker установки обязаны совпадать; иначе остальные
    // файлы гарантированно считались бы внешними. Неверный выбор останавливает
    // процесс до первого изменения файловой системы.
    private OperationResult Uninstall(string gameRoot, string documentsRoot, string profileRoot,
        bool skipProcessCheck, CancellationToken token)
    {
        // Order: process check, state load from the normalized root, target policy, root match,
        // then deletion: Data is emptied, journaled non-Data files are removed newest first,
        // profile files are deleted, client folders are removed and a report is written. Backups
        // in the cache are not restored.
        var blockers = skipProcessCheck ? []
            : CompatibilityService.RunningBlockers();
        if (blockers.Count > 0)
            throw new InvalidOperationException("Перед удалением закройте активные процессы: " + string.Join(", ", blockers));
        // Normalized to a full path without a trailing separator, so a path with and without the
        // final backslash compares equal.
        var normalizedGameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        var state = LoadState(normalizedGameRoot);
        UninstallTargetPolicy.Validate(
            normalizedGameRoot, state, _ctx.Package.PackId);
        // A journal that records a different game root stops the run before anything is deleted; a
        // blank GameRoot skips this check.
        if (!string.IsNullOrWhiteSpace(state.GameRoot) &&
            !Path.TrimEndingDirectorySeparator(Path.GetFullPath(state.GameRoot))
                .Equals(normalizedGameRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Install-state относится к другой папке Skyrim; полная очистка остановлена.");
        var stateDirectory = StateDirectory(normalizedGameRoot);
        var dataDirectory = SafePaths.UnderRoot(normalizedGameRoot, "Data");
        var result = new OperationResult { Operation = "uninstall", Success = true };
        // Data entries are skipped because the whole Data folder is emptied first.
        var reversed = state.Files.Where(file =>
            !file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)).Reverse().ToList();
        // totalBytes is only reported; the percent comes from steps. With 10 non-Data files there
        // are 14 steps, and after emptying Data the percent is 1 × 100 / 14 = 7.
        var totalBytes = state.Files.Sum(file => Math.Max(0L, file.InstalledSize));
        var totalSteps = reversed.Count + 4;
        var completedSteps = 0;
        ReportProgress("Удаление — полная очистка Skyrim\\Data", completedSteps, totalSteps,
            0L, totalBytes, completedSteps * 100 / totalSteps);

        // Пользовательский порядок плагинов и чужие моды лежат только в
        // Skyrim\Data. Полная папка Data выпускается пустой.
        if (Directory.Exists(dataDirectory))
            DeleteDirectoryTreeNoFollow(dataDirectory, deleteRoot: false);
        else Directory.CreateDirectory(dataDirectory);
        result.Messages.Add("Папка Skyrim\\Data полностью очищена и оставлена пустой.");
        completedSteps++;

        // After each deletion, or when the file was already gone, empty parent folders are pruned
        // up to the file's root.
        foreach (var file in reversed)
        {
            token.ThrowIfCancellationRequested();
            ReportProgress("Удаление — очистка файлов сборки вне Data", completedSteps, totalSteps,
                0L, totalBytes, completedSteps * 100 / totalSteps);
            var target = ResolveTarget(normalizedGameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
            if (File.Exists(target))
            {
                // Normal attributes clear read-only, so Delete does not fail on it.
                File.SetAttributes(target, FileAttributes.Normal);
                File.Delete(target);
            }
            if (!File.Exists(target))
            {
                // GameRoot entries are pruned up to the game root; all other roots are pruned up
                // to the documents root.
                var boundary = file.TargetRoot.Equals("GameRoot", StringComparison.OrdinalIgnoreCase)
                    ? normalizedGameRoot : documentsRoot;
                PruneEmptyParents(Path.GetDirectoryName(target), boundary);
            }
            completedSteps++;
        }
        ReportProgress("Удаление — очистка списка плагинов", completedSteps, totalSteps,
            0L, totalBytes, completedSteps * 100 / totalSteps);
        // Both profile files are deleted whether or not they existed before the install.
        foreach (var profileName in new[] { "plugins.txt", "loadorder.txt" })
        {
            var profilePath = Path.Combine(profileRoot, profileName);
            if (File.Exists(profilePath))
            {
                File.SetAttributes(profilePath, FileAttributes.Normal);
                File.Delete(profilePath);
            }
        }
        completedSteps++;
        ReportProgress("Удаление — очистка служебных файлов клиента", completedSteps, totalSteps,
            0L, totalBytes, completedSteps * 100 / totalSteps);

        // The reports folder is removed with its root; the state folder is emptied, then the
        // client folder that contains it is removed whole.
        var gameReportsDirectory = Path.Combine(normalizedGameRoot, ".solrotor-client-reports");
        if (Directory.Exists(gameReportsDirectory))
            DeleteDirectoryTreeNoFollow(gameReportsDirectory, deleteRoot: true);
        if (Directory.Exists(stateDirectory))
            DeleteDirectoryTreeNoFollow(stateDirectory, deleteRoot: false);
        var clientDirectory = Path.Combine(normalizedGameRoot, ".solrotor-client");
        if (Directory.Exists(clientDirectory))
            DeleteDirectoryTreeNoFollow(clientDirectory, deleteRoot: true);
        completedSteps++;
        try
        {
            // The report is named by UTC time to the second and written to local application data,
            // outside the game folder.
            var reportsDirectory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Solrotor Client", "Reports");
            Directory.CreateDirectory(reportsDirectory);
            File.WriteAllText(Path.Combine(reportsDirectory,
                $"uninstall-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json"),
                JsonSerializer.Serialize(result, JsonSupport.Options), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Полностью очищенная папка игры не должна получать ложный статус
            // ошибки только из-за того, что LocalAppData недоступен.
            result.Messages.Add("Сборка удалена полностью; локальный диагностический отчёт записать не удалось: " + ex.Message);
            _log?.Invoke("Не удалось сохранить локальный отчёт удаления: " + ex.Message);
        }
        ReportProgress("Удаление завершено — Data пуста", totalSteps, totalSteps, totalBytes, totalBytes, 100);
        _log?.Invoke("Удаление завершено: Data полностью очищена; отслеживаемые файлы GameRoot/Documents и служебные данные клиента удалены.");
        return result;
    }

    // Удаляем только пустые папки, ограниченные корнем выбранной категории,
    // и никогда не поднимаемся выше.
    private static void PruneEmptyParents(string? startDirectory, string? boundaryRoot)
    {
        // A blank start or boundary does nothing.
        if (string.IsNullOrWhiteSpace(startDirectory) || string.IsNullOrWhiteSpace(boundaryRoot)) return;
        var boundary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(boundaryRoot));
        var boundaryWithSeparator = boundary + Path.DirectorySeparatorChar;
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(startDirectory));
        // Deletes upward while the folder is strictly inside the boundary, exists and is empty.
        // Starting at Docs\A\B with boundary Docs, B is deleted if empty, then A if empty, and the
        // loop stops at Docs or at the first folder that has entries.
        while (!directory.Equals(boundary, StringComparison.OrdinalIgnoreCase) &&
               directory.StartsWith(boundaryWithSeparator, StringComparison.OrdinalIgnoreCase) &&
               Directory.Exists(directory) &&
               !Directory.EnumerateFileSystemEntries(directory).Any())
        {
            Directory.Delete(directory);
            var parent = Path.GetDirectoryName(directory);
            if (string.IsNullOrWhiteSpace(parent)) break;
            directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        }
    }

    // FileSystemInfo.Delete сам не рекурсивен. Обход агрегирует вложенные файлы
    // и точки повторной обработки без перехода по ним, затем выполняет удаление.
    private static void DeleteDirectoryTreeNoFollow(string root, bool deleteRoot)
    {
        // Reparse points are deleted as links with a non-recursive Delete, so the content they
        // point to is never entered. Ordinary subfolders recurse, and files get Normal attributes
        // first so read-only ones can be deleted.
        var info = new DirectoryInfo(Path.GetFullPath(root));
        if (!info.Exists) return;
        // A root that is itself a link is removed only when deleteRoot is set; its target is not
        // enumerated.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            if (deleteRoot) info.Delete(false);
            return;
        }
        foreach (var child in info.EnumerateFileSystemInfos())
        {
            if ((child.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                if (child is DirectoryInfo childDirectory) childDirectory.Delete(false);
                else { child.Attributes = FileAttributes.Normal; child.Delete(); }
                continue;
            }
            if (child is DirectoryInfo directory) DeleteDirectoryTreeNoFollow(directory.FullName, true);
            else { child.Attributes = FileAttributes.Normal; child.Delete(); }
        }
        if (deleteRoot)
        {
            info.Attributes = FileAttributes.Normal;
            info.Delete(false);
        }
    }

    /// <summary>
    /// Undoes both profile files in reverse order. A file whose hash no longer matches what was
    /// installed is copied into the preserved folder before deletion; the file is then deleted and,
    /// when it had an original, the backup copied back. A missing backup is recorded and marks the
    /// result failed.
    /// </summary>
    private static void RestoreProfileFiles(string profileRoot, string backupRoot, string preservedRoot,
        InstallState state, OperationResult result)
    {
        foreach (var profile in state.ProfileFiles.AsEnumerable().Reverse())
        {
            var target = Path.Combine(profileRoot, profile.Name);
            if (File.Exists(target) && !Hashing.Matches(target, profile.InstalledHash))
            {
                var preserved = SafePaths.UnderRoot(preservedRoot, Path.Combine("Profile", profile.Name));
                Directory.CreateDirectory(Path.GetDirectoryName(preserved)!);
                File.Copy(target, preserved, true);
                result.Changed.Add("Изменённый файл профиля сохранён: " + profile.Name);
            }
            if (File.Exists(target)) File.Delete(target);
            if (profile.HadOriginal && profile.BackupRelativePath != null)
            {
                var backup = SafePaths.UnderRoot(backupRoot, profile.BackupRelativePath);
                if (File.Exists(backup)) File.Copy(backup, target, true);
                else { result.Missing.Add("Не найдена резервная копия профиля: " + profile.Name); result.Success = false; }
            }
        }
    }

    /// <summary>
    /// Undoes the journal newest first: delete each target, then restore its backup when one
    /// exists. Order matters for targets journaled twice: if an external file replaced a payload
    /// file, the external entry's backup holds the payload file and is restored first, then the
    /// payload entry deletes it and restores the earlier original. Missing backups are skipped;
    /// profile files are handled last, with changed ones preserved beside the cache root.
    /// </summary>
    private void Rollback(string gameRoot, string documentsRoot, string profileRoot, string backupRoot, InstallState state)
    {
        var result = new OperationResult { Operation = "rollback", Success = true };
        foreach (var file in state.Files.AsEnumerable().Reverse())
        {
            var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
            if (File.Exists(target)) File.Delete(target);
            if (file.HadOriginal && file.BackupRelativePath != null)
            {
                var backup = SafePaths.UnderRoot(backupRoot, file.BackupRelativePath);
                if (File.Exists(backup))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    CacheStorage.RestoreFile(backup, target);
                }
            }
        }
        RestoreProfileFiles(profileRoot, backupRoot, Path.Combine(Path.GetDirectoryName(backupRoot)!,
            "rollback-preserved"), state, result);
    }

    /// <summary>
    /// Clears every backup reference in the journal, so any later Rollback or RestoreProfileFiles
    /// on this state deletes targets without restoring anything.
    /// </summary>
    internal static void DiscardRollbackMetadata(InstallState state)
    {
        foreach (var file in state.Files)
        {
            file.HadOriginal = false;
            file.OriginalHash = null;
            file.BackupRelativePath = null;
        }
        foreach (var file in state.ProfileFiles)
        {
            file.HadOriginal = false;
            file.OriginalHash = null;
            file.BackupRelativePath = null;
        }
    }

    /// <summary>
    /// Reads and deserializes the state file; a missing file throws from ReadAllText, and a JSON
    /// null becomes InvalidDataException.
    /// </summary>
    private InstallState LoadState(string gameRoot)
    {
        var path = StatePath(gameRoot);
        return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path), JsonSupport.Options)
            ?? throw new InvalidDataException("install-state.json некорректен");
    }

    /// <summary>
    /// Entries A at 0, B at 1 and A again at 2 give B then A, with the second A entry kept. Keys
    /// are raw TargetRoot|RelativePath ignoring case, without SourceTargetKey's slash
    /// normalization.
    /// </summary>
    private static IEnumerable<InstalledFileState> FinalInstalledFiles(InstallState state)
    {
        // Журнал хронологичен: более поздняя запись заменяет исходную в том же
        // целевом пути. Словарь строит итоговое состояние, а индекс сохраняет порядок.
        var final = new Dictionary<string, (int index, InstalledFileState file)>(
            StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < state.Files.Count; index++)
        {
            var file = state.Files[index];
            final[file.TargetRoot + "|" + file.RelativePath] = (index, file);
        }
        return final.Values.OrderBy(item => item.index).Select(item => item.file);
    }

    /// <summary>
    /// Maps a journal or manifest target to a full path. Root names are matched ignoring case,
    /// unknown ones throw, and Data is the Data folder under the game root.
    /// </summary>
    private static string ResolveTarget(string gameRoot, string documentsRoot, string targetRoot, string relative) =>
        targetRoot.ToLowerInvariant() switch
        {
            "gameroot" => SafePaths.UnderRoot(gameRoot, relative),
            "data" => SafePaths.UnderRoot(Path.Combine(gameRoot, "Data"), relative),
            "documentsmygames" => SafePaths.UnderRoot(documentsRoot, relative),
            _ => throw new InvalidDataException("Неизвестная целевая область: " + targetRoot)
        };

    /// <summary>
    /// Keeps manifest files whose component is selected, whose archive belongs to a selected
    /// component and whose RequiredComponents are all selected. For each target, the file from the
    /// archive with the highest Order wins, and an unknown archive counts as lowest. Orders 10 and
    /// 20 give the file at 20; two files at 20 throw, since neither can win.
    /// </summary>
    private List<PayloadFileRecord> ResolvePayloadWinners(IReadOnlyCollection<ComponentDefinition> components)
    {
        var componentIds = components.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedArchives = components.SelectMany(c => c.ArchiveIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var archiveOrders = _ctx.Package.Archives.ToDictionary(a => a.Id, a => a.Order, StringComparer.OrdinalIgnoreCase);
        var files = _ctx.Files.Where(f => componentIds.Contains(f.ComponentId) &&
            selectedArchives.Contains(f.ArchiveId) &&
            f.RequiredComponents.All(componentIds.Contains));
        var winners = new List<PayloadFileRecord>();
        foreach (var group in files.GroupBy(f => f.TargetRoot + "|" + f.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            var candidates = group.OrderByDescending(f => archiveOrders.TryGetValue(f.ArchiveId, out var order) ? order : int.MinValue).ToList();
            if (candidates.Count > 1)
            {
                var firstOrder = archiveOrders.TryGetValue(candidates[0].ArchiveId, out var order) ? order : int.MinValue;
                if (candidates.Where(f => (archiveOrders.TryGetValue(f.ArchiveId, out var o) ? o : int.MinValue) == firstOrder).ToList().Count > 1)
                    throw new InvalidDataException("У слоёв одинаковый приоритет для целевого пути: " + group.Key);
            }
            winners.Add(candidates[0]);
        }
        // Final uniqueness check on the winner keys.
        RejectDuplicateTargets(winners.Select(f => f.TargetRoot + "|" + f.RelativePath));
        return winners;
    }

    private static void RejectDuplicateTargets(IEnumerable<string> keys)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys)
        {
            if (!seen.Add(key)) throw new InvalidDataException("Повторяется целевой путь: " + key);
        }
    }

    /// <summary>
    /// Writes club detection and filtering results to the journal log. Each archive among the
    /// unfiltered files gets a skipping line when all its files were skipped, a filtering line when
    /// some were, and an installing line when it has applicable club files.
    /// </summary>
    private void LogCreationClubSelection(InstallState state, CreationClubProfile profile,
        CreationClubPlanResolution pluginResolution, CreationClubPayloadResolution payloadResolution,
        IReadOnlyCollection<PayloadFileRecord> unfilteredFiles)
    {
        string Summarize(IReadOnlyCollection<string> values, int limit)
        {
            if (values.Count == 0) return "<none>";
            var visible = values.Take(limit).ToList();
            return string.Join(", ", visible) + (values.Count > limit ? $" (+{values.Count - limit})" : "");
        }

        Log(state, "SKYRIM_MODE: " + profile.SkyrimMode);
        Log(state, "[CC] Detected: " + Summarize(profile.Detected, 16));
        Log(state, "[CC] Missing: " + Summarize(profile.Missing, 16));
        if (pluginResolution.SkippedPlugins.Count > 0)
            Log(state, "[CC] Skipping plugins: " + Summarize(pluginResolution.SkippedPlugins, 24));
        foreach (var archiveGroup in unfilteredFiles.GroupBy(file => file.ArchiveId,
                     StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Key,
                     StringComparer.OrdinalIgnoreCase))
        {
            var totalForArchive = archiveGroup.Count();
            var skippedForArchive = payloadResolution.Skipped.Count(file =>
                file.ArchiveId.Equals(archiveGroup.Key, StringComparison.OrdinalIgnoreCase));
            var appliedForArchive = payloadResolution.IncludedCreationClubFiles.Count(file =>
                file.ArchiveId.Equals(archiveGroup.Key, StringComparison.OrdinalIgnoreCase));
            if (skippedForArchive == totalForArchive)
            {
                Log(state, $"[CC] Skipping package: {archiveGroup.Key} ({skippedForArchive} CC-only files)");
            }
            else if (skippedForArchive > 0)
            {
                Log(state, $"[CC] Filtering package: {archiveGroup.Key} (skipped {skippedForArchive} CC-only files; base files kept)");
            }
            if (appliedForArchive > 0)
                Log(state, $"[CC] Installing package: {archiveGroup.Key} ({appliedForArchive} applicable CC files)");
        }
        // Detected and missing lists are logged again under the summary tags that the apply result
        // also reports.
        Log(state, "CC_COMPONENTS_DETECTED: " + Summarize(profile.Detected, 16));
        Log(state, "CC_COMPONENTS_SKIPPED: " + Summarize(profile.Missing, 16));
        Log(state, $"[CC] Payload files selected: {payloadResolution.Included.Count}; " +
            $"skipped: {payloadResolution.Skipped.Count}");
    }

    /// <summary>
    /// Prefixes a UTC round-trip timestamp. The line lands in the in-memory journal, which is saved
    /// with the next state write, and in the optional sink.
    /// </summary>
    private void Log(InstallState state, string message)
    {
        var line = $"{DateTimeOffset.UtcNow:O} {message}";
        state.Log.Add(line);
        _log?.Invoke(line);
    }

    /// <summary>
    /// Checks the package alone for consistency, with no game folder: archives exist and match, and
    /// archives, components and manifest records point at each other. Plans must exist and
    /// validate, option pages must name real components, and reset paths and official files must be
    /// acceptable. Success depends only on Missing and Changed being empty; Messages never affect
    /// it.
    /// </summary>
    public static OperationResult VerifyPackage(PackageContext ctx, bool includeArchiveHashes = true)
    {
        var result = new OperationResult { Operation = "verify-package", Success = true };
        var service = new SevenZipService(ctx.SevenZipPath);
        // A payload marked ready must list both archives and files.
        if (ctx.Package.PayloadReady)
        {
            if (ctx.Package.Archives.Count == 0)
                result.Missing.Add("Payload помечен готовым, но package.json не содержит архивов.");
            if (ctx.Files.Count == 0)
                result.Missing.Add("Payload помечен готовым, но manifests/files.json не содержит файлов.");
        }
        var archiveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var archive in ctx.Package.Archives.OrderBy(a => a.Order))
        {
            if (!archiveIds.Add(archive.Id)) result.Changed.Add("Повторяется ID архива: " + archive.Id);
            // An archive found neither in place nor in the cache skips its remaining checks.
            if (!PackageArchiveLocator.TryResolve(ctx, archive, out var path, out var fromCache))
            { result.Missing.Add("Отсутствует архив и его cache-копия: " + archive.File); continue; }
            // Fast mode compares only the size and does not validate the archive.
            if (!includeArchiveHashes)
            {
                if (new FileInfo(path).Length != archive.Size)
                    result.Changed.Add("Размер архива не совпадает: " + archive.File);
                else result.Messages.Add("СТРУКТУРА OK " + archive.File);
                continue;
            }
            // A hash mismatch skips ValidateArchive; otherwise the service validates the archive
            // before OK is logged, with [cache] when the copy came from the cache.
            if (!Hashing.Matches(path, archive.Sha256))
            { result.Changed.Add("SHA-256 архива не совпадает: " + archive.File); continue; }
            service.ValidateArchive(path);
            result.Messages.Add("OK " + archive.File + (fromCache ? " [cache]" : ""));
        }
        // For duplicate ids the first definition is used; the duplicate itself was already
        // reported above.
        var archivesById = ctx.Package.Archives.GroupBy(
                archivePart => archivePart.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        var componentsById = ctx.Package.Components.GroupBy(
                componentDefinition => componentDefinition.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        var knownComponentIds = componentsById.Keys.ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        // Each archive must name a known component that lists it back, and must own at least one
        // manifest record.
        foreach (var archive in ctx.Package.Archives)
        {
            if (!componentsById.TryGetValue(archive.ComponentId, out var component))
                result.Missing.Add("Архив " + archive.Id + " ссылается на неизвестный компонент: " + archive.ComponentId);
            else if (!component.ArchiveIds.Contains(archive.Id, StringComparer.OrdinalIgnoreCase))
                result.Missing.Add("Архив " + archive.Id + " не зарегистрирован в archiveIds своего компонента " + component.Id + ".");
            if (!ctx.Files.Any(file => file.ArchiveId.Equals(
                    archive.Id, StringComparison.OrdinalIgnoreCase)))
                result.Missing.Add("Архив " + archive.Id + " не содержит ни одной manifest-записи.");
        }
        // Each component's archive ids must be known and hold manifest records of that component;
        // a component that requires payload must have archives when the payload is ready.
        foreach (var component in ctx.Package.Components)
        {
            foreach (var archiveId in component.ArchiveIds)
            {
                if (!archiveIds.Contains(archiveId))
                    result.Missing.Add("Компонент " + component.Id + " ссылается на неизвестный архив: " + archiveId);
                else if (!ctx.Files.Any(file =>
                        file.ComponentId.Equals(component.Id, StringComparison.OrdinalIgnoreCase) &&
                        file.ArchiveId.Equals(archiveId, StringComparison.OrdinalIgnoreCase)))
                    result.Missing.Add("Компонент " + component.Id + " не имеет manifest-файлов в архиве " + archiveId + ".");
            }
            if (ctx.Package.PayloadReady && component.RequiresPayload && component.ArchiveIds.Count == 0)
                result.Missing.Add("Компонент " + component.Id + " требует payload, но archiveIds пуст.");
        }
        // The key includes the component, so two components may layer over one target, while a
        // repeated target inside one component is flagged.
        var manifestKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in ctx.Files)
        {
            if (!archiveIds.Contains(file.ArchiveId))
                result.Missing.Add("Неизвестный архив для " + file.RelativePath);
            if (!manifestKeys.Add($"{file.TargetRoot}|{file.RelativePath}|{file.ComponentId}"))
                result.Changed.Add("Файл повторяется в компоненте: " + file.TargetRoot + ":" + file.RelativePath);
            if (!SafePaths.IsSafeRelative(file.RelativePath))
                result.Changed.Add("Небезопасный путь файла: " + file.RelativePath);
            if (!knownComponentIds.Contains(file.ComponentId))
                result.Missing.Add("Файл " + file.RelativePath + " ссылается на неизвестный компонент: " + file.ComponentId);
            else if (!componentsById[file.ComponentId].ArchiveIds.Contains(
                         file.ArchiveId, StringComparer.OrdinalIgnoreCase))
                result.Missing.Add("Файл " + file.RelativePath + " использует архив, не связанный с компонентом " + file.ComponentId + ": " + file.ArchiveId);
            // A record's target root must equal its archive's, since an archive is extracted into
            // a single root.
            if (archivesById.TryGetValue(file.ArchiveId, out var archive) &&
                !file.TargetRoot.Equals(archive.TargetRoot, StringComparison.OrdinalIgnoreCase))
                result.Changed.Add("TargetRoot файла не совпадает с TargetRoot архива: " + file.RelativePath);
        }
        // Plans referenced by components, plus the default plan, must all exist.
        var availablePlans = ctx.PluginPlans.Plans.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var usedPlans = ctx.Package.Components.Select(component =>
            component.PluginPlan).Where(id => !string.IsNullOrWhiteSpace(id)).Append(ctx.PluginPlans.DefaultPlan)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var planId in usedPlans.Where(id => !availablePlans.Contains(id)))
            result.Missing.Add("Не найден используемый plugin plan: " + planId);
        foreach (var plan in ctx.PluginPlans.Plans)
        {
            if (plan.Installable)
            {
                // ValidateRequired applies only to installable plans that are in use, when the
                // payload is ready and plans are required; other installable plans get the basic
                // check.
                var errors = ctx.Package.PayloadReady && ctx.Package.PluginPlanRequired && usedPlans.Contains(plan.Id)
                    ? PluginPlanValidator.ValidateRequired(ctx.PluginPlans, plan)
                    : PluginPlanValidator.Validate(ctx.PluginPlans, plan);
                result.Changed.AddRange(errors.Select(error => plan.Id + ": " + error));
            }
            else if (string.IsNullOrWhiteSpace(plan.BlockedReason))
            {
                result.Changed.Add("Заблокированный план не содержит причины: " + plan.Id);
            }
            else result.Messages.Add("ЗАБЛОКИРОВАНО " + plan.Id + ": " + plan.BlockedReason);
        }
        foreach (var component in ctx.Package.Components)
        {
            if (!string.IsNullOrWhiteSpace(component.PluginPlan) && !availablePlans.Contains(component.PluginPlan))
                result.Changed.Add("Компонент " + component.Id + " ссылается на неизвестный план плагинов: " + component.PluginPlan);
        }
        var componentIds = componentsById.Keys
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each option page needs groups, each group needs a ready choice, and every choice and
        // combination must name known components; combination conditions must name an existing
        // group and choice.
        foreach (var page in ctx.UserOptions.Pages)
        {
            var groups = page.EffectiveGroups();
            var groupsById = groups.ToDictionary(group => group.Id, StringComparer.OrdinalIgnoreCase);
            if (groups.Count == 0)
                result.Missing.Add("На странице вариантов нет групп: " + page.Id);
            foreach (var group in groups)
            {
                if (group.Choices.Count == 0)
                    result.Missing.Add("В группе вариантов нет выбора: " + page.Id + "/" + group.Id);
                if (!group.Choices.Any(choice => choice.IsReady))
                    result.Missing.Add("В группе нет доступного варианта: " + page.Id + "/" + group.Id);
                foreach (var choice in group.Choices)
                {
                    foreach (var componentId in choice.ComponentIds)
                    {
                        if (!componentIds.Contains(componentId))
                            result.Missing.Add($"Вариант {page.Id}/{group.Id}/{choice.Id} ссылается на неизвестный компонент: {componentId}");
                    }
                }
            }
            foreach (var combination in page.Combinations)
            {
                foreach (var condition in combination.When)
                {
                    if (!groupsById.TryGetValue(condition.Key, out var group) ||
                        !group.Choices.Any(choice => choice.Id.Equals(
                            condition.Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Missing.Add($"Комбинация {page.Id}/{combination.Id} ссылается на неизвестный ответ: {condition.Key}={condition.Value}");
                    }
                }
                foreach (var componentId in combination.ComponentIds)
                {
                    if (!componentIds.Contains(componentId))
                        result.Missing.Add($"Комбинация {page.Id}/{combination.Id} ссылается на неизвестный компонент: {componentId}");
                }
            }
        }
        // Reset-action paths must pass IsSafeRelative.
        foreach (var action in ctx.ResetActions.Groups.SelectMany(g => g.ResetActions))
            if (!SafePaths.IsSafeRelative(action.RelativePath))
                result.Changed.Add("Небезопасный reset-action: " + action.RelativePath);
        // Official files are compared in ApprovedTranslationPolicy's canonical form. Data-rooted
        // records get a Data\ prefix first, so a Data record meshes\x.nif is compared as
        // Data\meshes\x.nif, and only files the policy allows may overlap.
        var officialTargets = new HashSet<string>(ctx.Package.Game.RequiredOfficialFiles
            .Select(f => ApprovedTranslationPolicy.Canonical(f.RelativePath)), StringComparer.OrdinalIgnoreCase);
        foreach (var file in ctx.Files)
        {
            var logicalTarget = file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                ? "Data\\" + file.RelativePath : file.RelativePath;
            if (officialTargets.Contains(ApprovedTranslationPolicy.Canonical(logicalTarget)) &&
                !ApprovedTranslationPolicy.Allows(file))
                result.Changed.Add("Официальный файл попал в payload: " + logicalTarget);
        }
        result.Success = result.Missing.Count == 0 && result.Changed.Count == 0;
        return result;
    }
    /// <summary>
    /// Returns the cache root after merging an older backups folder from the state folder into it.
    /// Files not yet in the cache are moved, identical ones (same length and SHA-256) are deleted,
    /// and any conflict throws before the old folder is removed. Install, ApplyConfiguration and
    /// MoveInstallerSourcesToCache all call it, so the merge happens on first use.
    /// </summary>
    public string CacheDirectory(string gameRoot)
    {
        var path = CacheStorage.Root(_ctx);
        var legacy = Path.Combine(StateDirectory(gameRoot), "backups");
        if (Directory.Exists(legacy))
        {
            foreach (var oldFile in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories).ToList())
            {
                var relative = Path.GetRelativePath(legacy, oldFile);
                var newFile = SafePaths.UnderRoot(path, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(newFile)!);
                if (!File.Exists(newFile)) File.Move(oldFile, newFile);
                else if (new FileInfo(oldFile).Length == new FileInfo(newFile).Length &&
                         Hashing.Sha256(oldFile).Equals(Hashing.Sha256(newFile), StringComparison.OrdinalIgnoreCase))
                    File.Delete(oldFile);
                else throw new IOException("Не удалось объединить старое backup-хранилище с cache: " + relative);
            }
            DeleteDirectoryTreeNoFollow(legacy, true);
        }
        return path;
    }

    /// <summary>
    /// After a successful install, moves into cache/installer each package archive still in place,
    /// plus every file under the package root whose name matches an external requirement name.
    /// Relative paths are kept, and emptied folders are pruned afterwards.
    /// </summary>
    private void MoveInstallerSourcesToCache(InstallState state, CancellationToken token)
    {
        var cacheRoot = CacheDirectory(state.GameRoot);
        var installerPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var archive in _ctx.Package.Archives)
        {
            var path = SafePaths.UnderRoot(_ctx.Root, archive.File);
            if (File.Exists(path)) installerPaths.Add(path);
        }
        var packagedRuntimeNames = _ctx.ExternalRequirements.Requirements
            .SelectMany(requirement => requirement.AcceptedArchiveNames
                .Concat(requirement.AcceptedFileNames)
                .Concat(requirement.LooseFiles.Select(file => file.FileName)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (packagedRuntimeNames.Count > 0)
        {
            // Files already inside the cache are skipped by this prefix test.
            var cachePrefix = cacheRoot + Path.DirectorySeparatorChar;
            foreach (var file in Directory.EnumerateFiles(_ctx.Root, "*", SearchOption.AllDirectories))
            {
                if (!file.StartsWith(cachePrefix, StringComparison.OrdinalIgnoreCase) &&
                    packagedRuntimeNames.Contains(Path.GetFileName(file)))
                    installerPaths.Add(file);
            }
        }

        long movedBytes = 0;
        var movedFiles = 0;
        foreach (var path in installerPaths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            var length = new FileInfo(path).Length;
            var relative = Path.Combine("installer", Path.GetRelativePath(_ctx.Root, path));
            CacheStorage.MoveFile(path, cacheRoot, relative);
            // checked makes a byte-count overflow throw OverflowException instead of wrapping.
            movedBytes = checked(movedBytes + length);
            movedFiles++;
            // Empty folders left in the package root are pruned, stopping at the root.
            CacheStorage.PruneEmptyParents(Path.GetDirectoryName(path), _ctx.Root);
        }
        Log(state, $"В cache перемещено установочных файлов: {movedFiles}; байт: {movedBytes}.");
    }

    /// <summary>
    /// Key used to compare targets across journal, manifest, releases and reset actions: slashes
    /// become backslashes and leading backslashes are dropped, so Data with /meshes/a.nif gives
    /// Data|meshes\a.nif.
    /// </summary>
    internal static string SourceTargetKey(string targetRoot, string relativePath) =>
        targetRoot + "|" + relativePath.Replace('/', '\\').TrimStart('\\');
}
