/*
 * Installs an update package, mod archive or single plugin into a Skyrim folder that already holds
 * this pack's install state, and records each change so a failure can be undone. Install picks a
 * reader by extension: plugins become one Data entry, ZIP files use ZipArchive, and other archives
 * go through SevenZipService, either streamed per entry or, for qualifying manifests, extracted
 * directly into the game root. All routes meet in InstallEntries, which validates the manifest,
 * moves replaced and deleted files into the engine cache under a per-run id, writes the payload,
 * updates plugins.txt, loadorder.txt and INI files, then saves the state. On failure, recorded
 * snapshots are replayed in reverse before the exception is rethrown.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace SolmeDor;

/// <summary>
/// Установка обычного ZIP-пакета обновления, в котором первый уровень соответствует Skyrim root/Data/Documents целям.
/// Перед записью сохраняется cache старых файлов; ошибка возвращает состояние к началу операции.
/// </summary>
public sealed class UpdatePackageInstaller
{
    /// <summary>
    /// Supplies the pack id that both the installed state and any manifest PackageId must match,
    /// and is handed to every UserModStore this class creates.
    /// </summary>
    private readonly PackageContext _ctx;
    /// <summary>
    /// Supplies the install-state path and the cache directory for a game root. Every install route
    /// reaches the state-file existence check in InstallEntries, so nothing is written for a game
    /// folder without a prior pack installation.
    /// </summary>
    private readonly InstallEngine _engine;
    /// <summary>
    /// Built once from the context's 7-Zip path and used for listing, reading the manifest text,
    /// per-entry extraction and the bulk extraction of direct mode.
    /// </summary>
    private readonly SevenZipService _sevenZip;
    /// <summary>
    /// Optional sinks; when null, logging and progress reporting are skipped through the
    /// null-conditional calls.
    /// </summary>
    private readonly Action<string>? _log;
    private readonly Action<InstallProgress>? _progress;

    public UpdatePackageInstaller(PackageContext ctx, InstallEngine engine, Action<string>? log = null, Action<InstallProgress>? progress = null)
    {
        // The SevenZipService is created here rather than injected, so every installer instance
        // gets its own service bound to the configured 7-Zip path.
        _ctx = ctx; _engine = engine; _sevenZip = new SevenZipService(ctx.SevenZipPath); _log = log; _progress = progress;
    }

    /// <summary>Файл существует и не относится к типам, запрещённым для отдельной установки.</summary>
    internal static bool IsSelectableUpdateFile(string path)
    {
        // The extension lookup ignores case, so "Tool.EXE" is rejected like "tool.exe"; a file
        // with no extension yields an empty string, which is not in the blocked set and therefore
        // passes.
        return File.Exists(path) && !BlockedStandaloneExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// Uses the file-dialog filter format in which a description and its semicolon-separated
    /// patterns alternate, all separated by '|'; the first pair is the default selection and covers
    /// archives and loose plugins together.
    /// </summary>
    internal const string FileDialogFilter =
        "Моды и обновления (*.zip;*.7z;*.rar;*.esp;*.esl;*.esm)|*.zip;*.7z;*.rar;*.esp;*.esl;*.esm|" +
        "Архивы (*.zip;*.7z;*.rar;*.tar;*.tgz;*.gz;*.bz2;*.xz;*.cab;*.001)|" +
        "*.zip;*.7z;*.rar;*.tar;*.tgz;*.gz;*.bz2;*.xz;*.cab;*.001|" +
        "Плагины Skyrim (*.esp;*.esl;*.esm)|*.esp;*.esl;*.esm|" +
        "Все файлы (*.*)|*.*";

    public Task<OperationResult> InstallAsync(string gameRoot, string documentsRoot, string zipPath, CancellationToken token = default)
    {
        // Falls back to the per-user local application data folder for Skyrim Special Edition,
        // which is where the plugins.txt and loadorder.txt that PreparePluginUpdate and
        // ApplyPluginUpdate read and write are expected.
        var profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skyrim Special Edition");
        return InstallAsync(gameRoot, documentsRoot, profileRoot, zipPath, token);
    }

    public Task<OperationResult> InstallAsync(string gameRoot, string documentsRoot, string profileRoot, string zipPath, CancellationToken token = default)
    {
        // The whole installation runs on a thread-pool thread. Passing the token to Task.Run means
        // an already-cancelled token cancels the task before Install starts; once running,
        // cancellation depends on the ThrowIfCancellationRequested checks inside.
        return Task.Run(() => Install(gameRoot, documentsRoot, profileRoot, zipPath, token), token);
    }

    private OperationResult Install(string gameRoot, string documentsRoot, string profileRoot, string packagePath, CancellationToken token)
    {
        // ReportProgress never lets the percentage drop below the last value, so the floor is
        // reset here; otherwise a second install on the same instance would start stuck at the
        // previous run's 100.
        _lastProgressPercent = 0;
        ReportProgress("Подготовка обновления или мода", 0);
        // Existence is checked before the extension so that a missing file always produces
        // FileNotFoundException with the path attached.
        if (!File.Exists(packagePath)) throw new FileNotFoundException("Выберите существующий архив мода, пакет обновления или ESP/ESL/ESM.", packagePath);
        var extension = Path.GetExtension(packagePath);
        ReportProgress("Проверка выбранного пакета", 2);
        // Blocked types are rejected before anything else is tried, so an executable renamed into
        // an archive list never reaches 7-Zip or the plugin path.
        if (BlockedStandaloneExtensions.Contains(extension))
            throw new InvalidDataException("Этот тип нельзя устанавливать отдельным файлом: " + extension + ". Поместите ресурс в архив с правильной структурой мода.");
        // Loose .esp, .esl and .esm files skip archive handling entirely and are installed as a
        // single Data entry.
        if (LoosePluginExtensions.Contains(extension))
            return InstallLoosePlugin(gameRoot, documentsRoot, profileRoot, packagePath, token);
        // Only ".zip" uses System.IO.Compression; every other extension, for example ".7z",
        // ".rar", ".tar" or a ".001" volume, is handed to 7-Zip.
        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return InstallZip(gameRoot, documentsRoot, profileRoot, packagePath, packagePath, token);
        return InstallSevenZipArchive(gameRoot, documentsRoot, profileRoot, packagePath, token);
    }

    private OperationResult InstallLoosePlugin(string gameRoot, string documentsRoot, string profileRoot, string pluginPath, CancellationToken token)
    {
        ReportProgress("Прямая установка отдельного плагина", 5);
        // Using the plugin's own directory as the root makes FullName just the file name, for
        // example "MyMod.esp", which also becomes its Data-relative path below.
        var definition = UpdateInputFile.FromExtractedFile(Path.GetDirectoryName(pluginPath)!, pluginPath);
        // The route is given explicitly as ("Data", file name), bypassing Route; with a default
        // manifest there is no file list, and ResolvePluginPlacements later adds an enabled
        // placement for the plugin at the end of both profile lists.
        return InstallEntries(gameRoot, documentsRoot, profileRoot, pluginPath,
            new UpdatePackageManifest(),
            [(definition, "Data", Path.GetFileName(pluginPath))],
            token);
    }

    private OperationResult InstallSevenZipArchive(string gameRoot, string documentsRoot, string profileRoot, string archivePath, CancellationToken token)
    {
        // The state file is checked before listing the archive so that an uninstalled game folder
        // fails quickly, without spending time on a possibly large 7-Zip listing.
        if (!File.Exists(_engine.StatePath(gameRoot))) throw new InvalidOperationException("Сначала установите сборку Solrotor в выбранную папку Skyrim.");
        ReportProgress("Проверка архива обновления", 3);
        // The full listing, directories and the manifest included, is checked for unsafe paths
        // before any entry content is read or extracted, so one bad entry rejects the whole
        // archive.
        var archiveEntries = _sevenZip.ListEntryDetails(archivePath);
        if (archiveEntries.Any(entry => !SafePaths.IsSafeRelative(entry.Path))) throw new InvalidDataException("Архив содержит небезопасный путь.");
        ReportProgress("Состав архива проверен", 5);
        // The manifest is recognised only at the archive root. A solrotor-update.json in a subfolder
        // is treated as payload.
        var manifestEntry = archiveEntries.FirstOrDefault(entry => !entry.IsDirectory && entry.Path.Replace('/', '\\').TrimStart('\\')
            .Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase));
        // A manifest that deserializes to null is treated like an absent one, giving a default
        // manifest whose route and format checks then apply in InstallEntries.
        var manifest = manifestEntry is null
            ? new UpdatePackageManifest()
            : JsonSerializer.Deserialize<UpdatePackageManifest>(
                _sevenZip.ReadTextEntry(archivePath, manifestEntry.Path), JsonSupport.Options) ?? new UpdatePackageManifest();
        // The payload excludes directories, the root manifest and companion entries such as
        // readmes, checksum lists and the Client folder; only what remains is routed and
        // installed.
        var payloadEntries = archiveEntries
            .Where(entry => !entry.IsDirectory
                && !entry.Path.Replace('/', '\\').TrimStart('\\')
                    .Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase)
                && !IsNonInstallableCompanionEntry(entry.Path))
            .ToList();
        if (manifestEntry is not null)
        {
            // Routing here runs outside the try below, so an unsafe or conflicting route raises
            // InvalidDataException directly. Each input extracts its entry through 7-Zip only when
            // asked, so building this list reads no file content.
            var manifestInputs = payloadEntries
                .Select(entry => UpdateInputFile.FromSevenZip(entry.Path, entry.Size,
                    destination => _sevenZip.ExtractEntryToFile(archivePath, entry.Path, destination)))
                .Select(entry => Route(entry, manifest.Files))
                .ToList();
            // Direct mode needs format 2 or later and a non-empty file list. It also needs no INI
            // merges and every routed file stored in the archive at its own Data path, since 7-Zip
            // extracts the entries as they are into the game root. Anything else falls back to
            // per-entry streaming below.
            var direct = payloadEntries.Count > 0 && manifest.FormatVersion >= 2
                         && manifest.Files.Count > 0 && manifest.IniMerges.Count == 0
                         && manifestInputs.All(file => file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                             && file.Entry.FullName.Replace('/', '\\').TrimStart('\\').Equals("Data\\" + file.RelativePath, StringComparison.OrdinalIgnoreCase));
            // Diagnostic log only; preciseRoutes counts manifest files carrying an explicit
            // sourcePath, which Route prefers over the first-folder convention.
            _log?.Invoke($"Проверка прямого режима: format={manifest.FormatVersion}; files={manifest.Files.Count:N0}; payload={payloadEntries.Count:N0}; preciseRoutes={manifest.Files.Count(file => !string.IsNullOrWhiteSpace(file.SourcePath)):N0}; direct={direct}; deletes={manifest.DeleteFiles.Count}; deleteDirectories={manifest.DeleteDirectories.Count}; ini={manifest.IniMerges.Count}.");
            if (direct)
            {
                _log?.Invoke($"Прямая установка архива: {manifestInputs.Count:N0} файлов; полные incoming/staging-копии не создаются.");
                // Passing directArchivePath and directArchiveEntries makes InstallEntries hand off
                // to InstallDirectDataArchive after its shared validation, instead of streaming
                // each entry through a temporary file.
                return InstallEntries(
                    gameRoot,
                    documentsRoot,
                    profileRoot,
                    archivePath,
                    manifest,
                    manifestInputs,
                    token,
                    directArchivePath: archivePath,
                    directArchiveEntries: payloadEntries.Select(entry => entry.Path).ToList());
            }
        }
        // Errors other than InvalidDataException during listing, routing or installation are
        // reported as an unrecognised archive, with the original as the inner exception.
        // Validation errors, cancellation and I/O failures pass through unchanged.
        try
        {
            // An archive left with nothing after filtering, for example one holding only
            // README.txt and a .md file, is rejected here rather than as an empty update later.
            if (payloadEntries.Count == 0) throw new InvalidDataException("Архив не содержит файлов: " + Path.GetFileName(archivePath));
            // Each entry is extracted individually into the temporary file that InstallEntries
            // chooses, so disk usage at any moment stays around one payload file plus the backups.
            var inputs = payloadEntries
                .Select(entry => UpdateInputFile.FromSevenZip(entry.Path, entry.Size,
                    destination =>
                    {
                        _sevenZip.ExtractEntryToFile(archivePath, entry.Path, destination);
                    }))
                .Select(entry => Route(entry, manifest.Files))
                .ToList();
            _log?.Invoke($"Потоковая установка архива: {inputs.Count:N0} файлов; полная промежуточная распаковка не создаётся.");
            // Without a direct-mode manifest, this is the same path used for ZIP packages:
            // per-entry temp file, verification, backup of the original, then replacement.
            return InstallEntries(gameRoot, documentsRoot, profileRoot, archivePath, manifest, inputs, token);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or IOException))
        {
            throw new InvalidDataException("Файл не распознан как поддерживаемый архив мода: "
                                           + Path.GetFileName(archivePath), ex);
        }
    }

    private OperationResult InstallZip(string gameRoot, string documentsRoot, string profileRoot, string zipPath, string sourcePath, CancellationToken token)
    {
        // The same path is passed as both the package to open and the source name recorded in
        // state; the source name becomes the ArchiveId suffix and the fallback version string.
        if (!File.Exists(zipPath)) throw new FileNotFoundException("Не найден временный ZIP-пакет обновления.", zipPath);
        ReportProgress("Чтение ZIP-пакета", 4);
        // The archive stays open until InstallEntries returns, which is required because each
        // UpdateInputFile from FromZip opens its entry stream lazily during installation and again
        // in RecordReleaseFiles.
        using var zip = ZipFile.OpenRead(zipPath);

        // Only an entry named exactly solrotor-update.json at the archive root is read as the
        // manifest; without it a default manifest is used.
        var updatePackageManifest = ReadMetadata(zip);
        // Entries with an empty Name are directory entries and are dropped; the manifest and
        // companion files are excluded before routing, the same way as in the 7-Zip path.
        var files = zip.Entries
            .Where(entry => !string.IsNullOrEmpty(entry.Name))
            .Where(entry => !entry.FullName.Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase)
                            && !IsNonInstallableCompanionEntry(entry.FullName))
            .Select(entry => UpdateInputFile.FromZip(entry))
            .Select(entry => Route(entry, updatePackageManifest.Files))
            .ToList();
        return InstallEntries(gameRoot, documentsRoot, profileRoot, sourcePath, updatePackageManifest, files, token);
    }

    /// <summary>
    /// Shared core for all package types. It validates routes and manifest rules, drops conditional
    /// files that do not apply, then either delegates to direct extraction or streams each entry
    /// with backups, and finally records release data and saves the state. Files moved aside are
    /// kept in the cache under a per-run id so the catch block can put them back.
    /// </summary>
    private OperationResult InstallEntries(
        string gameRoot,
        string documentsRoot,
        string profileRoot,
        string sourcePath,
        UpdatePackageManifest updatePackageManifest,
        List<(UpdateInputFile Entry, string TargetRoot, string RelativePath)> list,
        CancellationToken token,
        string? directArchivePath = null,
        IReadOnlyList<string>? directArchiveEntries = null)
    {
        ReportProgress("Проверка структуры обновления", 6);
        // Repeated here because the ZIP and loose-plugin routes reach this method without any
        // earlier state check.
        if (!File.Exists(_engine.StatePath(gameRoot))) throw new InvalidOperationException("Сначала установите сборку Solrotor в выбранную папку Skyrim.");
        // A state file whose JSON deserializes to null is reported as corrupt rather than treated
        // as empty.
        var installState = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(_engine.StatePath(gameRoot)), JsonSupport.Options) ?? throw new InvalidDataException("install-state.json некорректен");
        // The installed pack must be the one this context manages; comparison ignores case.
        if (!installState.PackId.Equals(_ctx.Package.PackId, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Установленное состояние принадлежит другому пакету.");

        // Accepted manifest formats are 1 to 8 inclusive; a default or format-1 manifest needs no
        // file list, while later features are gated by version in the validators below, for
        // example deleteFiles needs 4 and release transitions need 8.
        if (updatePackageManifest.FormatVersion is < 1 or > 8) throw new InvalidDataException("Неподдерживаемая версия формата update: " + updatePackageManifest.FormatVersion);
        // An empty or whitespace PackageId skips the check, so unlabelled packages are accepted
        // for any pack.
        if (!string.IsNullOrWhiteSpace(updatePackageManifest.PackageId) && !updatePackageManifest.PackageId.Equals(_ctx.Package.PackId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ZIP предназначен для другого пакета: " + updatePackageManifest.PackageId);
        // This also catches the loose-plugin and ZIP routes, which do not check for an empty
        // payload themselves.
        if (list.Count == 0) throw new InvalidDataException("ZIP обновления не содержит файлов.");
        // Keys join target root and relative path with '|' and compare without case, so
        // "Data\Meshes\a.nif" and "meshes\a.nif" both become Data|…a.nif and the second is
        // rejected as a duplicate target.
        var seenZipTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (Entry, TargetRoot, RelativePath) in list)
        {
            if (!seenZipTargets.Add(TargetRoot + "|" + RelativePath))
                throw new InvalidDataException("В ZIP повторяется целевой путь: " + TargetRoot + ":" + RelativePath);
            // Each routed path is checked for the doubled Data\Data prefix and mod-manager
            // bookkeeping files, then against the machine-specific file policy.
            EnsureUpdatePathAllowed(TargetRoot, RelativePath);
            MachineSpecificFilePolicy.EnsureAllowed(TargetRoot, RelativePath);
            // Paths under the client's own state and report folders in the game root may never be
            // written by a package, whatever route produced them.
            if (TargetRoot.Equals("GameRoot", StringComparison.OrdinalIgnoreCase) && (RelativePath.StartsWith(".solrotor-client\\", StringComparison.OrdinalIgnoreCase) || RelativePath.StartsWith(".solrotor-client-reports\\", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("ZIP не может изменять служебное состояние Solrotor Client: " + RelativePath);
        }
        // Order matters: the manifest files are validated and normalised first because the
        // release, delete, placement and conditional checks below look up entries by the keys
        // built here, and an empty dictionary means the package carries no hash list.
        var manifestFilesByKey = ValidateManifestFiles(updatePackageManifest, list);
        ValidateReleaseTransition(updatePackageManifest, installState);
        // deleteFiles must be normalised before deleteDirectories, which checks for overlap with
        // them, and before PrepareVortexSourceRetirements, which needs clean paths and validated
        // expected hashes.
        var deleteFiles = ValidateDeleteFiles(updatePackageManifest, list);
        var deleteDirectories = ValidateDeleteDirectories(updatePackageManifest, list, deleteFiles);
        var vortexSourceRetirements = PrepareVortexSourceRetirements(gameRoot, deleteFiles);
        // Placements are resolved first, adding implicit entries for payload plugins, so that
        // ValidatePluginPlacements checks the declared and the added placements together.
        var pluginPlacements = ResolvePluginPlacements(updatePackageManifest.PluginPlacements, list);
        ValidatePluginPlacements(pluginPlacements, list);
        ValidateIniMerges(updatePackageManifest.IniMerges);
        ReportProgress("Структура обновления проверена", 8);

        // Copies of the unfiltered payload and of the original state entries are kept:
        // RecordReleaseFiles needs conditional files that the filter below may drop, and
        // RestoreMatchingLayerStates puts back pre-update entries.
        var allUpdateFiles = list.ToList();
        var originalStateFiles = installState.Files.ToList();
        // A user-mod store is opened only when its registry already exists; it is used below to
        // judge conditional files against a tracked base hash when the live file is overridden.
        var existingStore = UserModStore.HasRegistry(gameRoot) ? new UserModStore(_ctx, gameRoot, profileRoot) : null;
        // Drops conditional entries, those with MatchCurrentSha256, whose current target does not
        // carry the required hash; a missing target never matches, so such a file is only
        // replaced, never newly created.
        list = list.Where(f => {
            var item = manifestFilesByKey.GetValueOrDefault(ManifestKey(f.TargetRoot, f.RelativePath));
            if (item?.MatchCurrentSha256 is not { } required) return true;
            var target = ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath);
            bool match = File.Exists(target) && Hashing.Matches(target, required);
            // When a user mod overrides the Data file and the entry is not a layer update, the
            // live file is the user's copy, so the hash recorded for the base file is compared
            // instead.
            if (!item.UpdateMatchingLayer && f.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                existingStore?.IsOverridden(f.RelativePath) == true)
                match = string.Equals(existingStore.TrackedBaseHash(f.RelativePath), required, StringComparison.OrdinalIgnoreCase);
            if (!match) _log?.Invoke("Условный ресурс не требуется для установленного варианта: " + f.RelativePath);
            return match;
        }).ToList();
        // Collects the definitions of surviving entries that update a user layer in place; they
        // are passed on so the base update knows which layers change.
        var matchingLayers = list.Select(f => manifestFilesByKey.GetValueOrDefault(ManifestKey(f.TargetRoot, f.RelativePath)))
            .Cast<UpdateFileDefinition?>().Where(f => f?.UpdateMatchingLayer == true).Cast<UpdateFileDefinition>().ToList();
        // Every file this run may touch is listed for the user base update: install targets,
        // delete targets, every file currently inside directories to be deleted, and each INI
        // merge target under the documents root.
        var userBaseUpdate = BeginUserBaseUpdate(gameRoot, documentsRoot, profileRoot,
            list.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath)).Concat(
                deleteFiles.Select(f => ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath))).Concat(
                deleteDirectories.SelectMany(f => {
                    var target = ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath);
                    return Directory.Exists(target) ? Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories) : [];
                })).Concat(
                updatePackageManifest.IniMerges.Select(m => SafePaths.UnderRoot(documentsRoot, m.RelativePath))),
            updatePackageManifest, matchingLayers);
        // The outer try only guarantees that the user base update is disposed on every exit;
        // Complete is called solely on the two success paths.
        try {
        // A SkipIfChanged delete is dropped when the file exists with a different hash, so user
        // edits survive; a missing file keeps the entry, which then counts as already absent.
        deleteFiles = [.. deleteFiles.Where(f => {
            var p = ResolveTarget(gameRoot, documentsRoot, f.TargetRoot, f.RelativePath);
            bool ok = !f.SkipIfChanged || !File.Exists(p) || Hashing.Matches(p, f.ExpectedSha256);
            if (!ok) _log?.Invoke("Изменённый пользователем ресурс сохранён: " + f.RelativePath);
            return ok;
        })];
        // All delete hashes are checked before any file is moved, so a mismatch aborts with
        // nothing changed. ForceDelete entries and entries without an expected hash skip this
        // check.
        foreach (var deleteFile in deleteFiles)
        {
            var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteFile.TargetRoot, deleteFile.RelativePath);
            if (File.Exists(targetPath) && !deleteFile.ForceDelete && !string.IsNullOrWhiteSpace(deleteFile.ExpectedSha256) &&
                !Hashing.Matches(targetPath, deleteFile.ExpectedSha256))
                throw new InvalidDataException("Удаляемый файл изменён и не прошёл SHA-256 проверку: " + deleteFile.TargetRoot + ":" + deleteFile.RelativePath);
        }
        // Directory contents are validated up front for the same reason; they are checked again
        // right before each move.
        foreach (var deleteDirectory in deleteDirectories)
        {
            var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteDirectory.TargetRoot, deleteDirectory.RelativePath);
            ValidateDeleteDirectoryContents(targetPath, deleteDirectory);
        }
        // Direct mode returns the result of InstallDirectDataArchive, which has already saved the
        // state; release files and layer entries are then applied and the state is written once
        // more before the base update completes.
        if (directArchivePath is not null && directArchiveEntries is not null)
        {
            var directResult = InstallDirectDataArchive(gameRoot, documentsRoot, profileRoot, sourcePath, directArchivePath,
                list.Select(f => f.Entry.FullName).ToList(), updatePackageManifest, list, installState, manifestFilesByKey, deleteFiles, deleteDirectories,
                vortexSourceRetirements, pluginPlacements, token);
            RecordReleaseFiles();
            RestoreMatchingLayerStates();
            WriteState(_engine.StatePath(gameRoot), installState);
            userBaseUpdate?.Complete();
            return directResult;
        }
        // The run id combines a UTC timestamp with eight hex characters of a new GUID; every cache
        // path of this run lives under Updates\<id>, which keeps backups from separate runs apart.
        var updateId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        var backupRoot = _engine.CacheDirectory(gameRoot);
        // These lists record completed steps in order; the catch block walks them in reverse to
        // undo exactly what was done.
        var installedFiles = new List<InstalledFileState>();
        var profileSnapshots = new List<ProfileSnapshot>();
        var iniProfileSnapshots = new List<ProfileSnapshot>();
        var deletedSnapshots = new List<DeletedFileSnapshot>();
        var deletedDirSnapshots = new List<DeletedDirectorySnapshot>();
        try
        {
            // The total uses at least one byte, so the progress division below never divides by
            // zero even for a package of empty files.
            var payloadBytes = Math.Max(1L, list.Sum(tuple => Math.Max(0L, tuple.Entry.Length)));

            ReportProgress("Перемещение заменяемых файлов в cache", 10);
            // Staging sources are moved out before Data files are touched;
            // RestoreVortexSourceRetirements in the catch block moves them back.
            ApplyVortexSourceRetirements(vortexSourceRetirements, backupRoot, updateId, token);

            foreach (var deleteFile in deleteFiles)
            {
                token.ThrowIfCancellationRequested();
                var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteFile.TargetRoot, deleteFile.RelativePath);
                string? deletedBackup = null;
                if (File.Exists(targetPath))
                {
                    // The deleted file is moved, not erased, into
                    // Updates\<id>\Deleted\<root>\<path> in the cache, so rollback can restore it
                    // byte for byte.
                    deletedBackup = CacheStorage.MoveFile(targetPath, backupRoot, Path.Combine("Updates", updateId,
                        "Deleted", deleteFile.TargetRoot, deleteFile.RelativePath));
                }
                // All state entries for the deleted path are captured with their indexes before
                // removal; removing in descending index order keeps the lower indexes still valid
                // while the loop runs.
                var removedStateEntries = installState.Files
                    .Select((state, index) => (index, state))
                    .Where(entry => entry.state.TargetRoot.Equals(deleteFile.TargetRoot, StringComparison.OrdinalIgnoreCase)
                                    && entry.state.RelativePath.Equals(deleteFile.RelativePath, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var entry in removedStateEntries.OrderByDescending(entry => entry.index))
                    installState.Files.RemoveAt(entry.index);
                // A snapshot is added even when the file was already missing, so that the removed
                // state entries are reinserted on rollback.
                deletedSnapshots.Add(new DeletedFileSnapshot(targetPath, deletedBackup, removedStateEntries));
                _log?.Invoke((deletedBackup is null ? "Уже отсутствует: " : "Удалён: ") + deleteFile.TargetRoot + ":" + deleteFile.RelativePath);
            }

            foreach (var deleteDirectory in deleteDirectories)
            {
                token.ThrowIfCancellationRequested();
                var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteDirectory.TargetRoot, deleteDirectory.RelativePath);
                string? deletedDirectoryBackup = null;
                if (Directory.Exists(targetPath))
                {
                    // Contents are revalidated immediately before the move, narrowing the gap
                    // between the earlier check and the actual removal.
                    ValidateDeleteDirectoryContents(targetPath, deleteDirectory);
                    deletedDirectoryBackup = CacheStorage.MoveDirectory(targetPath, backupRoot, Path.Combine("Updates", updateId,
                        "DeletedDirectories", deleteDirectory.TargetRoot, deleteDirectory.RelativePath));
                }
                // State entries for the directory itself and every file beneath it are removed and
                // returned with their indexes for rollback.
                var removedStateEntries = RemoveDirectoryStateEntries(installState, deleteDirectory);
                deletedDirSnapshots.Add(new DeletedDirectorySnapshot(targetPath, deletedDirectoryBackup, removedStateEntries));
                _log?.Invoke((deletedDirectoryBackup is null ? "Каталог уже отсутствует: " : "Удалён каталог: ") +
                             deleteDirectory.TargetRoot + ":" + deleteDirectory.RelativePath);
            }
            // The new plugin order is computed after deletions but before any payload file is
            // written, so an anchor or cycle error aborts while the only changes are cache moves
            // that the catch block reverses.
            var preparedPluginUpdate = PreparePluginUpdate(profileRoot, installState, pluginPlacements, deleteFiles);

            long installedBytes = 0;
            // Each payload file goes through the same steps: extract to a temp file, verify, move
            // any original into the cache, then rename the temp file over the target.
            foreach (var (Entry, TargetRoot, RelativePath) in list)
            {
                token.ThrowIfCancellationRequested();
                var targetPath = ResolveTarget(gameRoot, documentsRoot, TargetRoot, RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                // The temporary file sits beside its target, so the final File.Move is a rename
                // within the same directory rather than a cross-volume copy.
                var temp = targetPath + ".solrotor-update-" + Guid.NewGuid().ToString("N") + ".tmp";
                var installedBefore = installedBytes;
                try
                {
                    // Progress spans 20 to 88 percent by bytes: with payloadBytes 1000 and 500
                    // already installed, halfway through a 200-byte entry gives 20 + 600 * 68 /
                    // 1000 = 60. Min caps an entry that reports more than its recorded length.
                    Entry.ExtractToFile(temp, true, copiedBytes =>
                    {
                        token.ThrowIfCancellationRequested();
                        var installed = Math.Min(payloadBytes, installedBefore + Math.Max(0L, copiedBytes));
                        ReportProgress("Прямая распаковка файлов обновления", 20 + (int)(installed * 68L / payloadBytes));
                    });
                }
                catch { if (File.Exists(temp)) File.Delete(temp); throw; }
                // Verification happens only when the manifest lists files; ValidateManifestFiles
                // has guaranteed that every surviving entry then has a definition, so the indexer
                // cannot miss.
                if (manifestFilesByKey.Count > 0)
                {
                    var manifestEntry = manifestFilesByKey[ManifestKey(TargetRoot, RelativePath)];
                    var actual = new FileInfo(temp);
                    if (actual.Length != manifestEntry.Size || !Hashing.Matches(temp, manifestEntry.Sha256))
                    {
                        File.Delete(temp);
                        throw new InvalidDataException("Файл update не прошёл SHA-256/size проверку: " + TargetRoot + ":" + RelativePath);
                    }
                }
                // The original's hash is taken before it is moved, for the state record that later
                // restore operations can compare against.
                bool hadOriginal = File.Exists(targetPath);
                var originalHash = hadOriginal ? Hashing.Sha256(targetPath) : null;
                string? backupRelative = null;
                if (hadOriginal)
                {
                    // The original is moved into Updates\<id>\<root>\<path> in the cache; its path
                    // relative to the cache root is what the state stores.
                    var backupPath = CacheStorage.MoveFile(targetPath, backupRoot, Path.Combine("Updates", updateId, TargetRoot, RelativePath));
                    backupRelative = Path.GetRelativePath(backupRoot, backupPath);
                }
                // If the rename fails, the original is put back at once, because this file is not
                // yet in installedFiles and the outer rollback would not see it.
                try { File.Move(temp, targetPath, true); }
                catch { if (backupRelative != null) CacheStorage.RestoreFile(SafePaths.UnderRoot(backupRoot, backupRelative), targetPath); throw; }

                var installedFile = new InstalledFileState
                {
                    TargetRoot = TargetRoot,
                    RelativePath = RelativePath,
                    InstalledHash = manifestFilesByKey.Count > 0 ? manifestFilesByKey[ManifestKey(TargetRoot, RelativePath)].Sha256 : Hashing.Sha256(targetPath),
                    InstalledSize = new FileInfo(targetPath).Length,
                    ArchiveId = "update:" + Path.GetFileName(sourcePath),
                    HadOriginal = hadOriginal,
                    OriginalHash = originalHash,
                    BackupRelativePath = backupRelative,
                    InstalledByPack = true
                };
                // The same object goes into the state and into installedFiles, so rollback can
                // remove exactly this entry by reference.
                installState.Files.Add(installedFile);
                installedFiles.Add(installedFile);
                _log?.Invoke("Обновлён: " + TargetRoot + ":" + RelativePath);
                installedBytes += Math.Max(0L, Entry.Length);
                // Progress is reported after each file by cumulative bytes, using the same 20 to
                // 88 percent mapping as inside the extraction callback.
                ReportProgress("Установка файлов обновления и модов", 20 + (int)(installedBytes * 68L / payloadBytes));
            }

            ReportProgress("Синхронизация plugins.txt и loadorder.txt", 94);
            if (preparedPluginUpdate is not null)
            {
                // Plugin lists are written only after every payload file is in place, so the
                // synchronizer sees the new plugins present in Data.
                ApplyPluginUpdate(profileRoot, Path.Combine(gameRoot, "Data"), backupRoot, updateId, installState,
                    preparedPluginUpdate, profileSnapshots);
                // The resolved plan replaces the stored one and becomes the base that the next
                // update merges against in PreparePluginUpdate.
                installState.ResolvedPluginPlan = preparedPluginUpdate.Plan;
                installState.PluginPlan = preparedPluginUpdate.Plan.Id;
            }
            // INI merges run last among file changes; their entries are also appended to
            // installedFiles, so the reverse loop in the catch block handles them as well.
            ApplyIniMerges(documentsRoot, backupRoot, updateId, installState, updatePackageManifest.IniMerges,
                installedFiles, iniProfileSnapshots);

            ReportProgress("Сохранение состояния обновления", 98);
            // Without a manifest version the archive file name without extension is used, so
            // "Patch-2.zip" records "Patch-2".
            var version = string.IsNullOrWhiteSpace(updatePackageManifest.Version) ? Path.GetFileNameWithoutExtension(sourcePath) : updatePackageManifest.Version;
            ApplyReleaseVersion(updatePackageManifest, installState);
            // Version names are recorded once, ignoring case, so reinstalling the same update does
            // not add duplicates.
            if (!installState.InstalledUpdates.Contains(version, StringComparer.OrdinalIgnoreCase))
                installState.InstalledUpdates.Add(version);
            // Release files and layer entries are adjusted before the state is written, so the
            // saved state already holds the collapsed entries and the restored layer tracking.
            RecordReleaseFiles();
            RestoreMatchingLayerStates();
            WriteState(_engine.StatePath(gameRoot), installState);
            userBaseUpdate?.Complete();
            ReportProgress("Обновление или мод установлены", 100);

            return new OperationResult
            {
                Operation = "update",
                Success = true,
                Messages =
                [
                    "Установлено файлов: " + installedFiles.Count,
                    "Удалено устаревших файлов: " + deletedSnapshots.Count(snapshot => snapshot.BackupPath is not null),
                    "Удалено устаревших каталогов: " + deletedDirSnapshots.Count(snapshot => snapshot.BackupPath is not null),
                    "Исключено конфликтующих файлов из Vortex staging: " + vortexSourceRetirements.Count,
                    "Версия: " + version
                ]
            };
        }
        catch
        {
            // INI and profile snapshots are restored first, each list in reverse, then payload
            // files, deleted files, deleted directories and staging sources, reversing the order
            // in which they were changed.
            RestoreProfileSnapshots(iniProfileSnapshots);
            RestoreProfileSnapshots(profileSnapshots);
            foreach (var installedFile in installedFiles.AsEnumerable().Reverse())
            {
                // The installed file is removed and, where an original existed, that original is
                // moved back from the cache; the state entry added for it is dropped.
                var targetPath = ResolveTarget(gameRoot, documentsRoot, installedFile.TargetRoot, installedFile.RelativePath);
                if (File.Exists(targetPath)) File.Delete(targetPath);
                if (installedFile.HadOriginal && installedFile.BackupRelativePath != null)
                {
                    var backup = SafePaths.UnderRoot(backupRoot, installedFile.BackupRelativePath);
                    if (File.Exists(backup)) CacheStorage.RestoreFile(backup, targetPath);
                }
                installState.Files.Remove(installedFile);
            }
            foreach (var deleted in deletedSnapshots.AsEnumerable().Reverse())
            {
                if (deleted.BackupPath is not null && File.Exists(deleted.BackupPath))
                    CacheStorage.RestoreFile(deleted.BackupPath, deleted.TargetPath);
                // Captured entries are reinserted in ascending index order, which rebuilds their
                // original positions; Math.Min keeps an index valid when the list has become
                // shorter.
                foreach (var entry in deleted.StateEntries.OrderBy(entry => entry.Index))
                    installState.Files.Insert(Math.Min(entry.Index, installState.Files.Count), entry.State);
            }
            RestoreDeletedDirectories(deletedDirSnapshots, installState);
            RestoreVortexSourceRetirements(vortexSourceRetirements);
            throw;
        }
        } finally { userBaseUpdate?.Dispose(); }

        // Applies only when the manifest declares a resulting pack version. For each Data file
        // that is not a layer update, the definition replaces any earlier release entry, and
        // duplicate state entries for the path are merged into one.
        void RecordReleaseFiles()
        {
            if (updatePackageManifest.ResultPackVersion is null) return;
            var store = new UserModStore(_ctx, gameRoot, profileRoot);
            foreach (var file in updatePackageManifest.Files.Where(f => f.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) && !f.UpdateMatchingLayer))
            {
                var key = ManifestKey(file.TargetRoot, file.RelativePath);
                // Conditional files may have been skipped on this machine, so they are looked up
                // in the unfiltered payload and stored in the user-mod store, keeping the release
                // copy available even when it was not installed.
                if (file.MatchCurrentSha256 is not null)
                {
                    var source = allUpdateFiles.Single(f => ManifestKey(f.TargetRoot, f.RelativePath).Equals(key, StringComparison.OrdinalIgnoreCase)).Entry;
                    Directory.CreateDirectory(store.Root);
                    var temp = Path.Combine(store.Root, Guid.NewGuid().ToString("N") + ".release.tmp");
                    try
                    {
                        // The entry is extracted again into a temp file inside the store root and
                        // checked against the manifest size and hash before Put.
                        source.ExtractToFile(temp, true, _ => token.ThrowIfCancellationRequested());
                        if (new FileInfo(temp).Length != file.Size || !Hashing.Matches(temp, file.Sha256))
                            throw new InvalidDataException("Условный ресурс выпуска не прошёл SHA-256.");
                        store.Put(temp);
                    }
                    finally
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                }
                // Any earlier definition under the same key is removed first, so ReleaseFiles
                // keeps at most one definition per path, the newest.
                installState.ReleaseFiles.RemoveAll(f => ManifestKey(f.TargetRoot, f.RelativePath).Equals(key, StringComparison.OrdinalIgnoreCase));
                installState.ReleaseFiles.Add(file);
                var tracked = installState.Files
                    .Where(f => ManifestKey(f.TargetRoot, f.RelativePath).Equals(key, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // When a path is tracked more than once, for example installed by the pack and
                // again by this update, the newest entry keeps the first entry's original-file
                // data so that a later restore returns the file that predated both.
                if (tracked.Count > 1)
                {
                    var latest = tracked[^1];
                    var first = tracked[0];
                    latest.HadOriginal = first.HadOriginal;
                    latest.OriginalHash = first.OriginalHash;
                    latest.BackupRelativePath = first.BackupRelativePath;
                    installState.Files.RemoveAll(f => ManifestKey(f.TargetRoot, f.RelativePath).Equals(key, StringComparison.OrdinalIgnoreCase));
                    installState.Files.Add(latest);
                }
            }
            // Delete definitions are recorded the same way, one per key, newest wins.
            foreach (var deleteFile in updatePackageManifest.DeleteFiles)
            {
                var key = ManifestKey(deleteFile.TargetRoot, deleteFile.RelativePath);
                installState.ReleaseDeletes.RemoveAll(d => ManifestKey(d.TargetRoot, d.RelativePath).Equals(key, StringComparison.OrdinalIgnoreCase));
                installState.ReleaseDeletes.Add(deleteFile);
            }
        }

        // Layer-update files are owned by the user layer rather than the pack, so their state
        // entries are reset to what they were before this run: new entries for those keys are
        // removed and the old ones added back.
        void RestoreMatchingLayerStates()
        {
            if (userBaseUpdate is null || userBaseUpdate.LayerUpdateKeys.Count == 0) return;
            var keys = userBaseUpdate.LayerUpdateKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool IsLayerFile(InstalledFileState file) =>
                file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) && keys.Contains(ModPaths.Key(file.RelativePath));
            installState.Files.RemoveAll(IsLayerFile);
            installState.Files.AddRange(originalStateFiles.Where(IsLayerFile));
        }
    }

    /// <summary>Начинает обновление базового слоя пользовательских модов, если есть их реестр или задан итоговый выпуск.</summary>
    private UserModStore.BaseUpdate? BeginUserBaseUpdate(string game, string docs, string profile,
        IEnumerable<string> affected, UpdatePackageManifest manifest, IEnumerable<UpdateFileDefinition> matchingLayers)
    {
        // Returns null, so no base update takes place, when neither a user-mod registry exists nor
        // a resulting release version is declared.
        if (!UserModStore.HasRegistry(game) && manifest.ResultPackVersion is null) return null;
        return new UserModStore(_ctx, game, profile).BeginBaseUpdate(
            affected, manifest.RetiredUserLayers, manifest.ResultPackVersion is not null, matchingLayers);
    }

    private static void ValidateReleaseTransition(UpdatePackageManifest manifest, InstallState state)
    {
        // Any release-transition feature counts: result version or build, source versions, retired
        // layers, conditional or layer files, or skip-if-changed deletes; all of them require
        // format 8.
        bool transition = manifest.ResultPackVersion is not null || manifest.ResultBuildId is not null
                          || manifest.FromPackVersions.Count > 0 || manifest.RetiredUserLayers.Count > 0
                          || manifest.Files.Any(f => f.MatchCurrentSha256 is not null || f.UpdateMatchingLayer)
                          || manifest.DeleteFiles.Any(f => f.SkipIfChanged);
        if (transition && manifest.FormatVersion < 8) throw new InvalidDataException("Переход между выпусками требует актуального формата обновления.");
        // The result version must parse as System.Version, for example "1.4.2"; a text such as
        // "1.4-beta" is rejected.
        if (manifest.ResultPackVersion is not null && !Version.TryParse(manifest.ResultPackVersion, out _))
            throw new InvalidDataException("Некорректная версия выпуска обновления.");
        // When source versions are listed, the installed pack version must be one of them,
        // compared without case, otherwise the update is refused with both versions in the
        // message.
        if (manifest.FromPackVersions.Count > 0 && !manifest.FromPackVersions.Contains(state.PackVersion, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Обновление предназначено для Solrotor " + string.Join(" / ", manifest.FromPackVersions) + ". Установлено: " + state.PackVersion);
        foreach (var file in manifest.Files)
            if (file.MatchCurrentSha256 is not null && !IsSha256(file.MatchCurrentSha256))
                throw new InvalidDataException("Некорректный SHA-256 условия файла обновления.");
        // A layer update must be a non-plugin Data file with an exact required hash, because the
        // base update matches layers by path and content.
        foreach (var file in manifest.Files.Where(f => f.UpdateMatchingLayer))
            if (file.MatchCurrentSha256 is null || !file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                || ModPaths.Plugin(file.RelativePath))
                throw new InvalidDataException("Обновление слоя допускается только для ресурса Data с точным SHA-256.");
        // A skip-if-changed delete needs a valid expected hash to compare against and cannot be
        // combined with forced deletion or staging retirement.
        foreach (var file in manifest.DeleteFiles.Where(f => f.SkipIfChanged))
            if (file.ForceDelete || file.RetireVortexSource || !IsSha256(file.ExpectedSha256))
                throw new InvalidDataException("Некорректное условие удаления изменённого ресурса.");
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in manifest.RetiredUserLayers)
        {
            // The layer path is cleaned in place, so later consumers of RetiredUserLayers see the
            // normalised form.
            layer.RelativePath = ModPaths.Clean(layer.RelativePath, false);
            // Exactly one of ExpectedAbsent or ExpectedSha256 must be set: absent with a hash, or
            // neither, both fail. Each ModIdentity, with "*" standing for none, may name a given
            // path only once.
            if (ModPaths.Plugin(layer.RelativePath) || layer.ExpectedAbsent == (layer.ExpectedSha256 != null) ||
                (layer.ExpectedSha256 != null && !IsSha256(layer.ExpectedSha256)) || !keys.Add((layer.ModIdentity ?? "*") + "|" + ModPaths.Key(layer.RelativePath)))
                throw new InvalidDataException("Некорректное правило снятия устаревшего слоя.");
        }
    }

    private static void ApplyReleaseVersion(UpdatePackageManifest manifest, InstallState state)
    {
        // Only declared values overwrite the state; a missing result version or build id leaves
        // the installed values unchanged.
        if (manifest.ResultPackVersion is not null) state.PackVersion = manifest.ResultPackVersion;
        if (manifest.ResultBuildId is not null) state.BuildId = manifest.ResultBuildId;
    }

    /// <summary>
    /// Прямая распаковка архива в Skyrim Data с последующей проверкой SHA-256 и размера.
    /// ESP/ESL/ESM после попадания в Data синхронизируются с plugins.txt и loadorder.txt выбранного профиля.
    /// </summary>
    private OperationResult InstallDirectDataArchive(
        string gameRoot,
        string documentsRoot,
        string profileRoot,
        string sourcePath,
        string archivePath,
        IReadOnlyList<string> archiveEntries,
        UpdatePackageManifest updatePackageManifest,
        List<(UpdateInputFile Entry, string TargetRoot, string RelativePath)> list,
        InstallState installState,
        Dictionary<string, UpdateFileDefinition> definitions,
        List<UpdateDeleteDefinition> deleteFiles,
        List<UpdateDeleteDirectoryDefinition> deleteDirectories,
        List<VortexSourceRetirement> vortexSourceRetirements,
        List<UpdatePluginPlacement> pluginPlacements,
        CancellationToken token)
    {
        ReportProgress("Подготовка прямой установки архива", 10);
        // Repeats the direct-mode conditions because this method trusts that every target is in
        // Data and that no INI work remains.
        if (updatePackageManifest.IniMerges.Count != 0 || list.Any(tuple =>
            !tuple.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Прямая установка разрешена только для Data-пакетов без iniMerges.");

        var updateId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        var backupRoot = _engine.CacheDirectory(gameRoot);
        var plans = new List<DirectInstallPlan>(list.Count);
        long incomingBytes = 0, replacementBytes = 0;
        // Each plan records the original's presence, hash, length and the cache path it will move
        // to; the plan is fixed before anything is moved so rollback can find backups even after a
        // partial run.
        foreach (var (entry, targetRoot, relativePath) in list)
        {
            token.ThrowIfCancellationRequested();
            var definition = definitions[ManifestKey(targetRoot, relativePath)];
            var targetPath = ResolveTarget(gameRoot, documentsRoot, targetRoot, relativePath);
            bool hadOriginal = File.Exists(targetPath);
            long oldLength = hadOriginal ? new FileInfo(targetPath).Length : 0;
            var oldHash = hadOriginal ? Hashing.Sha256(targetPath) : null;
            var backupRelative = hadOriginal ? Path.Combine("Updates", updateId, targetRoot, relativePath) : null;
            plans.Add(new DirectInstallPlan(entry.FullName, targetRoot, relativePath, targetPath, definition,
                hadOriginal, oldHash, oldLength, backupRelative));
            incomingBytes = checked(incomingBytes + oldLength);
            // Growth counts only the size increase of replaced files plus the full size of new
            // files: replacing a 300-byte file with 500 bytes adds 200, a new 400-byte file adds
            // 400.
            replacementBytes = checked(replacementBytes + (hadOriginal ? Math.Max(0L, definition.Size - oldLength) : definition.Size));
        }

        ReportProgress("Расчёт места и плана резервных копий", 15);
        foreach (var deleteFile in deleteFiles)
        {
            var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteFile.TargetRoot, deleteFile.RelativePath);
            if (File.Exists(targetPath)) incomingBytes = checked(incomingBytes + new FileInfo(targetPath).Length);
        }
        foreach (var deleteDirectory in deleteDirectories)
        {
            var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteDirectory.TargetRoot, deleteDirectory.RelativePath);
            if (Directory.Exists(targetPath))
                incomingBytes = checked(incomingBytes + Directory.EnumerateFiles(targetPath, "*", SearchOption.AllDirectories).Sum(fileName => new FileInfo(fileName).Length));
        }
        foreach (var deleted in vortexSourceRetirements)
            if (File.Exists(deleted.SourcePath)) incomingBytes = checked(incomingBytes + new FileInfo(deleted.SourcePath).Length);

        // With the example above, required is 600 bytes plus the 512 MiB reserve; checked
        // arithmetic turns an overflow into OverflowException rather than a wrapped negative
        // value.
        const long reserveBytes = 512L * 1024 * 1024;
        long required = checked(replacementBytes + reserveBytes);
        // Free space is read on the drive holding the game root, since the originals move into the
        // engine's cache and extraction writes into the game folder.
        var driveRoot = Path.GetPathRoot(Path.GetFullPath(gameRoot)) ?? throw new InvalidDataException("Не удалось определить диск Skyrim.");
        long available = new DriveInfo(driveRoot).AvailableFreeSpace;
        if (available < required)
            throw new IOException($"Недостаточно свободного места для прямой установки. Требуется минимум {required:N0} байт (итоговый прирост и резерв 512 МиБ); доступно {available:N0} байт.");
        _log?.Invoke($"Проверка места пройдена: требуется до {required:N0} байт; доступно {available:N0} байт.");

        var installedFiles = new List<InstalledFileState>(plans.Count);
        var profileSnapshots = new List<ProfileSnapshot>();
        var iniProfileSnapshots = new List<ProfileSnapshot>();
        var deletedSnapshots = new List<DeletedFileSnapshot>();
        var deletedDirSnapshots = new List<DeletedDirectorySnapshot>();
        // Set just before extraction so that a partly completed extraction still makes rollback
        // delete whatever reached the targets.
        bool extracted = false;
        try
        {
            ReportProgress("Перемещение заменяемых файлов в cache", 20);
            // All originals are moved out first so that 7-Zip extracts into empty target paths;
            // the returned path is not kept because each plan already holds its cache-relative
            // path.
            foreach (var plan in plans.Where(plan => plan.HadOriginal))
            {
                token.ThrowIfCancellationRequested();
                CacheStorage.MoveFile(plan.TargetPath, backupRoot, plan.BackupRelativePath!);
            }
            ApplyVortexSourceRetirements(vortexSourceRetirements, backupRoot, updateId, token);

            foreach (var deleteFile in deleteFiles)
            {
                token.ThrowIfCancellationRequested();
                var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteFile.TargetRoot, deleteFile.RelativePath);
                string? deletedBackup = null;
                if (File.Exists(targetPath))
                {
                    deletedBackup = CacheStorage.MoveFile(targetPath, backupRoot, Path.Combine("Updates", updateId,
                        "Deleted", deleteFile.TargetRoot, deleteFile.RelativePath));
                }
                var removedStateEntries = installState.Files
                    .Select((state, index) => (index, state))
                    .Where(entry => entry.state.TargetRoot.Equals(deleteFile.TargetRoot, StringComparison.OrdinalIgnoreCase)
                                    && entry.state.RelativePath.Equals(deleteFile.RelativePath, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var entry in removedStateEntries.OrderByDescending(entry => entry.index))
                    installState.Files.RemoveAt(entry.index);
                deletedSnapshots.Add(new DeletedFileSnapshot(targetPath, deletedBackup, removedStateEntries));
                _log?.Invoke((deletedBackup is null ? "Уже отсутствует: " : "Удалён: ") + deleteFile.TargetRoot + ":" + deleteFile.RelativePath);
            }

            foreach (var deleteDirectory in deleteDirectories)
            {
                token.ThrowIfCancellationRequested();
                var targetPath = ResolveTarget(gameRoot, documentsRoot, deleteDirectory.TargetRoot, deleteDirectory.RelativePath);
                string? deletedDirectoryBackup = null;
                if (Directory.Exists(targetPath))
                {
                    ValidateDeleteDirectoryContents(targetPath, deleteDirectory);
                    deletedDirectoryBackup = CacheStorage.MoveDirectory(targetPath, backupRoot, Path.Combine("Updates", updateId,
                        "DeletedDirectories", deleteDirectory.TargetRoot, deleteDirectory.RelativePath));
                }
                var removedStateEntries = RemoveDirectoryStateEntries(installState, deleteDirectory);
                deletedDirSnapshots.Add(new DeletedDirectorySnapshot(targetPath, deletedDirectoryBackup, removedStateEntries));
                _log?.Invoke((deletedDirectoryBackup is null ? "Каталог уже отсутствует: " : "Удалён каталог: ") +
                             deleteDirectory.TargetRoot + ":" + deleteDirectory.RelativePath);
            }
            // Computed before extraction so an invalid plugin order fails while originals can
            // still simply be moved back.
            var preparedPluginUpdate = PreparePluginUpdate(profileRoot, installState, pluginPlacements, deleteFiles);

            token.ThrowIfCancellationRequested();
            extracted = true;
            // Only the entries that survived the conditional filter are extracted. Because direct
            // mode requires each entry to be stored as Data\<path>, extracting into the game root
            // puts every file at its planned target.
            _sevenZip.Extract(archivePath, gameRoot, archiveEntries, false,
                percent =>
                {
                    token.ThrowIfCancellationRequested();
                    // Extraction progress maps 0 to 100 onto 30 to 88 percent: a reported 50 gives
                    // 30 + 50 * 58 / 100 = 59.
                    ReportProgress("Прямая распаковка файлов в Skyrim Data", 30 + percent * 58 / 100);
                });

            int verified = 0;
            foreach (var plan in plans)
            {
                token.ThrowIfCancellationRequested();
                // Verification happens after extraction, since there is no temp file; a missing
                // file, a wrong size or a wrong hash aborts the whole installation.
                if (!File.Exists(plan.TargetPath) || new FileInfo(plan.TargetPath).Length != plan.Definition.Size
                    || !Hashing.Matches(plan.TargetPath, plan.Definition.Sha256))
                    throw new InvalidDataException("Файл прямого update не прошёл SHA-256/size проверку: " + plan.TargetRoot + ":" + plan.RelativePath);
                var installedFile = new InstalledFileState
                {
                    TargetRoot = plan.TargetRoot,
                    RelativePath = plan.RelativePath,
                    InstalledHash = plan.Definition.Sha256,
                    InstalledSize = plan.Definition.Size,
                    ArchiveId = "update:" + Path.GetFileName(sourcePath),
                    HadOriginal = plan.HadOriginal,
                    OriginalHash = plan.OriginalHash,
                    BackupRelativePath = plan.BackupRelativePath,
                    InstalledByPack = true
                };
                installState.Files.Add(installedFile);
                installedFiles.Add(installedFile);
                verified++;
                // The check phase maps onto 88 to 94 percent; with three plans, the first verified
                // file reports 88 + 1 * 6 / 3 = 90.
                ReportProgress("Проверка установленных файлов", 88 + verified * 6 / Math.Max(1, plans.Count));
            }

            ReportProgress("Синхронизация plugins.txt и loadorder.txt", 95);
            if (preparedPluginUpdate is not null)
            {
                ApplyPluginUpdate(profileRoot, Path.Combine(gameRoot, "Data"), backupRoot, updateId, installState,
                    preparedPluginUpdate, profileSnapshots);
                installState.ResolvedPluginPlan = preparedPluginUpdate.Plan;
                installState.PluginPlan = preparedPluginUpdate.Plan.Id;
            }
            ApplyIniMerges(documentsRoot, backupRoot, updateId, installState, updatePackageManifest.IniMerges,
                installedFiles, iniProfileSnapshots);
            ReportProgress("Сохранение состояния обновления", 98);
            var version = string.IsNullOrWhiteSpace(updatePackageManifest.Version)
                ? Path.GetFileNameWithoutExtension(sourcePath)
                : updatePackageManifest.Version;
            ApplyReleaseVersion(updatePackageManifest, installState);
            if (!installState.InstalledUpdates.Contains(version, StringComparer.OrdinalIgnoreCase))
                installState.InstalledUpdates.Add(version);
            // The state is saved here with the direct result; InstallEntries adds release and
            // layer adjustments afterwards and saves again.
            WriteState(_engine.StatePath(gameRoot), installState);
            ReportProgress("Обновление или мод установлены", 100);
            return new OperationResult
            {
                Operation = "update",
                Success = true,
                Messages =
                [
                    "Установлено напрямую без полных временных копий: " + installedFiles.Count,
                    "Удалено устаревших файлов: " + deletedSnapshots.Count(snapshot => snapshot.BackupPath is not null),
                    "Удалено устаревших каталогов: " + deletedDirSnapshots.Count(snapshot => snapshot.BackupPath is not null),
                    "Исключено конфликтующих файлов из Vortex staging: " + vortexSourceRetirements.Count,
                    "ESP/ESL/ESM записаны в Data и синхронизированы с профилем.",
                    "Версия: " + version
                ]
            };
        }
        catch
        {
            RestoreProfileSnapshots(iniProfileSnapshots);
            RestoreProfileSnapshots(profileSnapshots);
            // Entries added during verification are removed by reference; profile files are
            // restored before target files are put back.
            foreach (var installedFile in installedFiles) installState.Files.Remove(installedFile);
            // Files are restored in reverse plan order. Each target is deleted only after
            // extraction has happened, and the original comes back from its cache path only if
            // the backup still exists, also when the run stopped while originals were moved.
            foreach (var plan in plans.AsEnumerable().Reverse())
            {
                if (extracted && File.Exists(plan.TargetPath)) File.Delete(plan.TargetPath);
                if (plan.HadOriginal && plan.BackupRelativePath is not null)
                {
                    var backup = SafePaths.UnderRoot(backupRoot, plan.BackupRelativePath);
                    if (File.Exists(backup)) CacheStorage.RestoreFile(backup, plan.TargetPath);
                }
            }
            // Restores deleted files and their state entries exactly as the streaming path does:
            // reverse order for files, ascending index order for entries.
            foreach (var deleted in deletedSnapshots.AsEnumerable().Reverse())
            {
                if (deleted.BackupPath is not null && File.Exists(deleted.BackupPath))
                    CacheStorage.RestoreFile(deleted.BackupPath, deleted.TargetPath);
                foreach (var entry in deleted.StateEntries.OrderBy(entry => entry.Index))
                    installState.Files.Insert(Math.Min(entry.Index, installState.Files.Count), entry.State);
            }
            RestoreDeletedDirectories(deletedDirSnapshots, installState);
            RestoreVortexSourceRetirements(vortexSourceRetirements);
            throw;
        }
    }

    /// <summary>
    /// Validates and normalises deleteFiles in place, trimming roots and turning paths into
    /// backslash form without a leading separator, so later code can build keys from them directly.
    /// Returns the same list, or an empty one when none are declared.
    /// </summary>
    private static List<UpdateDeleteDefinition> ValidateDeleteFiles(UpdatePackageManifest manifest, List<(UpdateInputFile Entry, string TargetRoot, string RelativePath)> files)
    {
        var deleteFiles = manifest.DeleteFiles ?? [];
        if (deleteFiles.Count == 0) return deleteFiles;
        if (manifest.FormatVersion < 4)
            throw new InvalidDataException("deleteFiles требует update format 4.");
        var updateEntryKeys = files.Select(file => ManifestKey(file.TargetRoot, file.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var deleteKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var deleteFile in deleteFiles)
        {
            // Normalisation: " Data " becomes "Data" and "/meshes/a.nif" becomes "meshes\a.nif"
            // before any comparison or key is built.
            var targetRoot = deleteFile.TargetRoot?.Trim() ?? "";
            var relativePath = (deleteFile.RelativePath ?? "").Replace('/', '\\').TrimStart('\\');
            if (!targetRoot.Equals("GameRoot", StringComparison.OrdinalIgnoreCase)
                && !targetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                && !targetRoot.Equals("DocumentsMyGames", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Неизвестная целевая область в deleteFiles: " + targetRoot);
            if (!SafePaths.IsSafeRelative(relativePath))
                throw new InvalidDataException("Небезопасный путь в deleteFiles: " + deleteFile.RelativePath);
            EnsureUpdatePathAllowed(targetRoot, relativePath);
            MachineSpecificFilePolicy.EnsureAllowed(targetRoot, relativePath);
            if (targetRoot.Equals("GameRoot", StringComparison.OrdinalIgnoreCase)
                && (relativePath.StartsWith(".solrotor-client\\", StringComparison.OrdinalIgnoreCase)
                    || relativePath.StartsWith(".solrotor-client-reports\\", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("deleteFiles не может изменять служебное состояние Solrotor Client: " + relativePath);
            var key = ManifestKey(targetRoot, relativePath);
            // Keys are case-insensitive, so listing "Data|A.esp" and "data|a.esp" counts as a
            // duplicate.
            if (!deleteKeys.Add(key))
                throw new InvalidDataException("Повторяющийся путь в deleteFiles: " + targetRoot + ":" + relativePath);
            // A path cannot be both installed and deleted in one package, since the delete would
            // remove the freshly installed file or its backup record.
            if (updateEntryKeys.Contains(key))
                throw new InvalidDataException("Путь нельзя одновременно устанавливать и удалять: " + targetRoot + ":" + relativePath);
            // An empty expected hash is allowed here; it then disables the pre-check in
            // InstallEntries for that file.
            if (!string.IsNullOrWhiteSpace(deleteFile.ExpectedSha256) && !IsSha256(deleteFile.ExpectedSha256))
                throw new InvalidDataException("Некорректный expectedSha256 в deleteFiles: " + targetRoot + ":" + relativePath);
            // Forced deletion needs format 7 and is limited to the Data paths accepted by
            // IsForceDeletePathAllowed, because it removes the file without any hash match.
            if (deleteFile.ForceDelete)
            {
                if (manifest.FormatVersion < 7)
                    throw new InvalidDataException("forceDelete требует update format 7: " + targetRoot + ":" + relativePath);
                if (!targetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) || !IsForceDeletePathAllowed(relativePath))
                    throw new InvalidDataException("forceDelete запрещён для этого пути: " + targetRoot + ":" + relativePath);
            }
            // Retiring a staging source needs format 5, a Data target, and either a forced delete
            // or an expected hash to prove the source's content.
            if (deleteFile.RetireVortexSource)
            {
                if (manifest.FormatVersion < 5)
                    throw new InvalidDataException("retireVortexSource требует update format 5.");
                if (!targetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("retireVortexSource разрешён только для Data: " + targetRoot + ":" + relativePath);
                if (!deleteFile.ForceDelete && string.IsNullOrWhiteSpace(deleteFile.ExpectedSha256))
                    throw new InvalidDataException("retireVortexSource требует expectedSha256: Data:" + relativePath);
            }

            // Writing the normalised values back affects the manifest objects themselves, which
            // PreparePluginUpdate and RecordReleaseFiles read later.
            deleteFile.TargetRoot = targetRoot;
            deleteFile.RelativePath = relativePath;
        }
        return deleteFiles;
    }

    /// <summary>
    /// Validates and normalises deleteDirectories in place. Each entry names a Data directory whose
    /// files must all carry one expected name and hash; overlaps with installs, file deletes or
    /// other directory deletes are rejected.
    /// </summary>
    private static List<UpdateDeleteDirectoryDefinition> ValidateDeleteDirectories(
        UpdatePackageManifest manifest,
        List<(UpdateInputFile Entry, string TargetRoot, string RelativePath)> files,
        List<UpdateDeleteDefinition> deleteFiles)
    {
        var deleteDirectories = manifest.DeleteDirectories ?? [];
        if (deleteDirectories.Count == 0) return deleteDirectories;
        if (manifest.FormatVersion < 6)
            throw new InvalidDataException("deleteDirectories требует update format 6.");

        var deleteKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var acceptedPaths = new List<(string TargetRoot, string RelativePath)>();
        foreach (var deleteDirectory in deleteDirectories)
        {
            var targetRoot = deleteDirectory.TargetRoot?.Trim() ?? "";
            // Both leading and trailing separators are trimmed, so "meshes/old/" becomes
            // "meshes\old", which keeps the prefix checks in IsSamePathOrChild consistent.
            var relativePath = (deleteDirectory.RelativePath ?? "").Replace('/', '\\').Trim('\\');
            var fileName = deleteDirectory.ExpectedFileName?.Trim() ?? "";
            if (!targetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("deleteDirectories разрешён только для Data: " + targetRoot + ":" + relativePath);
            if (!SafePaths.IsSafeRelative(relativePath))
                throw new InvalidDataException("Небезопасный путь в deleteDirectories: " + deleteDirectory.RelativePath);
            EnsureUpdatePathAllowed(targetRoot, relativePath);
            MachineSpecificFilePolicy.EnsureAllowed(targetRoot, relativePath);
            // The expected file name must be a bare name: "dummy.txt" is accepted, while
            // "sub\dummy.txt" or "..\x" are rejected.
            if (!SafePaths.IsSafeRelative(fileName) || fileName.Contains('\\') || fileName.Contains('/') ||
                !Path.GetFileName(fileName).Equals(fileName, StringComparison.Ordinal))
                throw new InvalidDataException("Некорректный expectedFileName в deleteDirectories: " + fileName);
            // Unlike file deletes, a directory delete always requires a valid hash, since it is
            // the only proof of what the directory holds.
            if (!IsSha256(deleteDirectory.ExpectedFileSha256))
                throw new InvalidDataException("Некорректный expectedFileSha256 в deleteDirectories: Data:" + relativePath);
            var key = ManifestKey(targetRoot, relativePath);
            if (!deleteKeys.Add(key))
                throw new InvalidDataException("Повторяющийся путь в deleteDirectories: Data:" + relativePath);
            // Installing any file at or below the directory would be undone by the deletion, so
            // such packages are rejected.
            if (files.Any(file => file.TargetRoot.Equals(targetRoot, StringComparison.OrdinalIgnoreCase)
                && IsSamePathOrChild(file.RelativePath, relativePath)))
                throw new InvalidDataException("Каталог нельзя одновременно устанавливать и удалять: Data:" + relativePath);
            if (deleteFiles.Any(file => file.TargetRoot.Equals(targetRoot, StringComparison.OrdinalIgnoreCase)
                && IsSamePathOrChild(file.RelativePath, relativePath)))
                throw new InvalidDataException("deleteFiles не должен находиться внутри deleteDirectories: Data:" + relativePath);
            // Nested or equal directories are rejected in both directions: "meshes\a" conflicts
            // with "meshes\a\b" and with "meshes\a" itself.
            if (acceptedPaths.Any(directory => directory.TargetRoot.Equals(targetRoot, StringComparison.OrdinalIgnoreCase)
                && (IsSamePathOrChild(relativePath, directory.RelativePath) || IsSamePathOrChild(directory.RelativePath, relativePath))))
                throw new InvalidDataException("Пересекающиеся пути в deleteDirectories: Data:" + relativePath);
            deleteDirectory.TargetRoot = targetRoot;
            deleteDirectory.RelativePath = relativePath;
            deleteDirectory.ExpectedFileName = fileName;
            // The hash is upper-cased in place, giving one canonical form for later comparisons.
            deleteDirectory.ExpectedFileSha256 = deleteDirectory.ExpectedFileSha256.ToUpperInvariant();
            acceptedPaths.Add((targetRoot, relativePath));
        }
        return deleteDirectories;
    }

    /// <summary>
    /// Exposes the private content check for internal self-test callers without changing its
    /// behaviour.
    /// </summary>
    internal static void ValidateDeleteDirectoryContentsForSelfTest(string targetPath,
        UpdateDeleteDirectoryDefinition definition) => ValidateDeleteDirectoryContents(targetPath, definition);

    /// <summary>
    /// Confirms that a directory may be removed: it must not be a file or a reparse point, nothing
    /// inside may be a reparse point, and every file must carry the expected name and hash. A
    /// missing directory passes, and so does a tree holding only empty subdirectories.
    /// </summary>
    private static void ValidateDeleteDirectoryContents(string targetPath, UpdateDeleteDirectoryDefinition definition)
    {
        if (File.Exists(targetPath))
            throw new InvalidDataException("Ожидался каталог, но найден файл: " + definition.TargetRoot + ":" + definition.RelativePath);
        if (!Directory.Exists(targetPath)) return;
        // Reparse points are refused so that the move never follows a link into content outside
        // the checked tree.
        if ((File.GetAttributes(targetPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Удаляемый каталог является ссылкой/reparse point: " + definition.TargetRoot + ":" + definition.RelativePath);

        // An explicit stack walks the tree iteratively, so depth is limited by memory rather than
        // by recursion.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(targetPath));
        while (pending.Count > 0)
        {
            foreach (var entry in pending.Pop().EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("В удаляемом каталоге найдена ссылка/reparse point: " + entry.FullName);
                if (entry is DirectoryInfo directory) { pending.Push(directory); continue; }
                // A file named differently, or with the right name but another hash, blocks the
                // deletion; name comparison ignores case.
                if (entry is not FileInfo file || !file.Name.Equals(definition.ExpectedFileName, StringComparison.OrdinalIgnoreCase)
                    || !Hashing.Matches(file.FullName, definition.ExpectedFileSha256))
                    throw new InvalidDataException("Каталог содержит неожиданный или изменённый файл и не будет удалён: " + entry.FullName);
            }
        }
    }

    private static List<(int Index, InstalledFileState State)> RemoveDirectoryStateEntries(
        InstallState state, UpdateDeleteDirectoryDefinition definition)
    {
        // Matches state entries for the directory path and anything below it, recording each index
        // before removal so rollback can reinsert at the same positions.
        var removedStateEntries = state.Files
            .Select((file, index) => (index, file))
            .Where(entry => entry.file.TargetRoot.Equals(definition.TargetRoot, StringComparison.OrdinalIgnoreCase)
                            && IsSamePathOrChild(entry.file.RelativePath, definition.RelativePath))
            .ToList();
        foreach (var entry in removedStateEntries.OrderByDescending(entry => entry.index))
            state.Files.RemoveAt(entry.index);
        return removedStateEntries;
    }

    private static void RestoreDeletedDirectories(List<DeletedDirectorySnapshot> snapshots, InstallState state)
    {
        // Directories are restored in reverse deletion order, each followed by its state entries
        // in ascending index order.
        foreach (var deleted in snapshots.AsEnumerable().Reverse())
        {
            if (deleted.BackupPath is not null && Directory.Exists(deleted.BackupPath))
                CacheStorage.RestoreDirectory(deleted.BackupPath, deleted.TargetPath);
            foreach (var entry in deleted.StateEntries.OrderBy(entry => entry.Index))
                state.Files.Insert(Math.Min(entry.Index, state.Files.Count), entry.State);
        }
    }

    /// <summary>
    /// Copies a directory tree with the same iterative walk and reparse-point refusal as the
    /// content check; each destination path goes through SafePaths.UnderRoot, and File.Copy throws
    /// on an existing file unless overwriting is requested.
    /// </summary>
    private static void CopyDirectoryTree(string sourceRoot, string destinationRoot, bool overwriteFiles = false)
    {
        if ((File.GetAttributes(sourceRoot) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Отклонена ссылка/reparse point при копировании каталога: " + sourceRoot);
        Directory.CreateDirectory(destinationRoot);
        var pending = new Stack<(DirectoryInfo Source, string Destination)>();
        pending.Push((new DirectoryInfo(sourceRoot), destinationRoot));
        while (pending.Count > 0)
        {
            var (sourceDirectory, destinationDirectory) = pending.Pop();
            foreach (var entry in sourceDirectory.EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Отклонена ссылка/reparse point при копировании каталога: " + entry.FullName);
                var targetPath = SafePaths.UnderRoot(destinationDirectory, entry.Name);
                if (entry is DirectoryInfo directory)
                {
                    Directory.CreateDirectory(targetPath);
                    pending.Push((directory, targetPath));
                }
                else if (entry is FileInfo file)
                {
                    File.Copy(file.FullName, targetPath, overwriteFiles);
                }
                else
                {
                    throw new InvalidDataException("Неизвестный объект в копируемом каталоге: " + entry.FullName);
                }
            }
        }
    }

    /// <summary>
    /// Compares after normalising separators on both sides; the added backslash prevents false
    /// prefixes, so "textures\foo" is a child of "textures" but "texturesX\foo" is not.
    /// </summary>
    private static bool IsSamePathOrChild(string candidatePath, string directoryPath)
    {
        var candidate = candidatePath.Replace('/', '\\').Trim('\\');
        var parent = directoryPath.Replace('/', '\\').Trim('\\');
        return candidate.Equals(parent, StringComparison.OrdinalIgnoreCase)
               || candidate.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the list of staging files to move aside for deletes marked RetireVortexSource. The
    /// deployment file in Data names the staging folder and maps each deployed path to its source
    /// folders; each candidate's hash is recorded now and checked again before the move.
    /// </summary>
    private List<VortexSourceRetirement> PrepareVortexSourceRetirements(string gameRoot, List<UpdateDeleteDefinition> deleteFiles)
    {
        var retirementCandidates = deleteFiles.Where(item => item.RetireVortexSource).ToList();
        var retirements = new List<VortexSourceRetirement>();
        if (retirementCandidates.Count == 0) return retirements;

        // Without a deployment file, nothing in staging is touched and the Data deletes still
        // proceed.
        var deploymentPath = Path.Combine(gameRoot, "Data", "vortex.deployment.json");
        if (!File.Exists(deploymentPath))
        {
            _log?.Invoke("Vortex deployment не найден; конфликтующие Data-файлы будут удалены без изменения staging.");
            return retirements;
        }

        using var deployment = JsonDocument.Parse(File.ReadAllBytes(deploymentPath));
        // A present deployment file with a missing, non-string or blank stagingPath is treated as
        // an error rather than silently ignored.
        if (!deployment.RootElement.TryGetProperty("stagingPath", out var stagingPathElement)
            || stagingPathElement.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(stagingPathElement.GetString()))
            throw new InvalidDataException("vortex.deployment.json не содержит корректный stagingPath.");
        var stagingRoot = Path.GetFullPath(stagingPathElement.GetString()!);
        if (!Directory.Exists(stagingRoot))
            throw new DirectoryNotFoundException("Vortex staging не найден: " + stagingRoot);
        // The staging folder must contain its marker file, and the marker's game must be
        // "skyrimse" ignoring case; otherwise the path is not trusted as this game's staging.
        var contextPath = Path.Combine(stagingRoot, "__vortex_staging_folder");
        if (!File.Exists(contextPath))
            throw new InvalidDataException("Путь не подтверждён как Vortex staging: " + stagingRoot);
        using (var context = JsonDocument.Parse(File.ReadAllBytes(contextPath)))
            if (!context.RootElement.TryGetProperty("game", out var game)
                || !string.Equals(game.GetString(), "skyrimse", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Vortex staging относится не к Skyrim SE: " + stagingRoot);

        // Maps each deployed relative path to the set of source folder names that provide it;
        // entries with unsafe paths are skipped rather than failing the update.
        var filesByRelativePath = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        if (deployment.RootElement.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
            foreach (var file in files.EnumerateArray())
                if (file.TryGetProperty("relPath", out var relPath) && file.TryGetProperty("source", out var source))
                {
                    var relative = (relPath.GetString() ?? "").Replace('/', '\\').TrimStart('\\');
                    var sourcePath = (source.GetString() ?? "").Replace('/', '\\').Trim('\\');
                    if (!SafePaths.IsSafeRelative(relative) || !SafePaths.IsSafeRelative(sourcePath)) continue;
                    if (!filesByRelativePath.TryGetValue(relative, out var sources))
                        filesByRelativePath[relative] = sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    sources.Add(sourcePath);
                }

        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var deleteFile in retirementCandidates)
        {
            var relative = deleteFile.RelativePath.Replace('/', '\\').TrimStart('\\');
            var expected = deleteFile.ExpectedSha256.ToUpperInvariant();
            var candidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (filesByRelativePath.TryGetValue(relative, out var sources))
            {
                foreach (var sourceAlias in sources)
                {
                    // A source file lives at <staging>\<source folder>\<relative path>; missing
                    // files are skipped, present ones must match the expected hash unless the
                    // delete is forced.
                    var sourcePath = SafePaths.UnderRoot(stagingRoot, Path.Combine(sourceAlias, relative));
                    if (!File.Exists(sourcePath)) continue;
                    if (!deleteFile.ForceDelete && !Hashing.Matches(sourcePath, expected))
                        throw new InvalidDataException("Vortex source изменён и не прошёл SHA-256 проверку: " + sourcePath);
                    candidatePaths.Add(sourcePath);
                }
            }

            // deployment.json может быть неполным/устаревшим. Для явно заменяемого Data-файла разрешён только
            // однозначный поиск по direct child модам staging: содержимое сначала доказывается SHA-256.
            if (candidatePaths.Count == 0 && !deleteFile.ForceDelete)
                foreach (var directChild in Directory.EnumerateDirectories(stagingRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    var candidate = SafePaths.UnderRoot(directChild, relative);
                    if (File.Exists(candidate) && Hashing.Matches(candidate, expected)) candidatePaths.Add(candidate);
                }

            foreach (var sourcePath in candidatePaths)
            {
                // A source reached through both the deployment map and the directory scan is
                // recorded only once.
                if (!added.Add(sourcePath)) continue;
                var relativeFromStaging = Path.GetRelativePath(stagingRoot, sourcePath).Replace('/', '\\');
                if (!SafePaths.IsSafeRelative(relativeFromStaging))
                    throw new InvalidDataException("Небезопасный Vortex staging path: " + relativeFromStaging);
                // The hash taken here is the value ApplyVortexSourceRetirements compares against
                // just before moving the file.
                retirements.Add(new VortexSourceRetirement(sourcePath, relativeFromStaging, Hashing.Sha256(sourcePath)));
            }
        }
        _log?.Invoke("Подготовлено безопасных удалений из Vortex staging: " + retirements.Count + ".");
        return retirements;
    }

    /// <summary>
    /// Moves each prepared staging file into Updates\&lt;id&gt;\VortexSource\&lt;staging path&gt;
    /// in the cache, skipping files that have disappeared and refusing any file whose hash changed
    /// since preparation.
    /// </summary>
    private void ApplyVortexSourceRetirements(List<VortexSourceRetirement> retirements, string backupRoot, string updateId,
        CancellationToken token)
    {
        foreach (var retirement in retirements)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(retirement.SourcePath)) continue;
            if (!Hashing.Matches(retirement.SourcePath, retirement.ExpectedSha256))
                throw new InvalidDataException("Vortex source изменился после проверки: " + retirement.SourcePath);
            // The returned cache path is stored on the retirement object, which is what
            // RestoreVortexSourceRetirements uses to move the file back.
            retirement.BackupPath = CacheStorage.MoveFile(retirement.SourcePath, backupRoot,
                Path.Combine("Updates", updateId, "VortexSource", retirement.StagingRelativePath));
            _log?.Invoke("Исключён конфликтующий Vortex source: " + retirement.StagingRelativePath);
        }
    }

    /// <summary>
    /// Retirements are restored in reverse order; only those that were actually moved and whose
    /// backup still exists are put back.
    /// </summary>
    private static void RestoreVortexSourceRetirements(List<VortexSourceRetirement> retirements)
    {
        foreach (var retirement in retirements.AsEnumerable().Reverse())
            if (retirement.BackupPath is not null && File.Exists(retirement.BackupPath))
                CacheStorage.RestoreFile(retirement.BackupPath, retirement.SourcePath);
    }

    /// <summary>
    /// Validates and normalises the manifest file list and returns it keyed by root and path. An
    /// empty result means no per-file hashes, which disables verification in the streaming path;
    /// formats 2 and later must supply the list.
    /// </summary>
    private static Dictionary<string, UpdateFileDefinition> ValidateManifestFiles(UpdatePackageManifest manifest, List<(UpdateInputFile Entry, string TargetRoot, string RelativePath)> files)
    {
        var manifestFiles = manifest.Files ?? [];
        if (manifest.FormatVersion >= 2 && manifestFiles.Count == 0)
            throw new InvalidDataException("Update format 2 требует полный список files с SHA-256 и размером.");
        if (manifestFiles.Count == 0) return new Dictionary<string, UpdateFileDefinition>(StringComparer.OrdinalIgnoreCase);

        var dictionary = new Dictionary<string, UpdateFileDefinition>(StringComparer.OrdinalIgnoreCase);
        var sourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in manifestFiles)
        {
            var targetRoot = item.TargetRoot?.Trim() ?? "";
            var relativePath = (item.RelativePath ?? "").Replace('/', '\\').TrimStart('\\');
            // SourcePath is optional; an empty value is stored back as an empty string, and Route
            // then falls back to the first-folder convention for that entry.
            var sourcePath = (item.SourcePath ?? "").Replace('/', '\\').TrimStart('\\');
            if (!targetRoot.Equals("GameRoot", StringComparison.OrdinalIgnoreCase)
                && !targetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                && !targetRoot.Equals("DocumentsMyGames", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Неизвестная целевая область в update manifest: " + targetRoot);
            if (!SafePaths.IsSafeRelative(relativePath))
                throw new InvalidDataException("Небезопасный путь в update manifest: " + item.RelativePath);
            EnsureUpdatePathAllowed(targetRoot, relativePath);
            // Size may be zero but not negative, and the hash must be exactly 64 hex digits.
            if (item.Size < 0 || !IsSha256(item.Sha256))
                throw new InvalidDataException("Некорректные SHA-256/size в update manifest: " + targetRoot + ":" + relativePath);
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                if (!SafePaths.IsSafeRelative(sourcePath))
                    throw new InvalidDataException("Небезопасный sourcePath в update manifest: " + item.SourcePath);
                // Two definitions claiming the same archive entry would make routing ambiguous, so
                // a repeated source path is rejected.
                if (!sourcePaths.Add(sourcePath))
                    throw new InvalidDataException("Повторяющийся sourcePath в update manifest: " + sourcePath);
            }
            item.SourcePath = sourcePath;
            item.TargetRoot = targetRoot;
            item.RelativePath = relativePath;
            if (!dictionary.TryAdd(ManifestKey(targetRoot, relativePath), item))
                throw new InvalidDataException("Повторяющийся путь в update manifest: " + targetRoot + ":" + relativePath);
        }
        // Together with the earlier uniqueness check on payload targets, equal counts plus the
        // per-entry lookup below make the manifest and the payload match one to one.
        if (dictionary.Count != files.Count)
            throw new InvalidDataException($"Список files в update manifest не совпадает с ZIP: manifest={dictionary.Count}, zip={files.Count}.");
        foreach (var (Entry, TargetRoot, RelativePath) in files)
        {
            if (!dictionary.TryGetValue(ManifestKey(TargetRoot, RelativePath), out var def))
                throw new InvalidDataException("Файл ZIP отсутствует в update manifest: " + TargetRoot + ":" + RelativePath);
            // The size check uses the length reported by the archive listing, before anything is
            // extracted.
            if (Entry.Length != def.Size)
                throw new InvalidDataException("Размер файла ZIP не совпадает с update manifest: " + TargetRoot + ":" + RelativePath);
            var normalizedEntryName = Entry.FullName.Replace('/', '\\').TrimStart('\\');
            // When a definition names its source, the routed entry must be that exact archive
            // entry, ignoring case and separator style.
            if (!string.IsNullOrWhiteSpace(def.SourcePath)
                && !def.SourcePath.Equals(normalizedEntryName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("sourcePath не совпадает с файлом архива: " + def.SourcePath + " != " + normalizedEntryName);
        }
        return dictionary;
    }

    /// <summary>
    /// Checks the resolved placements: each name must be a bare plugin file name, unique, with at
    /// most one anchor, and must match a payload file at the root of Data. Names are trimmed in
    /// place on these copies.
    /// </summary>
    private static void ValidatePluginPlacements(List<UpdatePluginPlacement> placements, List<(UpdateInputFile Entry, string TargetRoot, string RelativePath)> files)
    {
        if (placements is null || placements.Count == 0) return;
        var placedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var placement in placements)
        {
            var name = placement.Name?.Trim() ?? "";
            var extension = Path.GetExtension(name);
            if (!SafePaths.IsSafeRelative(name) || !Path.GetFileName(name).Equals(name, StringComparison.Ordinal)
                || (!extension.Equals(".esp", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".esm", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".esl", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Некорректное имя plugin placement: " + placement.Name);
            if (!placedNames.Add(name)) throw new InvalidDataException("Plugin placement повторяется: " + name);
            if (!string.IsNullOrWhiteSpace(placement.InsertAfter) && !string.IsNullOrWhiteSpace(placement.InsertBefore))
                throw new InvalidDataException("Plugin placement не может одновременно задавать insertAfter и insertBefore: " + name);
            // A placement for a plugin the package does not ship is rejected, so placements cannot
            // reorder plugins installed elsewhere.
            if (!files.Any(file => file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                                   && file.RelativePath.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Plugin placement не имеет соответствующего файла Data/: " + name);
            placement.Name = name;
        }
    }

    /// <summary>
    /// Copies the declared placements so that later trimming does not alter the manifest, then
    /// appends an enabled placement without anchors for each root-level Data plugin in the payload
    /// that is not already declared; for example a payload "New.esp" with no placements gets one
    /// that goes to the end of both lists.
    /// </summary>
    private static List<UpdatePluginPlacement> ResolvePluginPlacements(List<UpdatePluginPlacement>? declared,
        List<(UpdateInputFile Entry, string TargetRoot, string RelativePath)> files)
    {
        var resolved = (declared ?? [])
            .Select(placement => new UpdatePluginPlacement
            {
                Name = placement.Name,
                Enabled = placement.Enabled,
                InsertAfter = placement.InsertAfter,
                InsertBefore = placement.InsertBefore
            })
            .ToList();
        var placedNames = resolved.Select(placement => placement.Name?.Trim() ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, targetRoot, relativePath) in files)
        {
            // Plugins in subfolders, non-Data targets and already placed names are skipped.
            if (!targetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                || relativePath.Contains('\\')
                || !PluginProfileSynchronizer.IsPluginName(relativePath)
                || !placedNames.Add(relativePath))
                continue;
            resolved.Add(new UpdatePluginPlacement
            {
                Name = relativePath,
                Enabled = true
            });
        }
        return resolved;
    }

    /// <summary>
    /// Checks INI merges: ids must be unique bare names, each merge must pass the machine-specific
    /// policy, and no two merges may target the same kind and relative path.
    /// </summary>
    private static void ValidateIniMerges(List<IniMergeDefinition> merges)
    {
        if (merges is null || merges.Count == 0) return;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var merge in merges)
        {
            var id = merge.Id?.Trim() ?? "";
            if (!SafePaths.IsSafeRelative(id) || !Path.GetFileName(id).Equals(id, StringComparison.Ordinal) || !ids.Add(id))
                throw new InvalidDataException("Некорректный или повторяющийся INI merge id: " + merge.Id);
            MachineSpecificFilePolicy.EnsureIniMergeAllowed(merge);
            var targetKey = ManifestKey(merge.TargetKind, merge.RelativePath);
            if (!targets.Add(targetKey)) throw new InvalidDataException("INI merge повторяет целевой путь: " + targetKey);
            merge.Id = id;
        }
    }

    /// <summary>
    /// Applies each INI merge on a copy: the original bytes are snapshotted for rollback, the merge
    /// runs on a temporary file, the original is backed up into the cache, and the result is copied
    /// next to the target and then renamed over it.
    /// </summary>
    private void ApplyIniMerges(
        string documentsRoot,
        string backupRoot,
        string updateId,
        InstallState state,
        List<IniMergeDefinition> merges,
        List<InstalledFileState> installedFiles,
        List<ProfileSnapshot> snapshots)
    {
        if (merges is null || merges.Count == 0) return;
        foreach (var merge in merges)
        {
            var targetPath = SafePaths.UnderRoot(documentsRoot, merge.RelativePath);
            var originalCopy = File.Exists(targetPath);
            // An absent target starts as an empty UTF-8 file without a BOM, so merging into a
            // missing INI creates it.
            var originalContent = originalCopy ? File.ReadAllBytes(targetPath) : [];
            snapshots.Add(new ProfileSnapshot(targetPath, originalCopy, originalContent));
            var temp = Path.Combine(Path.GetTempPath(), ".solrotor-ini-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                if (originalCopy) File.WriteAllBytes(temp, originalContent);
                else File.WriteAllText(temp, "", new UTF8Encoding(false));
                IniFiles.Merge(temp, merge.Values);
                var installedHash = Hashing.Sha256(temp);
                var installedSize = new FileInfo(temp).Length;
                // The target is hashed before it is overwritten; the installed hash and size come
                // from the merged temp file.
                var originalHash = originalCopy ? Hashing.Sha256(targetPath) : null;
                string? backupRelative = null;
                if (originalCopy)
                {
                    // Backups go under Updates\<id>\Ini\<merge id>\<path>, so two merges touching
                    // different files never share a cache path.
                    backupRelative = Path.Combine("Updates", updateId, "Ini", merge.Id, merge.RelativePath);
                    var backupPath = SafePaths.UnderRoot(backupRoot, backupRelative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.WriteAllBytes(backupPath, originalContent);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                // The merged file is staged beside the target and then renamed over it, so readers
                // never see a partly written INI.
                var staged = targetPath + ".solrotor-update-" + Guid.NewGuid().ToString("N") + ".tmp";
                File.Copy(temp, staged, true);
                File.Move(staged, targetPath, true);
                var installedFile = new InstalledFileState
                {
                    TargetRoot = merge.TargetKind,
                    RelativePath = merge.RelativePath,
                    InstalledHash = installedHash,
                    InstalledSize = installedSize,
                    ArchiveId = "update-ini:" + merge.Id,
                    HadOriginal = originalCopy,
                    OriginalHash = originalHash,
                    BackupRelativePath = backupRelative,
                    InstalledByPack = true
                };
                state.Files.Add(installedFile);
                installedFiles.Add(installedFile);
                _log?.Invoke("Объединён INI: " + merge.TargetKind + ":" + merge.RelativePath + " (" + merge.Id + ")");
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Builds the new plugins.txt and loadorder.txt contents without writing them. Returns null
    /// when there are no placements and no plugin deletions, which leaves the profile untouched.
    /// </summary>
    private static PreparedPluginUpdate? PreparePluginUpdate(string profileRoot, InstallState state,
        List<UpdatePluginPlacement>? placements, List<UpdateDeleteDefinition> deleteFiles)
    {
        placements ??= [];
        // Only root-level Data plugin deletes count; a deleted "Sub\x.esp" is not removed from the
        // profile lists.
        var deletedPluginNames = deleteFiles
            .Where(deleteFile => deleteFile.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
                                 && !deleteFile.RelativePath.Contains('\\')
                                 && LoosePluginExtensions.Contains(Path.GetExtension(deleteFile.RelativePath)))
            .Select(deleteFile => deleteFile.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (placements.Count == 0 && deletedPluginNames.Count == 0) return null;

        var previousPlan = state.ResolvedPluginPlan;
        // When a profile file is missing, the lists from the previously resolved plan serve as its
        // content.
        var plugins = ReadProfileEntries(Path.Combine(profileRoot, "plugins.txt"), previousPlan?.ExplicitPluginsTxt);
        var loadOrder = ReadProfileEntries(Path.Combine(profileRoot, "loadorder.txt"), previousPlan?.LoadOrderTxt);
        if (previousPlan is not null)
        {
            var systemFiles = previousPlan.ExplicitPluginsTxt.Select(PluginProfileSynchronizer.NormalizePluginName).ToList();
            // With a previous plan, the current lists are merged with that plan's lists, so
            // entries the pack wrote before are kept alongside user changes.
            plugins = PluginProfileSynchronizer.MergeEntries(plugins, previousPlan.ExplicitPluginsTxt, systemFiles, true);
            loadOrder = PluginProfileSynchronizer.MergeEntries(loadOrder, previousPlan.LoadOrderTxt, systemFiles, false);
        }
        // Deleted plugins are removed from both lists whether they appear enabled with '*' or
        // disabled without it.
        plugins.RemoveAll(line => deletedPluginNames.Contains(NormalizePluginName(line)));
        loadOrder.RemoveAll(line => deletedPluginNames.Contains(NormalizePluginName(line)));
        ApplyPluginPlacements(plugins, placements, explicitList: true);
        ApplyPluginPlacements(loadOrder, placements, explicitList: false);

        // In plugins.txt a leading '*' marks an enabled plugin: lines "*A.esp" and "B.esp" give
        // OrderedEnabled [A.esp], EnabledCount 1 and DisabledCount 1.
        var ordered = plugins
            .Where(line => line.TrimStart().StartsWith("*", StringComparison.Ordinal))
            .Select(NormalizePluginName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
        var plan = new PluginPlan
        {
            Id = string.IsNullOrWhiteSpace(previousPlan?.Id) ? (string.IsNullOrWhiteSpace(state.PluginPlan) ? "updated" : state.PluginPlan) : previousPlan!.Id,
            DisplayName = string.IsNullOrWhiteSpace(previousPlan?.DisplayName) ? "Solrotor updated plugin order" : previousPlan!.DisplayName,
            OrderedEnabled = ordered,
            ExplicitPluginsTxt = plugins,
            LoadOrderTxt = loadOrder,
            EnabledCount = ordered.Count,
            DisabledCount = plugins.Count - ordered.Count,
            Installable = true
        };
        return new PreparedPluginUpdate(plugins, loadOrder, plan, deletedPluginNames);
    }

    /// <summary>
    /// Carries the computed lists, the plan built from them and the names of plugins being deleted,
    /// from PreparePluginUpdate to ApplyPluginUpdate.
    /// </summary>
    private sealed class PreparedPluginUpdate
    {
        internal PreparedPluginUpdate(List<string> plugins, List<string> loadOrder, PluginPlan plan,
            HashSet<string> retiredPluginNames)
        {
            Plugins = plugins;
            LoadOrder = loadOrder;
            Plan = plan;
            RetiredPluginNames = retiredPluginNames;
        }

        internal List<string> Plugins { get; }
        internal List<string> LoadOrder { get; }
        internal PluginPlan Plan { get; }
        internal HashSet<string> RetiredPluginNames { get; }
    }

    private static List<string> ReadProfileEntries(string path, IEnumerable<string>? fallback)
    {
        // Lines are trimmed, and blank lines and '#' comment lines are dropped, whether they come
        // from the file or from the fallback.
        IEnumerable<string> rawLines = File.Exists(path)
            ? File.ReadAllLines(path)
            : fallback ?? [];
        return rawLines
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith("#", StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// Removes every placed plugin from the list, then reinserts them in passes until all are
    /// placed. In loadorder.txt only enabled placements are reinserted; in plugins.txt enabled ones
    /// get a '*' prefix and disabled ones are written bare.
    /// </summary>
    private static void ApplyPluginPlacements(List<string> lines, List<UpdatePluginPlacement> placements, bool explicitList)
    {
        var names = placements.Select(updatePluginPlacement => updatePluginPlacement.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        lines.RemoveAll(line => names.Contains(NormalizePluginName(line)));
        var pending = placements.Where(updatePluginPlacement => explicitList || updatePluginPlacement.Enabled).ToList();
        // A placement whose anchor is not yet in the list waits for a later pass: with A after B
        // and B after C, the first pass inserts B after C and the second inserts A after B.
        while (pending.Count > 0)
        {
            var inserted = false;
            foreach (var placement in pending.ToList())
            {
                var line = explicitList && placement.Enabled ? "*" + placement.Name : placement.Name;
                int insertAt;
                if (!string.IsNullOrWhiteSpace(placement.InsertAfter))
                {
                    var anchorIndex = lines.FindIndex(line => NormalizePluginName(line).Equals(placement.InsertAfter!.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (anchorIndex < 0) continue;
                    insertAt = anchorIndex + 1;
                }
                else if (!string.IsNullOrWhiteSpace(placement.InsertBefore))
                {
                    var anchorIndex = lines.FindIndex(line => NormalizePluginName(line).Equals(placement.InsertBefore!.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (anchorIndex < 0) continue;
                    insertAt = anchorIndex;
                }
                else
                {
                    insertAt = lines.Count;
                }
                lines.Insert(insertAt, line);
                pending.Remove(placement);
                inserted = true;
            }
            // A pass that inserts nothing means an anchor is missing or the anchors form a cycle,
            // so the pending names and their anchors are reported.
            if (!inserted) throw new InvalidDataException("Не найден anchor или обнаружен цикл порядка плагинов: " + string.Join(", ", pending.Select(updatePluginPlacement => updatePluginPlacement.Name + " → " + (updatePluginPlacement.InsertAfter ?? updatePluginPlacement.InsertBefore))));
        }
    }

    /// <summary>
    /// Snapshots both profile files for rollback, records each file's original state and cache
    /// backup the first time the pack touches it, then lets the synchronizer write the plan and
    /// stores the resulting hashes.
    /// </summary>
    private void ApplyPluginUpdate(string profileRoot, string dataRoot, string backupRoot, string updateId,
        InstallState state, PreparedPluginUpdate update, List<ProfileSnapshot> snapshots)
    {
        Directory.CreateDirectory(profileRoot);
        foreach (var name in new[] { "plugins.txt", "loadorder.txt" })
        {
            var path = Path.Combine(profileRoot, name);
            var existed = File.Exists(path);
            snapshots.Add(new ProfileSnapshot(path, existed, existed ? File.ReadAllBytes(path) : []));
            var profileFile = state.ProfileFiles.FirstOrDefault(file => file.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A ProfileFileState is created only when none exists, so the backup taken by the
            // first update remains the recorded original across later updates.
            if (profileFile is null)
            {
                profileFile = new ProfileFileState
                {
                    Name = name,
                    HadOriginal = existed,
                    OriginalHash = existed ? Hashing.Sha256(path) : null,
                    BackupRelativePath = existed ? Path.Combine("Updates", updateId, "Profile", name) : null
                };
                if (existed && profileFile.BackupRelativePath is not null)
                {
                    var backupPath = SafePaths.UnderRoot(backupRoot, profileFile.BackupRelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.Copy(path, backupPath, true);
                }
                state.ProfileFiles.Add(profileFile);
            }
        }

        // The names in the new plugin list together with the retired plugin names are passed to
        // the synchronizer as the system file list.
        var systemFiles = update.Plugins.Select(PluginProfileSynchronizer.NormalizePluginName)
            .Concat(update.RetiredPluginNames);
        PluginProfileSynchronizer.Synchronize(profileRoot, dataRoot, update.Plan, systemFiles, _log);
        // Installed hashes are refreshed from the files as written by the synchronizer.
        foreach (var profileFile in state.ProfileFiles.Where(file => file.Name.Equals("plugins.txt", StringComparison.OrdinalIgnoreCase)
                                                                     || file.Name.Equals("loadorder.txt", StringComparison.OrdinalIgnoreCase)))
            profileFile.InstalledHash = Hashing.Sha256(Path.Combine(profileRoot, profileFile.Name));
    }

    /// <summary>
    /// Snapshots are restored in reverse, so when one path was captured twice the earliest content
    /// is written last and wins; a file that did not exist before is deleted.
    /// </summary>
    private static void RestoreProfileSnapshots(List<ProfileSnapshot> snapshots)
    {
        foreach (var snapshot in snapshots.AsEnumerable().Reverse())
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
    /// Holds a file's full byte content from before a change, or records that it did not exist.
    /// </summary>
    private sealed class ProfileSnapshot(string path, bool existed, byte[] content)
    {
        internal string Path { get; } = path;
        internal bool Existed { get; } = existed;
        internal byte[] Content { get; } = content;
    }

    /// <summary>
    /// Records where a deleted file lived, its cache copy if it existed, and the state entries
    /// removed with it and their original indexes.
    /// </summary>
    private sealed class DeletedFileSnapshot(string targetPath, string? backupPath, List<(int Index, InstalledFileState State)> stateEntries)
    {
        internal string TargetPath { get; } = targetPath;
        internal string? BackupPath { get; } = backupPath;
        internal List<(int Index, InstalledFileState State)> StateEntries { get; } = stateEntries;
    }

    private sealed class DeletedDirectorySnapshot(string targetPath, string? backupPath, List<(int Index, InstalledFileState State)> stateEntries)
    {
        internal string TargetPath { get; } = targetPath;
        internal string? BackupPath { get; } = backupPath;
        internal List<(int Index, InstalledFileState State)> StateEntries { get; } = stateEntries;
    }

    /// <summary>
    /// BackupPath stays null until the source is actually moved, which is how rollback tells moved
    /// sources from untouched ones.
    /// </summary>
    private sealed class VortexSourceRetirement(string sourcePath, string stagingRelativePath, string expectedSha256)
    {
        internal string SourcePath { get; } = sourcePath;
        internal string StagingRelativePath { get; } = stagingRelativePath;
        internal string ExpectedSha256 { get; } = expectedSha256;
        internal string? BackupPath { get; set; }
    }

    private static void EnsureUpdatePathAllowed(string targetRoot, string relativePath)
    {
        var normalized = relativePath.Replace('/', '\\').TrimStart('\\');
        // A Data-routed path starting with "Data\" means the package nests Data inside Data, for
        // example "Data\Data\a.esp", and is rejected.
        if (targetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)
            && normalized.StartsWith("Data\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP обновления содержит ошибочный путь Data/Data: " + relativePath);
        var name = Path.GetFileName(normalized);
        // Mod-manager bookkeeping names are refused wherever they appear in the path's file name,
        // including any file ending in ".vortex_backup".
        if (name.Equals("__folder_managed_by_vortex", StringComparison.OrdinalIgnoreCase)
            || name.Equals("__vortex_staging_folder", StringComparison.OrdinalIgnoreCase)
            || name.Equals("vortex.deployment.json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("vortex.deployment.msgpack", StringComparison.OrdinalIgnoreCase)
            || name.Equals("vortex_override_instructions.json", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".vortex_backup", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ZIP обновления содержит служебный файл Vortex: " + relativePath);
    }

    /// <summary>
    /// Only the root is trimmed and the path normalised; case is left as is, so the dictionaries
    /// and sets using these keys must compare without case, as they all do here.
    /// </summary>
    private static string ManifestKey(string targetRoot, string relativePath) => targetRoot.Trim() + "|" + relativePath.Replace('/', '\\').TrimStart('\\');
    /// <summary>
    /// Requires exactly 64 characters, each a hexadecimal digit of either case; null fails the
    /// length pattern.
    /// </summary>
    private static bool IsSha256(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Strips surrounding spaces and any leading enable markers, so " *A.esp " becomes "A.esp".
    /// </summary>
    private static string NormalizePluginName(string line) => line.Trim().TrimStart('*').Trim();
    private static readonly HashSet<string> LoosePluginExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".esp", ".esl", ".esm"
    };

    /// <summary>
    /// Executables, libraries, installers, scripts and shortcuts cannot be installed as a
    /// standalone file; they may still arrive inside an archive with a proper layout.
    /// </summary>
    private static readonly HashSet<string> BlockedStandaloneExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".msi", ".msp", ".bat", ".cmd", ".ps1", ".psm1",
        ".vbs", ".js", ".scr", ".com", ".lnk", ".url"
    };

    private static UpdatePackageManifest ReadMetadata(ZipArchive archive)
    {
        // The manifest is matched on FullName, so only a root-level entry counts; a copy in a
        // subfolder is treated as payload.
        var entry = archive.Entries.FirstOrDefault(item => item.FullName.Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase));
        if (entry is null) return new UpdatePackageManifest();
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<UpdatePackageManifest>(stream, JsonSupport.Options) ?? new UpdatePackageManifest();
    }

    /// <summary>
    /// Decides where an archive entry goes. An exact sourcePath match in the manifest wins;
    /// otherwise a first folder named GameRoot, Data or DocumentsMyGames selects the root and is
    /// stripped; anything else goes to Data unchanged.
    /// </summary>
    private static (UpdateInputFile Entry, string TargetRoot, string RelativePath) Route(UpdateInputFile entry, IEnumerable<UpdateFileDefinition>? definitions = null)
    {
        var normalized = entry.FullName.Replace('/', '\\').TrimStart('\\');
        if (!SafePaths.IsSafeRelative(normalized)) throw new InvalidDataException("Небезопасный путь в ZIP: " + entry.FullName);
        var exact = (definitions ?? []).Where(file => !string.IsNullOrWhiteSpace(file.SourcePath)
                                                      && file.SourcePath.Replace('/', '\\').TrimStart('\\')
                                                          .Equals(normalized, StringComparison.OrdinalIgnoreCase)).ToList();
        // Two definitions with the same sourcePath cannot both apply, so the entry is rejected
        // rather than routed to one of them.
        if (exact.Count > 1) throw new InvalidDataException("Для файла архива задано несколько маршрутов: " + entry.FullName);
        if (exact.Count == 1)
        {
            var declared = exact[0];
            var rootName = (declared.TargetRoot ?? "").Trim();
            var path = (declared.RelativePath ?? "").Replace('/', '\\').TrimStart('\\');
            if (!(rootName.Equals("GameRoot", StringComparison.OrdinalIgnoreCase)
                  || rootName.Equals("Data", StringComparison.OrdinalIgnoreCase)
                  || rootName.Equals("DocumentsMyGames", StringComparison.OrdinalIgnoreCase)) || !SafePaths.IsSafeRelative(path))
                throw new InvalidDataException("Некорректный точный маршрут update: " + entry.FullName);
            return (entry, rootName, path);
        }

        // Первый уровень архива трактуется так же, как выбор папок в пользовательском мастере.
        foreach (var root in new[] { "GameRoot", "Data", "DocumentsMyGames" })
        {
            // "Data\meshes\a.nif" routes to ("Data", "meshes\a.nif") and
            // "DocumentsMyGames\Skyrim.ini" to ("DocumentsMyGames", "Skyrim.ini").
            var prefix = root + "\\";
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = normalized[prefix.Length..];
            if (!SafePaths.IsSafeRelative(rest)) throw new InvalidDataException("Небезопасный путь в ZIP: " + entry.FullName);
            return (entry, root, rest);
        }
        // A path without a recognised first folder, such as "meshes\a.nif", is installed under
        // Data as it stands.
        return (entry, "Data", normalized);
    }

    /// <summary>
    /// Reports entries that accompany a package but are never installed: anything under Client\,
    /// the two checksum lists, and some root-level documentation and report files.
    /// </summary>
    private static bool IsNonInstallableCompanionEntry(string entryName)
    {
        var normalized = entryName.Replace('/', '\\').TrimStart('\\');
        if (normalized.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase)) return true;
        if (normalized.Equals("SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("SHA256.txt", StringComparison.OrdinalIgnoreCase)) return true;
        // Below the archive root, .md, .csv and README-style .txt files are installed like any
        // other payload.
        if (normalized.Contains('\\')) return false;
        var extension = Path.GetExtension(normalized);
        return extension.Equals(".md", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
               || (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                   && (normalized.StartsWith("README", StringComparison.OrdinalIgnoreCase)
                       || normalized.StartsWith("INSTALL", StringComparison.OrdinalIgnoreCase)
                       || normalized.StartsWith("REMOVE-FILES", StringComparison.OrdinalIgnoreCase)))
               || normalized.Equals("BUILD-STATS.json", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("VERIFY-RESULT.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a root name to an absolute path; case is ignored, so "data" and "DATA" both resolve
    /// under &lt;game&gt;\Data, and the relative path is joined through SafePaths.UnderRoot.
    /// </summary>
    private static string ResolveTarget(string gameRoot, string documentsRoot, string targetRoot, string relativePath)
    {
        return targetRoot.ToLowerInvariant() switch
        {
            "gameroot" => SafePaths.UnderRoot(gameRoot, relativePath),
            "data" => SafePaths.UnderRoot(Path.Combine(gameRoot, "Data"), relativePath),
            "documentsmygames" => SafePaths.UnderRoot(documentsRoot, relativePath),
            _ => throw new InvalidDataException("Неизвестная целевая область: " + targetRoot)
        };
    }

    /// <summary>
    /// Highest percentage reported in the current run; Install resets it to 0.
    /// </summary>
    private int _lastProgressPercent;

    private void ReportProgress(string stage, int percent)
    {
        // The value is clamped between the last reported value and 100: with 54 already shown, a
        // request for 20 reports 54 and a request for 120 reports 100.
        var clamped = Math.Clamp(percent, _lastProgressPercent, 100);
        _lastProgressPercent = clamped;
        // Progress is expressed as a count out of a fixed total of 100 rather than in real bytes.
        _progress?.Invoke(new InstallProgress { Stage = stage, ProcessedBytes = clamped, TotalBytes = 100L, PercentOverride = clamped });
    }

    private static void WriteState(string path, InstallState state)
    {
        // The state is written to a uniquely named temp file and then moved over the real path, so
        // readers see either the old or the new complete file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, JsonSupport.Options), new UTF8Encoding(false));
        File.Move(temp, path, true);
    }

    /// <summary>Разрешает только воспроизводимые generated-кэши или точные подтверждённые ловушки.</summary>
    private static bool IsForceDeletePathAllowed(string relativePath)
    {
        // Allows forced deletion only for generated grass caches, terrain and LOD outputs in the
        // listed folders, plus a fixed set of exact file paths; every other path must pass a hash
        // check.
        var normalized = relativePath.Replace('/', '\\').Trim('\\');
        var extension = Path.GetExtension(normalized);
        if (normalized.StartsWith("grass\\", StringComparison.OrdinalIgnoreCase)
            && extension.Equals(".cgid", StringComparison.OrdinalIgnoreCase)) return true;
        if (normalized.StartsWith("meshes\\Terrain\\", StringComparison.OrdinalIgnoreCase)
            && (extension.Equals(".btr", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".bto", StringComparison.OrdinalIgnoreCase))) return true;
        if (normalized.StartsWith("Textures\\terrain\\lodgen\\", StringComparison.OrdinalIgnoreCase)
            && (extension.Equals(".dds", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))) return true;
        if (normalized.StartsWith("textures\\DynDOLOD\\LOD\\", StringComparison.OrdinalIgnoreCase)
            && extension.Equals(".dds", StringComparison.OrdinalIgnoreCase)) return true;
        return normalized.Equals("ExampleTerrainParallax.esp", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("meshes\\DynDOLOD\\NoHavok\\fxfirewithembers01_brazier_nohavok.nif", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("SKSE\\Plugins\\ENBTerrainBlendingFix.dll", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("SKSE\\Plugins\\ENBTerrainBlendingFix.pdb", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("SKSE\\Plugins\\GrassCacheHelperNG.pdb", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("SKSE\\Plugins\\NGIO-NG.pdb", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("SKSE\\Plugins\\po3_SeasonsOfSkyrim.pdb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Одна запись пакета обновления, независимо от формата контейнера.</summary>
    private sealed class UpdateInputFile
    {
        /// <summary>
        /// The extraction delegate hides the container type: it writes the entry to the destination
        /// and may report progress through the callback.
        /// </summary>
        private readonly Action<string, Action<long>?> _extract;
        private UpdateInputFile(string fullName, long length, Action<string, Action<long>?> extract) =>
            (FullName, Length, _extract) = (fullName, length, extract);

        internal string FullName { get; }
        internal long Length { get; }
        internal static UpdateInputFile FromZip(ZipArchiveEntry entry) => new(
            entry.FullName, entry.Length, (destination, progress) =>
            {
                // Each call reopens the ZIP entry, so the same input can be extracted more than
                // once, as RecordReleaseFiles does for conditional files.
                using var source = entry.Open();
                using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                CopyWithProgress(source, target, progress);
            });

        internal static UpdateInputFile FromExtractedFile(string root, string path) => new(
            Path.GetRelativePath(root, path), new FileInfo(path).Length, (destination, progress) =>
            {
                using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                CopyWithProgress(source, target, progress);
            });

        /// <summary>
        /// Its extractor always throws, so an input built here can describe a name and length but
        /// can never be written to disk.
        /// </summary>
        internal static UpdateInputFile FromManifest(string fullName, long length) => new(
            fullName, length, (_, _) => throw new InvalidOperationException("Direct archive entries are not staged."));

        internal static UpdateInputFile FromSevenZip(string fullName, long length, Action<string> extract) => new(
            fullName, length, (destination, progress) =>
            {
                // 7-Zip extraction reports no intermediate progress here, so the full length is
                // reported once after the entry is written.
                extract(destination);
                progress?.Invoke(length);
            });

        internal void ExtractToFile(string destination, bool overwrite, Action<long>? progress = null) =>
            _extract(destination, progress);

        private static void CopyWithProgress(Stream source, Stream target, Action<long>? progress)
        {
            // Copies in 1 MiB blocks and reports the running total after each block, which the
            // caller adds to the bytes of earlier files.
            var buffer = new byte[1024 * 1024];
            long copied = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
                copied += read;
                progress?.Invoke(copied);
            }
        }
    }

    /// <summary>Задача прямого режима после распознавания ресурса и проверки свободного места.</summary>
    private sealed class DirectInstallPlan(string archiveEntry, string targetRoot, string relativePath,
        string targetPath, UpdateFileDefinition definition, bool hadOriginal, string? originalHash,
        long originalLength, string? backupRelativePath)
    {
        /// <summary>
        /// Fixed per-file plan for direct mode, built before any move; BackupRelativePath is where
        /// the original will sit under the cache root, and rollback restores from that path.
        /// </summary>
        internal string ArchiveEntry { get; } = archiveEntry;
        internal string TargetRoot { get; } = targetRoot;
        internal string RelativePath { get; } = relativePath;
        internal string TargetPath { get; } = targetPath;
        internal UpdateFileDefinition Definition { get; } = definition;
        internal bool HadOriginal { get; } = hadOriginal;
        internal string? OriginalHash { get; } = originalHash;
        internal long OriginalLength { get; } = originalLength;
        internal string? BackupRelativePath { get; } = backupRelativePath;
    }
}
