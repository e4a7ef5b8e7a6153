/*
 * Finds files in the game's Data folder whose names or package metadata match a search text, then
 * moves the chosen files out of Data into a new cache folder for each operation. If an installed
 * file had replaced an original, that original is put back. Search builds candidate groups in
 * three passes: by manifest source, then by install-state group, then by loose root bundle. It
 * records each file's size and SHA-256 so that Remove can refuse files that changed after the
 * search. Remove checks ownership, hashes and original backups before it touches anything. It then
 * moves the files, prunes install-state records, drops removed plugins and their dependents from
 * plugins.txt and loadorder.txt, and writes the state and a JSON report. If any step after the
 * first move throws, profiles, moved files and the state file are put back before the exception is
 * rethrown.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace SolmeDor;

/// <summary>
/// Safely removes already supplied content directly from the actual Skyrim\Data directory.
/// Removal is based on the selected Data file list, not on an assumed mod folder.
/// </summary>
public sealed class InstalledContentRemovalService
{
    /// <summary>
    /// Upper limit on distinct matched paths across all groups in Search. Above it Search throws
    /// instead of hashing and listing every file.
    /// </summary>
    private const int MaximumMatchedFiles = 5000;

    private readonly PackageContext _ctx;
    private readonly InstallEngine _engine;
    private readonly Action<string>? _log;
    /// <summary>
    /// Root-level names that EnumerateDataFiles drops, so they can never become candidates. Lookups
    /// ignore case. IsProtectedOfficialFile adds prefix patterns on top of this list, and the list
    /// only applies to files with no folder in their path.
    /// </summary>
    private static readonly HashSet<string> ProtectedOfficialFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm",
        "Skyrim.ccc", "_ResourcePack.esl", "_ResourcePack.bsa", "Fish.esm", "Curios.esl",
        "SurvivalMode.esl", "AdvDSGS.esm"
    };

    /// <summary>
    /// The log callback is optional. Every use goes through a null-conditional call, so passing
    /// null just silences messages.
    /// </summary>
    public InstalledContentRemovalService(PackageContext ctx, InstallEngine engine, Action<string>? log = null)
    {
        _ctx = ctx;
        _engine = engine;
        _log = log;
    }

    /// <summary>
    /// Returns at most 250 groups, ordered by display name using current-culture ignore-case
    /// comparison. Each file carries the size and SHA-256 seen now, and Remove later compares the
    /// disk against them.
    /// </summary>
    public IReadOnlyList<InstalledContentGroup> Search(string gameRoot, string query)
    {
        // A null query becomes empty and fails the length check. The three-character minimum
        // applies to the whole trimmed query, not to each token, so "ab c" passes with tokens "ab"
        // and "c".
        var token = query?.Trim() ?? "";
        if (token.Length < 3)
            throw new ArgumentException("Введите не менее трёх символов названия мода, плагина или файла.", nameof(query));

        var dataRoot = Path.Combine(Path.GetFullPath(gameRoot), "Data");
        if (!Directory.Exists(dataRoot))
            throw new DirectoryNotFoundException("Не найдена папка Skyrim\\Data: " + dataRoot);

        // Tokens split on spaces only. A group matches only when every token appears somewhere in
        // its metadata text, ignoring case.
        var tokens = token.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // State is null when the file is missing, unreadable, not installed or for another pack.
        // Search then works only from the manifest and the disk scan.
        var state = TryLoadState(gameRoot);
        var actual = EnumerateDataFiles(dataRoot);
        // The index is keyed without case, so manifest and state paths match scanned paths
        // whatever their casing.
        var actualByPath = actual.ToDictionary(file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
        var groups = new List<PendingGroup>();
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // First pass takes manifest files aimed at Data that have a non-blank Source, grouped by
        // trimmed Source ignoring case. Only files found by the scan count.
        foreach (var sourceGroup in _ctx.Files
                     .Where(file => file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                                    && !string.IsNullOrWhiteSpace(file.Source))
                     .GroupBy(file => file.Source.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var matches = ExistingFiles(sourceGroup.Select(file => file.RelativePath), actualByPath);
            // Searchable text is the source name, each file's archive id and each matched path,
            // joined by newlines. A token can therefore hit any of them.
            var metadata = string.Join('\n', new[] { sourceGroup.Key }.Concat(sourceGroup.Select(file => file.ArchiveId))
                .Concat(matches.Select(file => file.RelativePath)));
            if (matches.Count == 0 || !MatchesAll(metadata, tokens)) continue;
            groups.Add(new PendingGroup("source:" + sourceGroup.Key, sourceGroup.Key,
                "Файлы реально найдены в Data; название определено по manifest", matches));
            // Claimed paths go into covered, so the state pass and the loose-file pass do not
            // offer the same file again.
            covered.UnionWith(matches.Select(file => file.RelativePath));
        }

        if (state != null)
        {
            // Second pass groups Data records from install-state by StateGroupId. Files already
            // claimed by a manifest group are removed before the empty check, so a fully covered
            // state group is skipped.
            foreach (var stateGroup in FinalFiles(state).Values
                         .Where(file => file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase))
                         .GroupBy(StateGroupId, StringComparer.OrdinalIgnoreCase))
            {
                var matches = ExistingFiles(stateGroup.Select(file => file.RelativePath), actualByPath)
                    .Where(file => !covered.Contains(file.RelativePath)).ToList();
                if (matches.Count == 0) continue;
                // Display name and archive or requirement id come from the group's first record
                // only, so ids on other records in the group do not help matching.
                var first = stateGroup.First();
                var display = StateDisplayName(first);
                var metadata = string.Join('\n', new[] { display, first.ArchiveId ?? "", first.ExternalRequirementId ?? "" }
                    .Concat(matches.Select(file => file.RelativePath)));
                if (!MatchesAll(metadata, tokens)) continue;
                groups.Add(new PendingGroup("state:" + stateGroup.Key, display,
                    "Файлы реально найдены в Data; название дополнено из install-state", matches));
                covered.UnionWith(matches.Select(file => file.RelativePath));
            }
        }

        // Also discover ordinary user/update plugins that are physically present but do not appear in
        // the package manifest. The whole root bundle is offered as one selection so assets stay together.
        foreach (var file in actual.Where(file => !covered.Contains(file.RelativePath) && MatchesAll(file.RelativePath, tokens)))
        {
            // The loose-file query above is lazy, so covered is checked as each file is reached.
            // Members of a bundle added here are skipped when the loop gets to them.
            var bundleName = RootBundleName(file.RelativePath);
            if (!string.IsNullOrWhiteSpace(bundleName))
            {
                // The bundle takes every scanned root plugin or archive with the same base name,
                // even one already claimed by an earlier group. For example, matching "Foo.esp"
                // also pulls in "Foo.bsa" and "Foo.esl" if they exist.
                var bundle = actual.Where(candidate => RootBundleName(candidate.RelativePath)
                    .Equals(bundleName, StringComparison.OrdinalIgnoreCase)).ToList();
                groups.Add(new PendingGroup("bundle:" + bundleName, bundleName,
                    "Файлы найдены непосредственно в корне Data", bundle));
                covered.UnionWith(bundle.Select(candidate => candidate.RelativePath));
            }
            else
            {
                // Files in subfolders, or with an extension that is not a plugin or archive, each
                // become a single-file group keyed by their path.
                groups.Add(new PendingGroup("file:" + file.RelativePath, file.RelativePath,
                    "Файл найден непосредственно в Data", [file]));
                covered.Add(file.RelativePath);
            }
        }

        // Counts distinct paths, so a file listed in both a bundle and a manifest group is counted
        // once.
        var totalMatched = groups.SelectMany(group => group.Files).Select(file => file.RelativePath)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (totalMatched > MaximumMatchedFiles)
            throw new InvalidOperationException(
                $"Найдено слишком много файлов ({totalMatched}). Уточните запрос, чтобы безопасно проверить список перед удалением.");

        // Cache keyed by relative path, so a file shown in several groups is hashed only once.
        // OrderBy consumes every projected group, so groups cut off by Take(250) are still hashed.
        var hashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Groups sharing an Id are merged, keeping the first group's name and origin. Inside each
        // group, duplicate paths collapse to their first occurrence.
        return groups
            .GroupBy(group => group.Id, StringComparer.OrdinalIgnoreCase)
            .Select(MergePendingGroups)
            .Select(group => new InstalledContentGroup
            {
                Id = group.Id,
                DisplayName = group.DisplayName,
                Origin = group.Origin,
                Files = group.Files
                    .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
                    .Select(samePath => samePath.First())
                    .Select(file => new InstalledContentFileCandidate
                    {
                        TargetRoot = "Data",
                        RelativePath = file.RelativePath,
                        InstalledHash = CachedHash(file, hashCache),
                        InstalledSize = file.Size
                    })
                    .OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            })
            .OrderBy(group => group.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Take(250)
            .ToList();
    }

    /// <summary>
    /// The selection is copied to a list before Task.Run, so later changes to the caller's sequence
    /// do not reach the worker. A null selection becomes empty and makes Remove throw.
    /// </summary>
    public Task<OperationResult> RemoveAsync(string gameRoot, string documentsRoot, string profileRoot,
        IEnumerable<InstalledContentGroup> selectedGroups, CancellationToken token = default)
    {
        var groups = selectedGroups?.ToList() ?? [];
        return Task.Run(() => Remove(gameRoot, documentsRoot, profileRoot, groups, false, token), token);
    }

    /// <summary>
    /// Same as RemoveAsync except that the running-process check is skipped.
    /// </summary>
    internal Task<OperationResult> RemoveForTestAsync(string gameRoot, string documentsRoot, string profileRoot,
        IEnumerable<InstalledContentGroup> selectedGroups, CancellationToken token = default)
    {
        var groups = selectedGroups?.ToList() ?? [];
        return Task.Run(() => Remove(gameRoot, documentsRoot, profileRoot, groups, true, token), token);
    }

    /// <summary>
    /// Runs in three phases with nothing changed until the third: validate every candidate against
    /// the disk, verify original backups, then move files. Only the third phase is inside the try
    /// block that rolls back.
    /// </summary>
    private OperationResult Remove(string gameRoot, string documentsRoot, string profileRoot,
        IReadOnlyCollection<InstalledContentGroup> selectedGroups, bool skipProcessCheck, CancellationToken token)
    {
        if (selectedGroups.Count == 0)
            throw new InvalidOperationException("Не выбрано ни одного найденного элемента.");
        // When the check is enabled, any process name returned by CompatibilityService aborts the
        // removal before any file or state is touched.
        var running = skipProcessCheck ? [] : CompatibilityService.RunningBlockers();
        if (running.Count > 0) throw new InvalidOperationException("Закройте активные процессы: " + string.Join(", ", running));

        var state = TryLoadState(gameRoot);
        // Maps ManifestKey to install-state records so the removal can tell whether a candidate
        // replaced an original file. With no state every lookup misses, and files are simply moved
        // out.
        var finalFiles = state == null
            ? new Dictionary<string, InstalledFileState>(StringComparer.OrdinalIgnoreCase)
            : FinalFiles(state);
        // Candidates chosen in more than one group are deduplicated by Key ignoring case, and the
        // first one wins.
        var candidates = selectedGroups.SelectMany(group => group.Files)
            .GroupBy(file => file.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Do not allow a manual removal to sneak a user mod out of its own Data registry.
        // The user's Mods page is the authoritative owner for any file it registered in Data.
        if (UserModStore.HasRegistry(gameRoot))
        {
            // A candidate is refused only when the registry both maps its path and a registered
            // mod lists it. The first such file stops the whole removal.
            var registryMods = new UserModStore(_ctx, gameRoot, profileRoot);
            var userOwned = candidates.Values.FirstOrDefault(file =>
                file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                && registryMods.Registry.Paths.TryGetValue(ModPaths.Key(file.RelativePath), out _)
                && registryMods.Registry.Mods.Any(mod => mod.Files.ContainsKey(ModPaths.Key(file.RelativePath))));
            if (userOwned != null)
                throw new InvalidOperationException("Файл принадлежит зарегистрированному пользовательскому моду: "
                                                    + userOwned.RelativePath
                                                    + ". Удалите или отключите его через «Мои моды и конфликты», чтобы восстановить правильного владельца.");
        }

        // Do the privileged scan once, immediately before changing anything. The search result could be
        // stale if the player edited Data in Explorer; rejecting changed bytes is safer than moving a
        // same-named file that is no longer the file they saw.
        var changed = new List<string>();
        foreach (var file in candidates.Values)
        {
            // Each candidate must target Data, have a safe relative path and pass
            // MachineSpecificFilePolicy. Any failure throws at once, before hashes are compared.
            if (!file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                || !SafePaths.IsSafeRelative(file.RelativePath))
                throw new InvalidDataException("Разрешены только безопасные относительные пути внутри Skyrim\\Data: "
                                               + file.TargetRoot + ":" + file.RelativePath);
            MachineSpecificFilePolicy.EnsureAllowed(file.TargetRoot, file.RelativePath);
            var target = ResolveTarget(gameRoot, documentsRoot, file.TargetRoot, file.RelativePath);
            // Size is compared before hashing, so an obvious change skips the SHA-256. A stored
            // hash that is not 64 hex characters always marks the file as changed.
            if (!File.Exists(target) || new FileInfo(target).Length != file.InstalledSize
                                     || !IsSha256(file.InstalledHash) || !Hashing.Matches(target, file.InstalledHash))
                changed.Add(file.RelativePath);
        }
        // Reports at most 12 changed paths. Nothing has been moved or written yet, so the user can
        // simply search again.
        if (changed.Count > 0)
            throw new InvalidOperationException("Содержимое Data изменилось после поиска. Ничего не удалено; выполните поиск ещё раз.\r\n"
                                                + string.Join("\r\n", changed.Take(12)));

        // Id is a UTC timestamp plus the first 8 hex digits of a new GUID, so two removals in the
        // same second still get separate folders.
        var operationId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        var cacheRoot = _engine.CacheDirectory(gameRoot);
        var removalRoot = Path.Combine(cacheRoot, "removed-mods", operationId);
        var removedFilesRoot = Path.Combine(removalRoot, "RemovedFiles");
        var statePath = _engine.StatePath(gameRoot);
        // Created before any change so the state backup has somewhere to go. The copy uses
        // overwrite false because the folder is new for each operation.
        Directory.CreateDirectory(removalRoot);
        string? stateBackup = null;
        if (state != null && File.Exists(statePath))
        {
            stateBackup = Path.Combine(removalRoot, "install-state.before.json");
            File.Copy(statePath, stateBackup, false);
        }

        // Verify original backups before anything changes; a replaced file gets its original back.
        var work = new List<RemovalWorkItem>();
        // Second phase checks that every original backup exists and, when a valid hash is
        // recorded, matches it. Any failure throws while Data is still untouched.
        foreach (var candidate in candidates.Values)
        {
            token.ThrowIfCancellationRequested();
            finalFiles.TryGetValue(candidate.Key, out var original);
            var target = ResolveTarget(gameRoot, documentsRoot, candidate.TargetRoot, candidate.RelativePath);
            string? originalBackup = null;
            // HadOriginal marks an install that replaced a file already there. That file's backup
            // path is resolved under the cache root with SafePaths.UnderRoot. Without a
            // well-formed OriginalHash, existence alone is checked.
            if (original?.HadOriginal == true)
            {
                if (string.IsNullOrWhiteSpace(original.BackupRelativePath))
                    throw new InvalidDataException("Для исходного файла отсутствует путь backup: " + candidate.RelativePath);
                originalBackup = SafePaths.UnderRoot(cacheRoot, original.BackupRelativePath);
                if (!File.Exists(originalBackup))
                    throw new FileNotFoundException("Не найдена исходная резервная копия; удаление отменено до изменения файлов: " + candidate.RelativePath, originalBackup);
                if (IsSha256(original.OriginalHash) && !Hashing.Matches(originalBackup, original.OriginalHash))
                    throw new InvalidDataException("SHA-256 исходной резервной копии не совпадает; удаление отменено: " + candidate.RelativePath);
            }
            work.Add(new RemovalWorkItem(candidate, target, originalBackup));
        }

        var completed = new List<RemovalWorkItem>();
        var profileSnapshots = new List<ProfileSnapshot>();
        var result = new OperationResult { Operation = "content-removal", Success = true };
        try
        {
            // For each item, existence is recorded, the current file is moved to
            // RemovedFiles\Data\<relative path>, and the item is added to completed before the
            // original is restored. Rollback can then undo a half-finished item.
            foreach (var item in work)
            {
                token.ThrowIfCancellationRequested();
                item.ExistedBefore = File.Exists(item.TargetPath);
                item.CurrentBackupPath = CacheStorage.MoveFile(item.TargetPath, removedFilesRoot,
                    Path.Combine("Data", item.Candidate.RelativePath));
                completed.Add(item);
                if (item.OriginalBackupPath != null)
                    CacheStorage.RestoreFile(item.OriginalBackupPath, item.TargetPath);
                // Drops every state record whose ManifestKey equals the candidate key, including
                // duplicates. With no state nothing is tracked.
                state?.Files.RemoveAll(existing => ManifestKey(existing.TargetRoot, existing.RelativePath)
                    .Equals(item.Candidate.Key, StringComparison.OrdinalIgnoreCase));
                _log?.Invoke("Удалён файл из Data: " + item.Candidate.RelativePath);
            }

            // Only items without an original backup count as removed plugins, because a restored
            // original puts a plugin of the same name back on disk. A replaced "Foo.esp" therefore
            // stays in the load order.
            var removedPlugins = completed.Where(removalWorkItem => removalWorkItem.OriginalBackupPath == null)
                .Select(removalWorkItem => PluginName(removalWorkItem.Candidate)).Where(name => name != null)
                .Select(name => name!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var disabledPlugins = ExpandPluginDependents(removedPlugins);
            // Snapshots are appended before each profile file is rewritten, so a failure in the
            // middle can still restore whatever was already edited.
            UpdatePluginProfiles(profileRoot, removalRoot, state, disabledPlugins, profileSnapshots);

            if (state != null)
            {
                // State is saved only after files and profiles are updated. Its log line records
                // the moved count and the cache folder.
                state.Log.Add($"{DateTimeOffset.UtcNow:O} Ручное удаление из фактической Data: перемещено {completed.Count}; cache {removalRoot}");
                WriteState(statePath, state);
            }
            result.Messages.Add("Удалено из Data: " + completed.Count);
            if (removedPlugins.Count > 0)
                result.Messages.Add("Удалены из порядка загрузки: " + string.Join(", ",
                    removedPlugins.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)));
            // Separates plugins disabled only because they depend on a removed one from the
            // removed plugins themselves.
            var disabledDependents = disabledPlugins.Except(removedPlugins, StringComparer.OrdinalIgnoreCase).ToList();
            if (disabledDependents.Count > 0)
                result.Messages.Add("Отключены зависимые плагины: " + string.Join(", ",
                    disabledDependents.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)));
            result.Messages.Add("Удалённые файлы перемещены в cache: " + removalRoot);
            // The report is written last. If it fails, the catch block rolls back everything,
            // including the state file that was already saved.
            WriteReport(removalRoot, selectedGroups, completed, result, state != null);
            return result;
        }
        catch
        {
            // Rollback restores profiles first, then undoes completed items newest first.
            RestoreProfiles(profileSnapshots);
            foreach (var item in Enumerable.Reverse(completed))
            {
                // A restored original is moved back to its backup location so the cache keeps it.
                // After that, the file that was moved out is returned to the target path, but only
                // if it existed before.
                if (item.OriginalBackupPath != null && File.Exists(item.TargetPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalBackupPath)!);
                    File.Move(item.TargetPath, item.OriginalBackupPath);
                }
                if (item.ExistedBefore && item.CurrentBackupPath != null && File.Exists(item.CurrentBackupPath))
                    CacheStorage.RestoreFile(item.CurrentBackupPath, item.TargetPath);
            }
            // Brings back the state file copied before any change; when there was no state,
            // nothing is restored. The bare throw keeps the original exception.
            if (stateBackup != null && File.Exists(stateBackup)) File.Copy(stateBackup, statePath, true);
            throw;
        }
    }

    /// <summary>
    /// Scans Data recursively, skipping inaccessible entries and reparse points so links are
    /// neither followed nor listed. Paths are normalised to backslashes, and unsafe paths and
    /// protected root files are left out. Each file's size is taken at scan time.
    /// </summary>
    private static List<DataFileIndex> EnumerateDataFiles(string dataRoot)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        var result = new List<DataFileIndex>();
        foreach (var path in Directory.EnumerateFiles(dataRoot, "*", options))
        {
            var relative = Path.GetRelativePath(dataRoot, path).Replace('/', '\\');
            if (!SafePaths.IsSafeRelative(relative) || IsProtectedOfficialFile(relative)) continue;
            var info = new FileInfo(path);
            result.Add(new DataFileIndex(relative, path, info.Length));
        }
        return result;
    }

    private static bool IsProtectedOfficialFile(string relativePath)
    {
        // A path containing a folder has a file name that differs from the whole path, so only
        // root-level files can be protected.
        if (!Path.GetFileName(relativePath).Equals(relativePath, StringComparison.Ordinal)) return false;
        if (ProtectedOfficialFiles.Contains(relativePath)) return true;
        var extension = Path.GetExtension(relativePath);
        // Besides the fixed list, root archives with the fixed prefix and root archives or
        // master/light plugins starting with "cc" are protected. So "ccFoo.esl" is hidden, while
        // "ccFoo.esp" is not.
        return (relativePath.StartsWith("Skyrim - ", StringComparison.OrdinalIgnoreCase)
                && extension.Equals(".bsa", StringComparison.OrdinalIgnoreCase))
               || (relativePath.StartsWith("cc", StringComparison.OrdinalIgnoreCase)
                   && (extension.Equals(".bsa", StringComparison.OrdinalIgnoreCase)
                       || extension.Equals(".esl", StringComparison.OrdinalIgnoreCase)
                       || extension.Equals(".esm", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Manifest paths are normalised to backslashes, stripped of leading separators and
    /// deduplicated. Only those present in the scan are kept, so protected or unsafe files never
    /// match.
    /// </summary>
    private static List<DataFileIndex> ExistingFiles(IEnumerable<string> relativePaths, IReadOnlyDictionary<string, DataFileIndex> actualByPath)
        => relativePaths.Select(path => path.Replace('/', '\\').TrimStart('\\')).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(actualByPath.ContainsKey).Select(path => actualByPath[path]).ToList();

    /// <summary>
    /// An empty token list would match everything, but Search cannot produce one because a trimmed
    /// query of three or more characters contains a non-space character.
    /// </summary>
    private static bool MatchesAll(string searchText, IEnumerable<string> tokens)
        => tokens.All(token => searchText.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static string CachedHash(DataFileIndex file, IDictionary<string, string> cache)
    {
        if (!cache.TryGetValue(file.RelativePath, out var value))
        {
            value = Hashing.Sha256(file.FullPath);
            cache[file.RelativePath] = value;
        }
        return value;
    }

    /// <summary>
    /// Keeps the first group's Id, name and origin and concatenates all files. Duplicate paths are
    /// removed later, in Search.
    /// </summary>
    private static PendingGroup MergePendingGroups(IGrouping<string, PendingGroup> groups)
    {
        var first = groups.First();
        return new PendingGroup(first.Id, first.DisplayName, first.Origin,
            groups.SelectMany(group => group.Files).ToList());
    }

    /// <summary>
    /// Returns an empty string for nested paths and for anything other than .esp, .esm, .esl, .bsa
    /// or .bsl. For example, "Foo.esp" gives "Foo", while "Foo.ini" and "textures\Foo.dds" give "".
    /// </summary>
    private static string RootBundleName(string relativePath)
    {
        if (!Path.GetFileName(relativePath).Equals(relativePath, StringComparison.Ordinal)) return "";
        var extension = Path.GetExtension(relativePath);
        if (!extension.Equals(".esp", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".esm", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".esl", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".bsa", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".bsl", StringComparison.OrdinalIgnoreCase))
            return "";
        return Path.GetFileNameWithoutExtension(relativePath);
    }

    /// <summary>
    /// Precedence is external requirement id, then archive id, then the file's own path. Each kind
    /// gets a distinct prefix so their ids cannot collide.
    /// </summary>
    private static string StateGroupId(InstalledFileState record)
    {
        if (!string.IsNullOrWhiteSpace(record.ExternalRequirementId)) return "external:" + record.ExternalRequirementId;
        if (!string.IsNullOrWhiteSpace(record.ArchiveId)) return "archive:" + record.ArchiveId;
        return "file:" + record.RelativePath;
    }

    /// <summary>
    /// Uses the same precedence as StateGroupId and strips a leading "update:" (7 characters), so
    /// "update:Bar" is shown as "Bar".
    /// </summary>
    private static string StateDisplayName(InstalledFileState record)
    {
        if (!string.IsNullOrWhiteSpace(record.ExternalRequirementId)) return record.ExternalRequirementId;
        if (!string.IsNullOrWhiteSpace(record.ArchiveId))
            return record.ArchiveId.StartsWith("update:", StringComparison.OrdinalIgnoreCase)
                ? record.ArchiveId[7..]
                : record.ArchiveId;
        return Path.GetFileName(record.RelativePath);
    }

    /// <summary>
    /// Repeats whole passes until nothing is added, because a plugin added late may be a master of
    /// one already visited. If A is removed, B masters A and C masters B with C listed first, then
    /// pass one adds B, pass two adds C, and pass three stops. Only plugins in the package plan are
    /// considered.
    /// </summary>
    private HashSet<string> ExpandPluginDependents(HashSet<string> removedPlugins)
    {
        var result = new HashSet<string>(removedPlugins, StringComparer.OrdinalIgnoreCase);
        bool changed;
        do
        {
            changed = false;
            foreach (var plugin in _ctx.PluginPlans.Plugins)
            {
                if (result.Contains(plugin.Name)) continue;
                if (!plugin.Masters.Any(result.Contains)) continue;
                result.Add(plugin.Name);
                changed = true;
            }
        } while (changed);
        return result;
    }

    /// <summary>
    /// Does nothing for an empty set. Profile files that do not exist are skipped, not created.
    /// Each file is saved in memory for rollback and on disk under Profile in the removal folder
    /// before it is rewritten.
    /// </summary>
    private static void UpdatePluginProfiles(string profileRoot, string removalRoot, InstallState? state,
        HashSet<string> disabledPlugins, List<ProfileSnapshot> snapshots)
    {
        if (disabledPlugins.Count == 0) return;
        Directory.CreateDirectory(profileRoot);
        foreach (var name in new[] { "plugins.txt", "loadorder.txt" })
        {
            var path = Path.Combine(profileRoot, name);
            if (!File.Exists(path)) continue;
            var before = File.ReadAllBytes(path);
            snapshots.Add(new ProfileSnapshot(path, true, before));
            var snapshotPath = Path.Combine(removalRoot, "Profile", name);
            Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath)!);
            File.WriteAllBytes(snapshotPath, before);
            // Lines are compared after trimming and dropping a leading '*', so both "*Foo.esp" and
            // "Foo.esp" are removed when Foo.esp is disabled.
            var lines = File.ReadAllLines(path).Where(line => !disabledPlugins.Contains(NormalizePluginName(line))).ToList();
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
            var stateProfile = state?.ProfileFiles.FirstOrDefault(file => file.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Refreshes the recorded hash of the rewritten profile file so state matches the new
            // content.
            if (stateProfile != null) stateProfile.InstalledHash = Hashing.Sha256(path);
        }
        // The stored plugin plan is pruned the same way, and EnabledCount is recomputed from the
        // remaining ordered list.
        if (state?.ResolvedPluginPlan != null)
        {
            state.ResolvedPluginPlan.OrderedEnabled.RemoveAll(disabledPlugins.Contains);
            state.ResolvedPluginPlan.ExplicitPluginsTxt.RemoveAll(line => disabledPlugins.Contains(NormalizePluginName(line)));
            state.ResolvedPluginPlan.LoadOrderTxt.RemoveAll(line => disabledPlugins.Contains(NormalizePluginName(line)));
            state.ResolvedPluginPlan.EnabledCount = state.ResolvedPluginPlan.OrderedEnabled.Count;
        }
    }

    /// <summary>
    /// Returns null, after logging why, when the file is missing, cannot be parsed or read, is not
    /// marked installed, or belongs to another PackId. Other exception types propagate.
    /// </summary>
    private InstallState? TryLoadState(string gameRoot)
    {
        var path = _engine.StatePath(gameRoot);
        if (!File.Exists(path)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path), JsonSupport.Options);
            if (state == null || !state.IsInstalled || !state.PackId.Equals(_ctx.Package.PackId, StringComparison.OrdinalIgnoreCase))
            {
                _log?.Invoke("install-state не подходит к этой сборке; поиск и удаление продолжены напрямую по Data.");
                return null;
            }
            return state;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("install-state не прочитан; поиск и удаление продолжены напрямую по Data: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A later record with the same key overwrites an earlier one, so the map holds the last record
    /// for each key.
    /// </summary>
    private static Dictionary<string, InstalledFileState> FinalFiles(InstallState state)
    {
        var map = new Dictionary<string, InstalledFileState>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in state.Files) map[ManifestKey(file.TargetRoot, file.RelativePath)] = file;
        return map;
    }
    /// <summary>
    /// Returns the path only for root .esp, .esm or .esl files targeting Data. Unlike
    /// RootBundleName, archives are not counted as plugins.
    /// </summary>
    private static string? PluginName(InstalledContentFileCandidate candidate)
    {
        if (!candidate.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(candidate.RelativePath).Equals(candidate.RelativePath, StringComparison.Ordinal))
            return null;
        var extension = Path.GetExtension(candidate.RelativePath);
        return extension.Equals(".esp", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".esm", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".esl", StringComparison.OrdinalIgnoreCase)
            ? candidate.RelativePath : null;
    }
    private static string NormalizePluginName(string line) => line.Trim().TrimStart('*').Trim();
    /// <summary>
    /// The root name is matched case-insensitively and an unknown root throws. Remove only reaches
    /// this with Data, because the validation loop rejects every other root first.
    /// </summary>
    private static string ResolveTarget(string gameRoot, string documentsRoot, string targetRoot, string relativePath) => targetRoot.ToLowerInvariant() switch
    {
        "gameroot" => SafePaths.UnderRoot(gameRoot, relativePath), "data" => SafePaths.UnderRoot(Path.Combine(gameRoot, "Data"), relativePath),
        "documentsmygames" => SafePaths.UnderRoot(documentsRoot, relativePath), _ => throw new InvalidDataException("Неизвестная целевая область: " + targetRoot)
    };

    /// <summary>
    /// Writes to a uniquely named temporary file next to the state, then moves it over the old one,
    /// so the state file is replaced in one move rather than rewritten in place.
    /// </summary>
    private static void WriteState(string path, InstallState state)
    {
        var tmp = path + ".manual-removal-" + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonSupport.Options), new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Restores snapshots newest first. A snapshot marked as not existing causes the file to be
    /// deleted; snapshots taken in this class always mark the file as existing.
    /// </summary>
    private static void RestoreProfiles(IEnumerable<ProfileSnapshot> snapshots)
    {
        foreach (var snapshot in snapshots.Reverse())
        {
            if (snapshot.Existed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(snapshot.Path)!);
                File.WriteAllBytes(snapshot.Path, snapshot.Content);
            }
            else if (File.Exists(snapshot.Path)) File.Delete(snapshot.Path);
        }
    }

    /// <summary>
    /// The report lists the selected groups with their file counts and every moved file with its
    /// hash and whether an original was restored, alongside the result messages.
    /// </summary>
    private static void WriteReport(string removalRoot, IEnumerable<InstalledContentGroup> groups,
        IEnumerable<RemovalWorkItem> completed, OperationResult result, bool installStateUpdated)
    {
        var report = new
        {
            CreatedUtc = DateTimeOffset.UtcNow, RemovedFrom = @"Skyrim\Data", InstallStateUpdated = installStateUpdated,
            SelectedGroups = groups.Select(group => new { group.DisplayName, group.Origin, Files = group.Files.Count }),
            Files = completed.Select(item => new { item.Candidate.TargetRoot, item.Candidate.RelativePath, item.Candidate.InstalledHash, RestoredOriginal = item.OriginalBackupPath != null }),
            Messages = result.Messages
        };
        File.WriteAllText(Path.Combine(removalRoot, "removal-report.json"), JsonSerializer.Serialize(report, JsonSupport.Options), new UTF8Encoding(false));
    }

    /// <summary>
    /// Trims only the root, then normalises the path, so ("Data", "/meshes/a.nif") becomes
    /// "Data|meshes\a.nif". Lookups using this key ignore case.
    /// </summary>
    internal static string ManifestKey(string targetRoot, string relativePath)
        => targetRoot.Trim() + "|" + relativePath.Replace('/', '\\').TrimStart('\\');
    /// <summary>
    /// True only for exactly 64 hex digits in either case; null gives false.
    /// </summary>
    private static bool IsSha256(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// One scanned file: its relative path in backslash form, its full path for hashing and its
    /// size at scan time.
    /// </summary>
    private sealed record DataFileIndex(string RelativePath, string FullPath, long Size);
    private sealed record PendingGroup(string Id, string DisplayName, string Origin, List<DataFileIndex> Files);
    /// <summary>
    /// Tracks one file through a removal. ExistedBefore and CurrentBackupPath are filled in during
    /// the move, so rollback knows what to put back and from where.
    /// </summary>
    private sealed class RemovalWorkItem
    {
        internal InstalledContentFileCandidate Candidate { get; }
        internal string TargetPath { get; }
        internal string? OriginalBackupPath { get; }
        internal bool ExistedBefore { get; set; }
        internal string? CurrentBackupPath { get; set; }

        internal RemovalWorkItem(InstalledContentFileCandidate candidate, string targetPath, string? originalBackup)
        {
            Candidate = candidate;
            TargetPath = targetPath;
            OriginalBackupPath = originalBackup;
        }
    }
    private sealed record ProfileSnapshot(string Path, bool Existed, byte[] Content);
}
