/*
 * Runs an end-to-end self-test of the installer against a throwaway game folder, profile folder
 * and documents folder created under a fresh run directory. A small package is built first. Base
 * install, archive caching, shortcut registration, client promotion, manifest and loose updates,
 * verification, uninstall and several manifest-consistency checks then run in a fixed sequence.
 * Each step reads files or install state left by the steps before it. Each check goes into a
 * SelfTestReport and is appended to a progress log. The in-memory package context is mutated and
 * then restored so later checks see the original definitions.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolmeDor;

public static class ArchitectureFlowSelfTestRunner
{
    /// <summary>
    /// Runs every check in order inside a single try block and returns the report. Any exception
    /// that escapes a step is recorded as one failed case carrying the exception text. That
    /// exception also skips every remaining check, so a crash early on shows up as one failure
    /// rather than many. Success is true only when every recorded case passed. The run directory is
    /// created before the try block, so failures to create it propagate to the caller instead of
    /// being reported.
    /// </summary>
    public static SelfTestReport Run(string releaseRoot, string outputRoot)
    {
        var report = new SelfTestReport
        {
            Kind = "architecture-flow",
            StartedAt = DateTimeOffset.UtcNow
        };
        // The "N" GUID format gives 32 hex digits with no separators. Each run therefore gets its
        // own folder, and repeated runs never see each other's files.
        var testRoot = Path.Combine(
            Path.GetFullPath(outputRoot),
            "run-" + Guid.NewGuid().ToString("N"));
        var packageRoot = Path.Combine(testRoot, "package");
        var gameRoot = Path.Combine(testRoot, "game");
        var profileRoot = Path.Combine(testRoot, "profile");
        var documentsRoot = Path.Combine(testRoot, "documents");
        Directory.CreateDirectory(packageRoot);
        // Data\test is created up front because the overwrite target below must already exist as a
        // user file before the first install.
        Directory.CreateDirectory(Path.Combine(gameRoot, "Data", "test"));
        Directory.CreateDirectory(profileRoot);
        Directory.CreateDirectory(documentsRoot);
        // The game executable is placeholder text. The compatibility check below only needs a file
        // whose SHA-256 it can compare with Hashing.Sha256 of the same path.
        File.WriteAllText(Path.Combine(gameRoot, "SkyrimSE.exe"), "test", Encoding.UTF8);
        File.WriteAllText(Path.Combine(gameRoot, "skse64_loader.exe"), "test", Encoding.UTF8);
        var overwriteTarget = Path.Combine(gameRoot, "Data", "test", "managed.txt");
        // This pre-existing content is what the first install must overwrite. The manifest gives
        // the same relative path the "overwrite" policy.
        File.WriteAllText(overwriteTarget, "USER ORIGINAL", Encoding.UTF8);

        // Records one check result and appends a tab-separated line to progress.log right away, so
        // the log holds every result reached even if a later step throws.
        void Add(string name, bool passed, string detail = "")
        {
            report.Tests.Add(new TestCaseResult
            {
                Name = name,
                Passed = passed,
                Detail = detail
            });
            File.AppendAllText(
                Path.Combine(testRoot, "progress.log"),
                $"{DateTimeOffset.UtcNow:o}\t{passed}\t{name}\t{detail}{Environment.NewLine}",
                Encoding.UTF8);
        }

        try
        {
            // The package has to be on disk before PackageContext.Load reads its package.json and
            // manifests. The same context object is then shared by every later step.
            BuildTestPackage(releaseRoot, packageRoot);
            var context = PackageContext.Load(packageRoot);
            var compatibility = CompatibilityService.Check(context, gameRoot);
            Add("Runtime identity always records SkyrimSE.exe SHA-256",
                compatibility.DetectedHash == Hashing.Sha256(Path.Combine(gameRoot, "SkyrimSE.exe")));
            var installProgress = new List<InstallProgress>();
            // One engine is reused for install, update verification and the second install. Its
            // progress callback keeps appending to installProgress, but that list is only
            // inspected right after the first install.
            var engine = new InstallEngine(context, null, installProgress.Add);
            // includeArchiveHashes: true makes verification hash the payload archives as well. The
            // failure detail joins the Missing and Changed lists with "; ".
            var verification = InstallEngine.VerifyPackage(context, includeArchiveHashes: true);
            Add("Готовый package проходит SHA/структуру/link/plugin-plan проверку",
                verification.Success, string.Join("; ", verification.Missing.Concat(verification.Changed)));

            // Selects only the skyrim-ae component. fixed-core is required in the package
            // definition, and optional-unused is left out, so its archive is the one that should
            // end up among the unused variants in the cache.
            var selection = new InstallSelection
            {
                GameRoot = gameRoot,
                SkyrimEdition = "AE",
                SingleChoices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["cbbe-body"] = "test-cbbe",
                    ["skysight-head-age"] = "skysight-head-slightly-younger",
                    ["skysight-skin"] = "skysight-clean-with-hair",
                    ["girls-heavy"] = "vanilla-heavy-armors",
                    ["additional-outfits-mode"] = "additional-outfits"
                },
                MultipleChoices = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["additional-outfits-items"] = new List<string>
                    {
                        "einherjr-armor",
                        "melony-armor"
                    }
                },
                ComponentIds = new List<string> { "skyrim-ae" }
            };
            // skipProcessCheck: true is needed because no game process exists here. The async
            // install is waited on synchronously, like every other async call in this runner.
            var install = engine.InstallAsync(
                gameRoot,
                packageRoot,
                selection,
                profileRoot,
                documentsRoot,
                skipProcessCheck: true).GetAwaiter().GetResult();
            // Passes only if install reported success and the user's "USER ORIGINAL" file now
            // reads "PACK V1" from the core archive.
            Add("Install устанавливает manifest-файл",
                install.Success && File.ReadAllText(overwriteTarget, Encoding.UTF8) == "PACK V1");
            var appliedArchive = context.Package.Archives.Single(archive =>
                archive.Id.Equals("test-core", StringComparison.OrdinalIgnoreCase));
            var unusedArchive = context.Package.Archives.Single(archive =>
                archive.Id.Equals("test-unused", StringComparison.OrdinalIgnoreCase));
            // These are the archive locations inside the package before install. The following
            // check expects both files to be gone from here after install.
            var appliedArchivePath = SafePaths.UnderRoot(context.Root, appliedArchive.File);
            var unusedArchivePath = SafePaths.UnderRoot(context.Root, unusedArchive.File);
            // The applied archive is looked for among the installed sources, the unused one among
            // the unused variants.
            var cachedAppliedArchive = PackageArchiveLocator.CachedPath(context, appliedArchive, usedForInstallation: true);
            var cachedUnusedArchive = PackageArchiveLocator.CachedPath(context, unusedArchive, usedForInstallation: false);
            // Both package archives must have moved to the cache: two disposable files, one of
            // them counted as an unused variant. Neither may remain at its package path, and each
            // must exist at its cached path. This is the "no duplication" rule.
            Add("После install архивы перемещаются в cache без дублирования",
                install.DisposableCacheFiles == 2
                && install.UnusedVariantArchiveFiles == 1
                && !File.Exists(appliedArchivePath)
                && !File.Exists(unusedArchivePath)
                && File.Exists(cachedAppliedArchive)
                && File.Exists(cachedUnusedArchive));
            // Verification is run again with archive hashes after the move. It must still find
            // every payload, which shows that lookups fall back to the cached copies.
            var verifiedAfterCacheMove = InstallEngine.VerifyPackage(context, includeArchiveHashes: true);
            Add("Проверка и повторные операции находят payload после перемещения в cache",
                verifiedAfterCacheMove.Success,
                string.Join("; ", verifiedAfterCacheMove.Missing.Concat(verifiedAfterCacheMove.Changed)));
            Add("Установка сборки передаёт в UI реальный промежуточный прогресс 0–100%",
                HasUsefulProgress(installProgress),
                string.Join(", ", installProgress.Select(progress => progress.Percent)));
            var unicodePathParts = new[]
            {
                gameRoot,
                "Data",
                "meshes",
                "landscape",
                "trees",
                "pine_common_big01_summer — копия.nif"
            };
            // The last segment mixes a dash and Cyrillic text, so the path cannot be plain ASCII.
            // The install must write it with the content packed from archive-source.
            var unicodePath = Path.Combine(unicodePathParts);
            Add("Production install принимает Unicode-путь без предварительного manifest/archive list-сравнения",
                install.Success
                && File.ReadAllText(unicodePath, Encoding.UTF8) == "UNICODE PATH");
            // The state file is read straight from disk with the same JSON options the engine
            // uses, so this check sees what was actually persisted.
            var state = ReadState(engine.StatePath(gameRoot));
            // The two additional-outfit choices from MultipleChoices must both survive into state,
            // hence Count == 2.
            Add("Install state хранит выборы и обязательный AE-профиль",
                state.IsInstalled
                && state.SkyrimEdition == "AE"
                && state.CbbeConfiguration["cbbe-body"] == "test-cbbe"
                && state.SkySightConfiguration["skysight-head-age"] == "skysight-head-slightly-younger"
                && state.SkySightConfiguration["skysight-skin"] == "skysight-clean-with-hair"
                && state.HeavyArmorMode == "vanilla-heavy-armors"
                && state.AdditionalOutfits.Count == 2);

            var shortcutRoot = Path.Combine(testRoot, "shortcuts");
            var desktopRoot = Path.Combine(shortcutRoot, "desktop");
            var startMenuRoot = Path.Combine(shortcutRoot, "start-menu");
            // The shortcut folders and registration file live under the run directory, so
            // registration never touches the real desktop or start menu.
            var registrationPath = Path.Combine(shortcutRoot, "launcher-state.json");
            // The launcher has the installed client's name. A later check expects the
            // promoted installer to have this same name.
            var expectedLauncher = Path.Combine(
                packageRoot,
                ClientLifecycleService.InstalledClientFileName);
            Directory.CreateDirectory(desktopRoot);
            Directory.CreateDirectory(startMenuRoot);
            File.WriteAllText(expectedLauncher, "test launcher", Encoding.UTF8);

            // Registration receives the state path so that it can tie the shortcuts to a verified
            // installation. The returned object carries both created shortcut paths, which the
            // checks below inspect.
            var quickLaunch = QuickLaunchService.RegisterVerifiedInstallation(
                engine.StatePath(gameRoot),
                gameRoot,
                context.Package.PackId,
                context.Package.BuildId,
                expectedLauncher,
                desktopRoot,
                startMenuRoot,
                registrationPath);
            var desktopShortcut = QuickLaunchService.InspectShortcut(quickLaunch.DesktopShortcutPath);
            // The shortcut file name must match exactly, ignoring case. Its target must resolve to
            // the expected launcher, and it must carry no arguments.
            Add("После install создаётся ярлык Solrotor Client на рабочем столе",
                Path.GetFileName(quickLaunch.DesktopShortcutPath).Equals("Solrotor Client.lnk", StringComparison.OrdinalIgnoreCase)
                && File.Exists(quickLaunch.DesktopShortcutPath)
                && File.Exists(quickLaunch.StartMenuShortcutPath)
                && File.Exists(registrationPath)
                && Path.GetFullPath(desktopShortcut.TargetPath).Equals(
                    Path.GetFullPath(expectedLauncher),
                    StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(desktopShortcut.Arguments));
            // The registered root is compared with the game root after GetFullPath and
            // trailing-separator trimming, because the registry is expected to store it in that
            // normalized form.
            Add("Update автоматически восстанавливает GameRoot из регистрации без выбора папки",
                QuickLaunchService.TryGetRegisteredGameRoot(
                    context.Package.PackId,
                    out var registeredGameRoot,
                    registrationPath)
                && registeredGameRoot.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)),
                    StringComparison.OrdinalIgnoreCase));
            // A legacy "--launch" argument must be dropped entirely during startup normalization,
            // while still being recognized as a managed-shortcut argument.
            Add("Старый аргумент --launch мигрирует в обычный запуск клиента",
                Program.NormalizeStartupArguments(["--launch"]).Length == 0
                && QuickLaunchService.IsManagedShortcutArguments("--launch"));

            // The launcher is moved to a different path, and registration is run again with the
            // same desktop and start-menu folders. The existing shortcut should be retargeted
            // rather than duplicated.
            var relocatedLauncher = Path.Combine(
                packageRoot,
                "relocated-client",
                "Solrotor Client.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(relocatedLauncher)!);
            File.WriteAllText(relocatedLauncher, "relocated launcher", Encoding.UTF8);
            quickLaunch = QuickLaunchService.RegisterVerifiedInstallation(
                engine.StatePath(gameRoot),
                gameRoot,
                context.Package.PackId,
                context.Package.BuildId,
                relocatedLauncher,
                desktopRoot,
                startMenuRoot,
                registrationPath);
            desktopShortcut = QuickLaunchService.InspectShortcut(quickLaunch.DesktopShortcutPath);
            Add("Старый ярлык Solrotor автоматически обновляется на актуальный EXE",
                Path.GetFullPath(desktopShortcut.TargetPath).Equals(
                    Path.GetFullPath(relocatedLauncher),
                    StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(desktopShortcut.Arguments));

            // Removal works from the registration file alone. Exactly the two shortcuts it
            // recorded must be deleted, along with the registration file itself.
            var removedShortcuts = QuickLaunchService.RemoveCreatedShortcuts(registrationPath);
            Add("Удаление регистрации убирает только созданные клиентом ярлыки",
                removedShortcuts.Count == 2
                && !File.Exists(quickLaunch.DesktopShortcutPath)
                && !File.Exists(quickLaunch.StartMenuShortcutPath)
                && !File.Exists(registrationPath));

            // Gives a plain folder the package layout that IsSafePackageRootForRemoval is later
            // asked to accept: package.json plus manifests and payload directories.
            var extendedRoot = Path.Combine(
                testRoot,
                "Solrotor-Extended-3.0");
            Directory.CreateDirectory(Path.Combine(extendedRoot, "manifests"));
            Directory.CreateDirectory(Path.Combine(extendedRoot, "payload"));
            File.WriteAllText(
                Path.Combine(extendedRoot, "package.json"), "{}", Encoding.UTF8);
            var originalDownloadedInstaller = Path.Combine(
                extendedRoot,
                "SolmeDor.exe");
            File.WriteAllText(
                originalDownloadedInstaller,
                "CLIENT 0.4.9.4",
                Encoding.UTF8);
            // Promotion must yield a file named like the installed client, with the downloaded
            // installer's bytes unchanged.
            var promotedClient = ClientLifecycleService.PromoteInstaller(
                extendedRoot,
                originalDownloadedInstaller);
            Add("После install инсталлятор становится Solrotor Client 0.4.9.4",
                Path.GetFileName(promotedClient).Equals(
                    ClientLifecycleService.InstalledClientFileName,
                    StringComparison.OrdinalIgnoreCase)
                && File.ReadAllText(promotedClient, Encoding.UTF8) == "CLIENT 0.4.9.4"
                && ClientLifecycleService.IsSafePackageRootForRemoval(extendedRoot));
            // The original installer path and the promoted copy are both passed in. Deletion must
            // remove only the former and leave the promoted client in place. The out message
            // becomes the failure detail.
            var promotedDeleted = ClientLifecycleService.TryDeleteFormerInstaller(
                originalDownloadedInstaller,
                promotedClient,
                0,
                out var promotedDeleteMessage);
            Add("После активации удаляется только старый SolmeDor.exe",
                promotedDeleted
                && !File.Exists(originalDownloadedInstaller)
                && File.Exists(promotedClient),
                promotedDeleteMessage);

            // The starter delegate returns the current process instead of starting anything. The
            // launch result can be checked without running the game, and without any registration
            // or shortcut being present.
            var directLaunch = QuickLaunchService.LaunchGameRoot(
                gameRoot,
                _ => Process.GetCurrentProcess());
            Add("Прямой запуск SKSE не зависит от регистрации или наличия ярлыка",
                directLaunch.Success
                && directLaunch.GameRoot.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)),
                    StringComparison.OrdinalIgnoreCase));

            // The entry content and manifest path agree here. Only the recorded hash is replaced
            // with the override, so install must refuse during verification. The managed file must
            // still read "PACK V1" afterwards.
            var badHashUpdate = BuildRejectedUpdateZip(
                testRoot,
                context.Package.PackId,
                "bad-hash.zip",
                "Data/test/managed.txt",
                "test\\managed.txt",
                new string('0', 64));
            Add("ZIP update отклоняет неверный SHA-256 до изменения игры",
                UpdateIsRejected(context, engine, gameRoot, documentsRoot, profileRoot, badHashUpdate)
                && File.ReadAllText(overwriteTarget, Encoding.UTF8) == "PACK V1");

            // The manifest path "Data\bad.txt" under the Data target root resolves to
            // Data\Data\bad.txt. The installer must refuse this nesting, and nothing may be
            // written there.
            var dataUpdate = BuildRejectedUpdateZip(
                testRoot,
                context.Package.PackId,
                "data-data.zip",
                "Data/Data/bad.txt",
                "Data\\bad.txt",
                null);
            Add("ZIP update запрещает Data/Data",
                UpdateIsRejected(context, engine, gameRoot, documentsRoot, profileRoot, dataUpdate)
                && !File.Exists(Path.Combine(gameRoot, "Data", "Data", "bad.txt")));

            // Targets a metadata file name that the installer refuses under Data. Rejection must
            // come as InvalidDataException, and the file must not appear.
            var vortexUpdate = BuildRejectedUpdateZip(
                testRoot,
                context.Package.PackId,
                "vortex-metadata.zip",
                "Data/vortex.deployment.json",
                "vortex.deployment.json",
                null);
            Add("ZIP update запрещает служебные файлы Vortex",
                UpdateIsRejected(context, engine, gameRoot, documentsRoot, profileRoot, vortexUpdate)
                && !File.Exists(Path.Combine(gameRoot, "Data", "vortex.deployment.json")));

            // A user plugin is added directly to Data and to both profile lists before the update.
            // The later ordering check can then confirm that the update inserts its plugin without
            // dropping or reordering user entries.
            File.WriteAllText(Path.Combine(gameRoot, "Data", "UserExtra.esp"), "USER MOD", Encoding.UTF8);
            File.AppendAllLines(
                Path.Combine(profileRoot, "plugins.txt"),
                new[] { "*UserExtra.esp" },
                new UTF8Encoding(false));
            File.AppendAllLines(
                Path.Combine(profileRoot, "loadorder.txt"),
                new[] { "UserExtra.esp" },
                new UTF8Encoding(false));
            // The update list is a new one, so the percent check below covers only this update's
            // progress callbacks.
            var update = BuildUpdateZip(testRoot, context.Package.PackId);
            var updateProgress = new List<InstallProgress>();
            var updateInstaller = new UpdatePackageInstaller(context, engine, progress: updateProgress.Add);
            var updateResult = updateInstaller.InstallAsync(
                gameRoot,
                documentsRoot,
                profileRoot,
                update).GetAwaiter().GetResult();
            // Passes only if the update replaced the Data file ("PACK V1" becomes "PACK V2") and
            // also added both the game-root config file and the new plugin.
            Add("ZIP update v2 проверяет manifest, заменяет Data и добавляет ENB-файл",
                updateResult.Success
                && File.ReadAllText(overwriteTarget, Encoding.UTF8) == "PACK V2"
                && File.Exists(Path.Combine(gameRoot, "enbseries.ini"))
                && File.Exists(Path.Combine(gameRoot, "Data", "UpdateAddon.esp")));
            Add("Установка обновления и модов передаёт в UI реальный промежуточный прогресс 0–100%",
                HasUsefulProgress(updateProgress),
                string.Join(", ", updateProgress.Select(progress => progress.Percent)));
            // Verifies only the base build after the update. It must succeed despite the changed
            // managed file, and must report that update and mod files were excluded.
            var baseVerification = engine.VerifyBaseBuildAsync(
                    gameRoot,
                    documentsRoot)
                .GetAwaiter().GetResult();
            Add("Проверка Solrotor Extended 3.1 исключает файлы обновлений и модов",
                baseVerification.Success
                && baseVerification.Messages.Any(message =>
                    message.Contains("обновлений и модов", StringComparison.OrdinalIgnoreCase)),
                string.Join("; ", baseVerification.Missing.Concat(baseVerification.Changed)));
            // A file is made to look externally downloaded. It is written, recorded in state with
            // its current hash and size and an ExternalRequirementId, and then changed so that its
            // hash no longer matches. Verification must still pass and count one downloaded file.
            var downloadChecksPath = Path.Combine(
                gameRoot,
                "downloaded-test.bin");
            File.WriteAllText(
                downloadChecksPath,
                "DOWNLOADED ORIGINAL",
                Encoding.UTF8);
            var stateBeforeDownloadChecks = ReadState(engine.StatePath(gameRoot));
            var downloadFile = new InstalledFileState
            {
                TargetRoot = "GameRoot",
                RelativePath = "downloaded-test.bin",
                InstalledHash = Hashing.Sha256(downloadChecksPath),
                InstalledSize = new FileInfo(downloadChecksPath).Length,
                ExternalRequirementId = "downloaded-test",
                InstalledByPack = true
            };
            // The modified state is written back with JsonSupport.Options and UTF-8 without a BOM.
            // The engine then reads the injected entry exactly like its own records.
            stateBeforeDownloadChecks.Files.Add(downloadFile);
            File.WriteAllText(
                engine.StatePath(gameRoot),
                JsonSerializer.Serialize(stateBeforeDownloadChecks, JsonSupport.Options),
                new UTF8Encoding(false));
            File.WriteAllText(
                downloadChecksPath,
                "DOWNLOADED CHANGED",
                Encoding.UTF8);
            var withDownloadedFilesVerification = engine.VerifyBaseBuildAsync(
                    gameRoot,
                    documentsRoot)
                .GetAwaiter().GetResult();
            Add("Проверка Solrotor Extended 3.1 исключает отдельно догруженные файлы",
                withDownloadedFilesVerification.Success
                && withDownloadedFilesVerification.Messages.Any(message =>
                    message.Contains("догруженные файлы: 1", StringComparison.OrdinalIgnoreCase)),
                string.Join(
                    "; ",
                    withDownloadedFilesVerification.Missing.Concat(withDownloadedFilesVerification.Changed)));
            // The injected entry and its file are removed again before the damage check. Otherwise
            // the extra record would still be in state during uninstall and the reinstall later
            // on.
            stateBeforeDownloadChecks.Files.Remove(downloadFile);
            File.WriteAllText(
                engine.StatePath(gameRoot),
                JsonSerializer.Serialize(stateBeforeDownloadChecks, JsonSupport.Options),
                new UTF8Encoding(false));
            File.Delete(downloadChecksPath);

            // The base file is damaged to confirm that verification reports it under Changed. It
            // is then restored with the same Encoding.UTF8 write used when packing, so its bytes
            // and hash match the install record again.
            File.WriteAllText(unicodePath, "DAMAGED BASE FILE", Encoding.UTF8);
            var damagedBaseVerification = engine.VerifyBaseBuildAsync(gameRoot, documentsRoot)
                .GetAwaiter().GetResult();
            Add("Проверка Solrotor Extended 3.1 находит повреждение исходного файла",
                !damagedBaseVerification.Success
                && damagedBaseVerification.Changed.Any(text =>
                    text.EndsWith("pine_common_big01_summer — копия.nif", StringComparison.OrdinalIgnoreCase)));
            File.WriteAllText(unicodePath, "UNICODE PATH", Encoding.UTF8);

            var plugins = File.ReadAllLines(Path.Combine(profileRoot, "plugins.txt"));
            var loadOrder = File.ReadAllLines(Path.Combine(profileRoot, "loadorder.txt"));
            // FindIndex returns -1 when a line is absent. The testPluginIndex >= 0 guard keeps a
            // missing anchor from making "index + 1" accidentally equal zero.
            var testPluginIndex = Array.FindIndex(
                plugins,
                line => line.Equals("*Test.esp", StringComparison.OrdinalIgnoreCase));
            var updateOnPluginIndex = Array.FindIndex(
                plugins,
                line => line.Equals("*UpdateAddon.esp", StringComparison.OrdinalIgnoreCase));
            var userPluginIndex = Array.FindIndex(
                plugins,
                line => line.Equals("*UserExtra.esp", StringComparison.OrdinalIgnoreCase));
            // Worked case: plugins.txt "*Test.esp", "*UserExtra.esp" becomes "*Test.esp",
            // "*UpdateAddon.esp", "*UserExtra.esp". The update plugin sits at anchor + 1, and the
            // user plugin moves below it.
            Add("ZIP update добавляет plugin после anchor и сохраняет пользовательские моды",
                testPluginIndex >= 0
                && updateOnPluginIndex == testPluginIndex + 1
                && userPluginIndex > updateOnPluginIndex
                && loadOrder.Contains("UpdateAddon.esp", StringComparer.OrdinalIgnoreCase)
                && loadOrder.Contains("UserExtra.esp", StringComparer.OrdinalIgnoreCase));
            state = ReadState(engine.StatePath(gameRoot));
            // After an update the base version stays unchanged, and the update version is listed
            // separately. At least one file record must carry an ArchiveId prefixed "update:", and
            // the resolved plugin plan must include the new plugin.
            Add("ZIP update сохраняет версию базы и записан в общий manifest/state",
                state.PackVersion == context.Package.PackVersion
                && state.InstalledUpdates.Contains("0.3.1-test")
                && state.Files.Exists(file =>
                    file.ArchiveId != null
                    && file.ArchiveId.StartsWith("update:", StringComparison.OrdinalIgnoreCase))
                && state.ResolvedPluginPlan != null
                && state.ResolvedPluginPlan.OrderedEnabled.Contains(
                    "UpdateAddon.esp", StringComparer.OrdinalIgnoreCase));

            // A pre-existing file at the direct route proves the 7z update overwrites it in place.
            // The check expects "DIRECT UPDATE" afterwards.
            var directArchiveRoute = Path.Combine(gameRoot, "Data", "test", "direct-managed.txt");
            File.WriteAllText(directArchiveRoute, "DIRECT ORIGINAL", Encoding.UTF8);
            // This update anchors its plugin after UpdateAddon.esp. It depends on the ZIP update
            // above having already run.
            var directUpdate = BuildDirectUpdate7z(
                testRoot,
                context.Package.PackId,
                context.SevenZipPath);
            var directUpdateLog = new List<string>();
            var directUpdateResult = new UpdatePackageInstaller(
                    context,
                    engine,
                    log: directUpdateLog.Add)
                .InstallAsync(
                    gameRoot,
                    documentsRoot,
                    profileRoot,
                    directUpdate)
                .GetAwaiter().GetResult();
            var directUpdateState = ReadState(engine.StatePath(gameRoot));
            // Any leftover incoming-update-* or update-staging-* directory in the state folder
            // means the archive was not installed directly.
            var leakedDirectArchiveFolders = Directory.EnumerateDirectories(
                    engine.StateDirectory(gameRoot),
                    "incoming-update-*").Any()
                || Directory.EnumerateDirectories(
                    engine.StateDirectory(gameRoot),
                    "update-staging-*").Any();
            var directContentWritten = File.ReadAllText(directArchiveRoute, Encoding.UTF8)
                == "DIRECT UPDATE";
            var directRouteLogged = directUpdateLog.Any(line => line.Contains(
                "Прямая установка архива",
                StringComparison.Ordinal));
            // The detail string reports each sub-condition and the full install log, so a failure
            // shows which of the four parts broke.
            Add("Manifest 7Z устанавливается прямо в Data без incoming/staging",
                directUpdateResult.Success
                && directContentWritten
                && !leakedDirectArchiveFolders
                && directRouteLogged,
                $"success={directUpdateResult.Success}; content={directContentWritten}; " +
                $"temps={leakedDirectArchiveFolders}; directLog={directRouteLogged}; " +
                $"logs={string.Join(" | ", directUpdateLog)}");
            Add("Прямой 7Z записывает ESP в install-state и профиль",
                File.Exists(Path.Combine(gameRoot, "Data", "DirectArchiveAddon.esp"))
                && directUpdateState.Files.Any(file =>
                    file.RelativePath.Equals("DirectArchiveAddon.esp", StringComparison.OrdinalIgnoreCase)
                    && file.ArchiveId != null
                    && file.ArchiveId.StartsWith("update:", StringComparison.OrdinalIgnoreCase))
                && File.ReadAllLines(Path.Combine(profileRoot, "plugins.txt"))
                    .Any(line => line.Equals("*DirectArchiveAddon.esp", StringComparison.OrdinalIgnoreCase)));

            // Creates an existing game-root DLL so that the precise-route update must replace it.
            // The uninstall check later expects it gone, not restored.
            var originalRootDll = Path.Combine(gameRoot, "d3d11.dll");
            File.WriteAllText(originalRootDll, "ORIGINAL ROOT DLL", new UTF8Encoding(false));
            // Archive entry names here bear no relation to the targets. Placement must come only
            // from each file's SourcePath, mapped to its TargetRoot and RelativePath.
            var preciseRouteUpdate = BuildPreciseRouteUpdateZip(
                testRoot,
                context.Package.PackId);
            var preciseRouteResult = new UpdatePackageInstaller(
                    context,
                    engine)
                .InstallAsync(
                    gameRoot,
                    documentsRoot,
                    profileRoot,
                    preciseRouteUpdate)
                .GetAwaiter().GetResult();
            var stateAfterPreciseRoute = ReadState(engine.StatePath(gameRoot));
            Add("Manifest sourcePath раскладывает произвольные файлы по точным папкам и заменяет существующие",
                preciseRouteResult.Success
                && File.ReadAllText(originalRootDll, Encoding.UTF8) == "UPDATED ROOT DLL"
                && File.ReadAllText(
                        Path.Combine(
                            gameRoot,
                            "Data",
                            "SKSE",
                            "Plugins",
                            "SolrotorExact.ini"),
                        Encoding.UTF8) == "[Exact]"
                && stateAfterPreciseRoute.Files.Any(file =>
                    file.TargetRoot.Equals("GameRoot", StringComparison.OrdinalIgnoreCase)
                    && file.RelativePath.Equals("d3d11.dll", StringComparison.OrdinalIgnoreCase)));
            Add("Точно маршрутизированный ESP автоматически записывается в plugins.txt/loadorder.txt",
                File.Exists(Path.Combine(gameRoot, "Data", "PreciseAddon.esp"))
                && File.ReadAllLines(Path.Combine(profileRoot, "plugins.txt"))
                    .Any(line => line.Equals("*PreciseAddon.esp", StringComparison.OrdinalIgnoreCase))
                && File.ReadAllLines(Path.Combine(profileRoot, "loadorder.txt"))
                    .Any(line => line.Equals("PreciseAddon.esp", StringComparison.OrdinalIgnoreCase)));

            // Same SourcePath routing, but in a 7z archive with one GameRoot target and one Data
            // target. The Data target is an .esl, which must also reach plugins.txt.
            var precise7zUpdate = BuildPreciseRouteUpdate7z(
                testRoot,
                context.Package.PackId,
                context.SevenZipPath);
            var precise7zResult = new UpdatePackageInstaller(
                    context,
                    engine)
                .InstallAsync(
                    gameRoot,
                    documentsRoot,
                    profileRoot,
                    precise7zUpdate)
                .GetAwaiter().GetResult();
            Add("Точные sourcePath-маршруты работают и в 7Z со смешанными GameRoot/Data целями",
                precise7zResult.Success
                && File.ReadAllText(Path.Combine(gameRoot, "SolrotorPrecise7z.dll"), Encoding.UTF8) == "PRECISE 7Z ROOT"
                && File.Exists(Path.Combine(gameRoot, "Data", "Precise7zAddon.esl"))
                && File.ReadAllLines(Path.Combine(profileRoot, "plugins.txt"))
                    .Any(line => line.Equals("*Precise7zAddon.esl", StringComparison.OrdinalIgnoreCase)));

            // A manifest-less ZIP has one root-level text file, one root-level meshes folder and
            // one entry already prefixed "Data/". All three must land under Data, with the prefix
            // not doubled and nothing left in the game root.
            var looseModZip = BuildLooseModZip(testRoot);
            var looseModInstalled = new UpdatePackageInstaller(context, engine)
                .InstallAsync(gameRoot, documentsRoot, profileRoot, looseModZip)
                .GetAwaiter().GetResult()
                .Success;
            Add("Обычный ZIP мода без специальных папок распаковывается прямо в Skyrim Data",
                looseModInstalled
                && File.ReadAllText(Path.Combine(gameRoot, "Data", "Solrotor_CBBE_Adaptive_Amulets_QA_RU.txt"), Encoding.UTF8) == "ROOT DOCUMENT"
                && File.ReadAllText(Path.Combine(gameRoot, "Data", "meshes", "armor", "amulet.nif"), Encoding.UTF8) == "ROOT MESH"
                && File.ReadAllText(Path.Combine(gameRoot, "Data", "textures", "amulet.dds"), Encoding.UTF8) == "DATA PREFIX TEXTURE"
                && !File.Exists(Path.Combine(gameRoot, "Solrotor_CBBE_Adaptive_Amulets_QA_RU.txt")));

            var loose7z = BuildLooseMod7z(testRoot, context.SevenZipPath);
            var ordinary7zInstalled = new UpdatePackageInstaller(context, engine)
                .InstallAsync(gameRoot, documentsRoot, profileRoot, loose7z)
                .GetAwaiter().GetResult()
                .Success;
            Add("Обычный 7Z мода устанавливается тем же безопасным update-механизмом",
                ordinary7zInstalled
                && File.ReadAllText(Path.Combine(
                    gameRoot, "Data", "meshes", "armor", "amulet-7z.nif"), Encoding.UTF8) == "7Z MESH");

            // The 7z archive is copied under a .rar name. Install must pick the extractor by the
            // file's signature, and state records the ArchiveId as "update:" plus the given file
            // name.
            var ambiguous7zPath = Path.Combine(
                testRoot,
                "ordinary-mod-layout.rar");
            File.Copy(loose7z, ambiguous7zPath, true);
            var ordinary7zAsRarInstalled = new UpdatePackageInstaller(context, engine)
                .InstallAsync(gameRoot, documentsRoot, profileRoot, ambiguous7zPath)
                .GetAwaiter().GetResult()
                .Success;
            var stateAfterOrdinary7zAsRar = ReadState(engine.StatePath(gameRoot));
            Add("RAR-вход передаётся встроенному 7-Zip по сигнатуре архива, а не блокируется расширением",
                ordinary7zAsRarInstalled
                && stateAfterOrdinary7zAsRar.Files.Any(file =>
                    string.Equals(
                        file.ArchiveId,
                        "update:ordinary-mod-layout.rar",
                        StringComparison.OrdinalIgnoreCase)));

            // A bare plugin file, with no archive around it, must be copied into Data. It is
            // recorded with an ArchiveId built from its own file name.
            var looseEsl = Path.Combine(testRoot, "DirectAddon.esl");
            File.WriteAllText(looseEsl, "LOOSE ESL", Encoding.UTF8);
            var looseEspInstalled = new UpdatePackageInstaller(context, engine)
                .InstallAsync(gameRoot, documentsRoot, profileRoot, looseEsl)
                .GetAwaiter().GetResult()
                .Success;
            var stateAfterLooseEsp = ReadState(engine.StatePath(gameRoot));
            Add("Отдельный ESP/ESL/ESM устанавливается прямо в Skyrim Data и записывается в install-state",
                looseEspInstalled
                && File.ReadAllText(Path.Combine(
                    gameRoot, "Data", "DirectAddon.esl"), Encoding.UTF8) == "LOOSE ESL"
                && stateAfterLooseEsp.Files.Any(file =>
                    string.Equals(file.ArchiveId, "update:DirectAddon.esl", StringComparison.OrdinalIgnoreCase)));

            // These files hold only placeholder text and are never installed. The checks call only
            // the selection predicate, which must accept the .rar name and reject the .exe.
            var visibleArchive = Path.Combine(testRoot, "visible.rar");
            File.WriteAllText(visibleArchive, "selection-only", Encoding.UTF8);
            var blockedExe = Path.Combine(testRoot, "blocked.exe");
            File.WriteAllText(blockedExe, "selection-only", Encoding.UTF8);
            Add("Выбор обновления принимает 7Z/RAR/ESP/ESL/ESM и отклоняет отдельные EXE",
                UpdatePackageInstaller.IsSelectableUpdateFile(loose7z)
                && UpdatePackageInstaller.IsSelectableUpdateFile(visibleArchive)
                && UpdatePackageInstaller.IsSelectableUpdateFile(looseEsl)
                && !UpdatePackageInstaller.IsSelectableUpdateFile(blockedExe));

            var uninstallProgress = new List<InstallProgress>();
            // A separate engine whose progress callback collects only uninstall progress. It is
            // the one used for the full uninstall further down.
            var progressEngine = new InstallEngine(
                context,
                null,
                progress => uninstallProgress.Add(progress));
            // Removing the game executable simulates a partly deleted install. It is written back
            // before the reinstall step below.
            File.Delete(Path.Combine(gameRoot, "SkyrimSE.exe"));

            // The form is given the game root as the last used folder. Uninstall must still
            // resolve the target from install state, while update and launch must refuse a folder
            // that lacks the executable.
            using (var mainForm = new MainForm(context, false, new ClientSettings
            {
                LastGameRoot = gameRoot
            }))
            {
                Add("Uninstall находит install-state после частичного ручного удаления SkyrimSE.exe",
                    mainForm.TryResolveUninstallTargetForTest(out var resolvedGameRoot)
                    && resolvedGameRoot.Equals(
                        Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)),
                        StringComparison.OrdinalIgnoreCase));
                Add("Launch/update не принимают неполную папку без SkyrimSE.exe",
                    !mainForm.TryResolveUpdateTargetForTest(out _));
            }
            // Resets the thread's synchronization context after the form scope, so the blocking
            // GetResult calls that follow run with no context for continuations to post to.
            SynchronizationContext.SetSynchronizationContext(null);

            // Adds one untracked file to Data and changes one tracked game-root file. Full
            // uninstall must still leave Data empty, and must delete the changed file instead of
            // keeping it.
            File.WriteAllText(
                Path.Combine(gameRoot, "Data", "untracked-user-file.txt"),
                "UNTRACKED",
                Encoding.UTF8);
            File.WriteAllText(
                Path.Combine(gameRoot, "enbseries.ini"),
                "USER CHANGED INSTALLED FILE",
                Encoding.UTF8);
            var fullUninstall = progressEngine.UninstallAsync(
                    gameRoot,
                    documentsRoot,
                    profileRoot,
                    skipProcessCheck: true)
                .GetAwaiter().GetResult();
            // Data itself must survive while containing no entries at all, which includes the
            // untracked user file added above.
            Add("Удалить сборку оставляет Data существующей, но полностью пустой",
                fullUninstall.Success
                && Directory.Exists(Path.Combine(gameRoot, "Data"))
                && !Directory.EnumerateFileSystemEntries(Path.Combine(gameRoot, "Data")).Any());
            Add("Удалить сборку удаляет отслеживаемые файлы клиента в корне без сохранения резервных копий",
                !File.Exists(Path.Combine(gameRoot, "enbseries.ini"))
                && !File.Exists(Path.Combine(gameRoot, "SolrotorPrecise7z.dll"))
                && !File.Exists(originalRootDll));
            Add("Удалить сборку полностью убирает plugins.txt/loadorder.txt",
                !File.Exists(Path.Combine(profileRoot, "plugins.txt"))
                && !File.Exists(Path.Combine(profileRoot, "loadorder.txt")));
            // Both the state file and the whole .solrotor-client folder under the game root must
            // be gone.
            Add("Uninstall сбрасывает активный state",
                !File.Exists(engine.StatePath(gameRoot))
                && !Directory.Exists(Path.Combine(gameRoot, ".solrotor-client")));
            // More than two progress reports are required. At least one stage must mention the
            // full cleanup, and the final report must be 100 percent with a completion stage.
            Add("Uninstall отдаёт видимый прогресс и завершение",
                uninstallProgress.Count > 2
                && uninstallProgress.Any(progress =>
                    progress.Stage.Contains("полная очистка", StringComparison.OrdinalIgnoreCase))
                && uninstallProgress[^1].Percent == 100
                && uninstallProgress[^1].Stage.Contains("завершено", StringComparison.OrdinalIgnoreCase));

            // Puts back the executable and a new user original at the managed path. The second
            // install then has something to replace, and this time it must back the original up.
            File.WriteAllText(
                Path.Combine(gameRoot, "SkyrimSE.exe"),
                "test",
                Encoding.UTF8);
            Directory.CreateDirectory(Path.GetDirectoryName(overwriteTarget)!);
            File.WriteAllText(overwriteTarget, "SECOND USER ORIGINAL", Encoding.UTF8);
            var noRetentionInstall = engine.InstallAsync(
                    gameRoot,
                    packageRoot,
                    selection,
                    profileRoot,
                    documentsRoot,
                    skipProcessCheck: true)
                .GetAwaiter().GetResult();
            var noRetentionState = ReadState(engine.StatePath(gameRoot));
            var noRetentionRoot = Path.Combine(
                gameRoot,
                ".solrotor-client",
                "state",
                "backups");
            // No backups folder and no *-transaction-* directory may exist in state. Every record
            // marked HadOriginal needs a BackupRelativePath under the engine's cache directory,
            // and the cached file there must hash to OriginalHash. At least one such record must
            // exist.
            Add("Заменённые файлы сохраняются только в едином cache; state не хранит резервных папок",
                noRetentionInstall.Success
                && !Directory.Exists(noRetentionRoot)
                && !Directory.EnumerateDirectories(
                    Path.Combine(gameRoot, ".solrotor-client", "state"),
                    "*-transaction-*",
                    SearchOption.TopDirectoryOnly).Any()
                && noRetentionState.IsInstalled
                && noRetentionState.Files.Where(file => file.HadOriginal).Any()
                && noRetentionState.Files.Where(file => file.HadOriginal).All(file =>
                    file.BackupRelativePath is not null
                    && File.Exists(SafePaths.UnderRoot(
                        engine.CacheDirectory(gameRoot), file.BackupRelativePath))
                    && Hashing.Matches(SafePaths.UnderRoot(
                        engine.CacheDirectory(gameRoot), file.BackupRelativePath),
                        file.OriginalHash)));
            var noRetentionUninstall = engine.UninstallAsync(
                    gameRoot,
                    documentsRoot,
                    profileRoot,
                    skipProcessCheck: true)
                .GetAwaiter().GetResult();
            // This uninstall follows the reinstall and must again leave Data existing but empty,
            // with no state file left.
            Add("Install без постоянных копий → Uninstall работает",
                noRetentionInstall.Success
                && noRetentionUninstall.Success
                && Directory.Exists(Path.Combine(gameRoot, "Data"))
                && !Directory.EnumerateFileSystemEntries(Path.Combine(gameRoot, "Data")).Any()
                && !File.Exists(engine.StatePath(gameRoot)));

            // The next three checks each mutate the in-memory package and then restore it.
            // VerifyPackage and the planner read this shared context object, so every change must
            // be undone before the next check.
            var fullComponent = context.Package.Components.Find(component =>
                component.Id.Equals("skyrim-ae", StringComparison.OrdinalIgnoreCase))!;
            var incompletePlan = new PluginPlan
            {
                Id = "alternate",
                DisplayName = "Incomplete alternate",
                Installable = true
            };
            // An installable plan with no plugins is pointed to by the selected skyrim-ae
            // component. The planner must actually choose it, and verification must fail with a
            // Changed message naming "alternate".
            context.PluginPlans.Plans.Add(incompletePlan);
            fullComponent.PluginPlan = incompletePlan.Id;
            var emptyPlanVerification = InstallEngine.VerifyPackage(
                context,
                includeArchiveHashes: false);
            var selectedPlanWasAlternate = ComponentPlanner
                .SelectPluginPlan(context, ComponentPlanner.Resolve(context.Package, selection.ComponentIds))
                .Id.Equals(incompletePlan.Id, StringComparison.OrdinalIgnoreCase);
            Add("Пустой фактически выбранный plugin plan блокируется",
                selectedPlanWasAlternate
                && !emptyPlanVerification.Success
                && emptyPlanVerification.Changed.Any(message =>
                    message.Contains("alternate", StringComparison.OrdinalIgnoreCase)));
            fullComponent.PluginPlan = "current";
            context.PluginPlans.Plans.Remove(incompletePlan);

            var fixedCoreForLinkTest = context.Package.Components.Find(component =>
                component.Id.Equals("fixed-core", StringComparison.OrdinalIgnoreCase))!;
            // With its archive list cleared, fixed-core no longer links to test-core even though
            // manifest files still name both. Verification must report this under Missing. The
            // single original entry is added back afterwards.
            fixedCoreForLinkTest.ArchiveIds.Clear();
            var brokenLinkVerification = InstallEngine.VerifyPackage(
                context,
                includeArchiveHashes: false);
            Add("Разорванная component/archive/file связь блокируется",
                !brokenLinkVerification.Success
                && brokenLinkVerification.Missing.Any(message =>
                    message.Contains("fixed-core", StringComparison.OrdinalIgnoreCase)));
            fixedCoreForLinkTest.ArchiveIds.Add("test-core");

            var currentForMismatchTest = context.PluginPlans.Plans.Find(plan =>
                plan.Id.Equals("current", StringComparison.OrdinalIgnoreCase))!;
            // Changing the first plugins.txt entry breaks its agreement with OrderedEnabled and
            // the load order. Verification must flag plugins.txt, and the original "*Test.esp" is
            // written back.
            currentForMismatchTest.ExplicitPluginsTxt[0] = "*Other.esp";
            var mismatchedPluginVerification = InstallEngine.VerifyPackage(
                context,
                includeArchiveHashes: false);
            Add("Несогласованные OrderedEnabled/plugins/loadorder блокируются",
                !mismatchedPluginVerification.Success
                && mismatchedPluginVerification.Changed.Any(message =>
                    message.Contains("plugins.txt", StringComparison.OrdinalIgnoreCase)));
            currentForMismatchTest.ExplicitPluginsTxt[0] = "*Test.esp";

            var singlePassArchive = context.Package.Archives.Find(archive =>
                archive.Id.Equals("test-core", StringComparison.OrdinalIgnoreCase))!;
            // The recorded archive hash is replaced for this install only and restored afterwards.
            // The check expects the install to succeed and to write "PACK V1" anyway, showing that
            // the production install does not hash the payload archive before extracting.
            var originalArchiveHash = singlePassArchive.Sha256;
            singlePassArchive.Sha256 = new string('0', 64);
            var singlePassInstalled = false;
            try
            {
                singlePassInstalled = engine.InstallAsync(
                        gameRoot,
                        packageRoot,
                        selection,
                        profileRoot,
                        documentsRoot,
                        skipProcessCheck: true)
                    .GetAwaiter().GetResult().Success;
            }
            catch
            {
                // Any exception from this install counts as a failed check, without aborting the
                // remaining checks through the outer catch.
                singlePassInstalled = false;
            }
            Add("Production install не выполняет предварительную SHA-проверку payload archive",
                singlePassInstalled
                && File.Exists(engine.StatePath(gameRoot))
                && File.ReadAllText(overwriteTarget, Encoding.UTF8) == "PACK V1");
            // Uninstalls only if the install left state behind, so the game folder is empty again
            // whatever the install outcome was.
            if (File.Exists(engine.StatePath(gameRoot)))
            {
                engine.UninstallAsync(
                        gameRoot,
                        documentsRoot,
                        profileRoot,
                        skipProcessCheck: true)
                    .GetAwaiter().GetResult();
            }
            singlePassArchive.Sha256 = originalArchiveHash;

            // Replacing the whole documents preferences file must be refused, while config files
            // for mods, both under Data and in the game root, must be allowed.
            Add("Полная замена SkyrimPrefs блокируется, конфиги модов разрешены",
                IsBlocked("DocumentsMyGames", "SkyrimPrefs.ini")
                && !IsBlocked("Data", "SKSE\\Plugins\\SSEDisplayTweaks.ini")
                && !IsBlocked("GameRoot", "enblocal.ini"));
        }
        catch (Exception ex)
        {
            Add("Непредвиденная ошибка", false, ex.ToString());
        }

        report.CompletedAt = DateTimeOffset.UtcNow;
        // TrueForAll on the collected cases; the try block always adds at least one case, either a
        // result or the error entry.
        report.Success = report.Tests.TrueForAll(test => test.Passed);
        return report;
    }

    /// <summary>
    /// Builds a small package in packageRoot. It has a core archive with a managed text file, a
    /// plugin and a Unicode-named mesh, and a second archive for an unselected optional component.
    /// The matching package.json, file manifest, single plugin plan and empty requirement, option
    /// and reset sets are written alongside. The 7z tool files are copied from the release tools
    /// folder.
    /// </summary>
    private static void BuildTestPackage(string releaseRoot, string packageRoot)
    {
        Directory.CreateDirectory(Path.Combine(packageRoot, "manifests"));
        Directory.CreateDirectory(Path.Combine(packageRoot, "payload"));
        Directory.CreateDirectory(Path.Combine(packageRoot, "tools"));
        // File.Copy without overwrite throws if the target exists. The package folder is brand new
        // for each run, so the copy succeeds whenever the release tools exist.
        File.Copy(
            Path.Combine(releaseRoot, "tools", "7z.exe"),
            Path.Combine(packageRoot, "tools", "7z.exe"));
        File.Copy(
            Path.Combine(releaseRoot, "tools", "7z.dll"),
            Path.Combine(packageRoot, "tools", "7z.dll"));

        var archiveSource = Path.Combine(packageRoot, "archive-source");
        Directory.CreateDirectory(Path.Combine(archiveSource, "test"));
        // Written with Encoding.UTF8, which adds a byte-order mark. The hash record for this file
        // is computed from a probe written the same way so that the bytes match.
        File.WriteAllText(Path.Combine(archiveSource, "test", "managed.txt"), "PACK V1", Encoding.UTF8);
        var unicodeFile = Path.Combine(
            archiveSource,
            "meshes",
            "landscape",
            "trees",
            "pine_common_big01_summer — копия.nif");
        Directory.CreateDirectory(Path.GetDirectoryName(unicodeFile)!);
        File.WriteAllText(unicodeFile, "UNICODE PATH", Encoding.UTF8);
        var unicodeHash = Hashing.Sha256(unicodeFile);
        var unicodeSize = new FileInfo(unicodeFile).Length;
        var pluginFile = Path.Combine(archiveSource, "Test.esp");
        File.WriteAllText(pluginFile, "TEST PLUGIN", Encoding.UTF8);
        var pluginHash = Hashing.Sha256(pluginFile);
        var pluginSize = new FileInfo(pluginFile).Length;
        var coreArchive = Path.Combine(packageRoot, "payload", "test-core.zip");
        // includeBaseDirectory is false, so entries are relative to archive-source
        // ("test/managed.txt", "Test.esp"). That matches the Data-relative paths in the manifest.
        // The source folder is deleted afterwards, and the archive becomes the only copy.
        ZipFile.CreateFromDirectory(archiveSource, coreArchive, CompressionLevel.Optimal, false);
        Directory.Delete(archiveSource, true);

        var unusedSource = Path.Combine(packageRoot, "archive-source-unused");
        Directory.CreateDirectory(Path.Combine(unusedSource, "test"));
        var unusedFile = Path.Combine(unusedSource, "test", "unused.txt");
        File.WriteAllText(unusedFile, "UNUSED VARIANT", Encoding.UTF8);
        var unusedHash = Hashing.Sha256(unusedFile);
        var unusedSize = new FileInfo(unusedFile).Length;
        var unusedArchive = Path.Combine(packageRoot, "payload", "test-unused.zip");
        ZipFile.CreateFromDirectory(unusedSource, unusedArchive, CompressionLevel.Optimal, false);
        Directory.Delete(unusedSource, true);

        var package = new PackageDefinition
        {
            PackId = "solrotor-client-test",
            PackVersion = "0.3.0-test",
            BuildId = "architecture-flow-test",
            DisplayName = "Solrotor Client Test",
            PayloadReady = true,
            PluginPlanRequired = true,
            ArchiveTool = "tools/7z.exe",
            Archives = new List<ArchivePart>
            {
                new ArchivePart
                {
                    // Size and Sha256 are taken from the finished archive file, so verification
                    // with archive hashes succeeds on the untouched package.
                    Id = "test-core",
                    File = "payload/test-core.zip",
                    Order = 1,
                    TargetRoot = "Data",
                    ComponentId = "fixed-core",
                    Size = new FileInfo(coreArchive).Length,
                    Sha256 = Hashing.Sha256(coreArchive),
                    ArchiveTestPassed = true
                },
                new ArchivePart
                {
                    Id = "test-unused",
                    File = "payload/test-unused.zip",
                    Order = 2,
                    TargetRoot = "Data",
                    ComponentId = "optional-unused",
                    Size = new FileInfo(unusedArchive).Length,
                    Sha256 = Hashing.Sha256(unusedArchive),
                    ArchiveTestPassed = true
                }
            },
            Components = new List<ComponentDefinition>
            {
                new ComponentDefinition
                {
                    // fixed-core is required and hidden, and it owns the core archive. skyrim-ae
                    // carries no payload but is the component the selection names. Both point at
                    // the "current" plugin plan.
                    Id = "fixed-core",
                    Required = true,
                    Visible = false,
                    ArchiveIds = new List<string> { "test-core" },
                    PluginPlan = "current"
                },
                new ComponentDefinition
                {
                    Id = "skyrim-ae",
                    Required = true,
                    Visible = false,
                    RequiresPayload = false,
                    PluginPlan = "current"
                },
                new ComponentDefinition
                {
                    Id = "optional-unused",
                    Required = false,
                    Visible = true,
                    ArchiveIds = new List<string> { "test-unused" },
                    PluginPlan = "current"
                }
            }
        };

        // The hash and size start empty and are filled from a probe file. The probe is written
        // with the same text and encoding as the packed file and then deleted, so the record
        // describes exactly the bytes inside the archive.
        var managedRecord = new PayloadFileRecord
        {
            RelativePath = "test\\managed.txt",
            TargetRoot = "Data",
            Sha256 = "",
            Size = 0L,
            ArchiveId = "test-core",
            ComponentId = "fixed-core",
            InstallPolicy = "overwrite",
            Source = "architecture-flow-test"
        };
        var payloadProbe = Path.Combine(packageRoot, "payload-file.tmp");
        File.WriteAllText(payloadProbe, "PACK V1", Encoding.UTF8);
        managedRecord.Sha256 = Hashing.Sha256(payloadProbe);
        managedRecord.Size = new FileInfo(payloadProbe).Length;
        File.Delete(payloadProbe);
        var pluginRecord = new PayloadFileRecord
        {
            RelativePath = "Test.esp",
            TargetRoot = "Data",
            Sha256 = pluginHash,
            Size = pluginSize,
            ArchiveId = "test-core",
            ComponentId = "fixed-core",
            InstallPolicy = "overwrite",
            Source = "architecture-flow-test"
        };
        var unicodeRecord = new PayloadFileRecord
        {
            RelativePath = "meshes\\landscape\\trees\\pine_common_big01_summer — копия.nif",
            TargetRoot = "Data",
            Sha256 = unicodeHash,
            Size = unicodeSize,
            ArchiveId = "test-core",
            ComponentId = "fixed-core",
            InstallPolicy = "overwrite",
            Source = "architecture-flow-unicode-regression"
        };
        // package.json is written before the manifests, but all of them are on disk before
        // PackageContext.Load is called in Run.
        WriteJson(Path.Combine(packageRoot, "package.json"), package);
        var unusedRecord = new PayloadFileRecord
        {
            RelativePath = "test\\unused.txt",
            TargetRoot = "Data",
            Sha256 = unusedHash,
            Size = unusedSize,
            ArchiveId = "test-unused",
            ComponentId = "optional-unused",
            InstallPolicy = "overwrite",
            Source = "architecture-flow-unused-variant"
        };
        // Relative paths in the manifest use backslashes, while the zip entries use forward
        // slashes. The installer must match the two forms.
        WriteJson(
            Path.Combine(packageRoot, "manifests", "files.json"),
            new List<PayloadFileRecord> { managedRecord, pluginRecord, unicodeRecord, unusedRecord });
        WriteJson(
            Path.Combine(packageRoot, "manifests", "plugin-plans.json"),
            new PluginPlanSet
            {
                DefaultPlan = "current",
                Plans = new List<PluginPlan>
                {
                    new PluginPlan
                    {
                        // OrderedEnabled, ExplicitPluginsTxt and LoadOrderTxt all name the same
                        // single plugin, with EnabledCount 1. The mismatch check in Run edits the
                        // first ExplicitPluginsTxt entry to break this agreement.
                        Id = "current",
                        DisplayName = "Test",
                        Installable = true,
                        OrderedEnabled = new List<string> { "Test.esp" },
                        ExplicitPluginsTxt = new List<string> { "*Test.esp" },
                        LoadOrderTxt = new List<string> { "Test.esp" },
                        EnabledCount = 1
                    }
                },
                Plugins = new List<PluginRecord>
                {
                    new PluginRecord { Name = "Test.esp" }
                }
            });
        WriteJson(Path.Combine(packageRoot, "manifests", "external-requirements.json"), new ExternalRequirementSet());
        WriteJson(Path.Combine(packageRoot, "manifests", "user-options.json"), new UserOptionSet());
        WriteJson(Path.Combine(packageRoot, "manifests", "reset-actions.json"), new ResetActionSet());
    }

    /// <summary>
    /// Builds a format-2 update ZIP. Its manifest lists three files with hashes computed by
    /// UpdateFile, and places its plugin after Test.esp. Each payload entry sits under a folder
    /// named after its TargetRoot, with the same text content, so the entry bytes hash to the
    /// manifest values.
    /// </summary>
    private static string BuildUpdateZip(string testRoot, string packageId)
    {
        var zipPath = Path.Combine(testRoot, "hotfix.zip");
        const string managedContent = "PACK V2";
        const string enbContent = "[SOLROTOR]\r\nPreset=Test";
        const string pluginContent = "UPDATE PLUGIN";
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            WriteEntry(
                archive,
                "solrotor-update.json",
                JsonSerializer.Serialize(new UpdatePackageManifest
                {
                    FormatVersion = 2,
                    Name = "Architecture Test Update",
                    PackageId = packageId,
                    Version = "0.3.1-test",
                    Files = new List<UpdateFileDefinition>
                    {
                        UpdateFile("Data", "test\\managed.txt", managedContent),
                        UpdateFile("GameRoot", "enbseries.ini", enbContent),
                        UpdateFile("Data", "UpdateAddon.esp", pluginContent)
                    },
                    PluginPlacements = new List<UpdatePluginPlacement>
                    {
                        new UpdatePluginPlacement
                        {
                            // The anchor is the base plan's plugin, so the new plugin should land
                            // directly after Test.esp in plugins.txt.
                            Name = "UpdateAddon.esp",
                            InsertAfter = "Test.esp"
                        }
                    }
                }, JsonSupport.Options));
            WriteEntry(archive, "Data/test/managed.txt", managedContent);
            WriteEntry(archive, "GameRoot/enbseries.ini", enbContent);
            WriteEntry(archive, "Data/UpdateAddon.esp", pluginContent);
        }
        return zipPath;
    }

    /// <summary>
    /// Builds a ZIP whose payload entries have unrelated names under payload\…. Each manifest
    /// file's SourcePath names the entry to take, so only SourcePath connects entry and target.
    /// </summary>
    private static string BuildPreciseRouteUpdateZip(string testRoot, string packageId)
    {
        var zipPath = Path.Combine(testRoot, "precise-route-update.zip");
        var rootDll = UpdateFile("GameRoot", "d3d11.dll", "UPDATED ROOT DLL");
        // SourcePath uses backslashes here while the entry name below uses forward slashes. The
        // installer must treat them as the same entry.
        rootDll.SourcePath = "payload\\runtime\\render-hook.bin";
        var exactIni = UpdateFile("Data", "SKSE\\Plugins\\SolrotorExact.ini", "[Exact]");
        exactIni.SourcePath = "payload\\configuration\\exact-settings.dat";
        var plugin = UpdateFile("Data", "PreciseAddon.esp", "PRECISE PLUGIN");
        plugin.SourcePath = "payload\\plugins\\precise-addon.bin";
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            WriteEntry(
                archive,
                "solrotor-update.json",
                JsonSerializer.Serialize(new UpdatePackageManifest
                {
                    FormatVersion = 2,
                    Name = "Precise route architecture test",
                    PackageId = packageId,
                    Version = "0.4.9-precise-route-test",
                    Files = new List<UpdateFileDefinition> { rootDll, exactIni, plugin }
                }, JsonSupport.Options));
            WriteEntry(archive, "payload/runtime/render-hook.bin", "UPDATED ROOT DLL");
            WriteEntry(archive, "payload/configuration/exact-settings.dat", "[Exact]");
            WriteEntry(archive, "payload/plugins/precise-addon.bin", "PRECISE PLUGIN");
        }
        return zipPath;
    }

    /// <summary>
    /// Builds the 7z variant of precise routing. The payload files and manifest are written to a
    /// source folder first, then archived via SevenZipService with the manifest and payload folder
    /// as listed items. The files are written without a byte-order mark so that their bytes hash to
    /// the UpdateFile values.
    /// </summary>
    private static string BuildPreciseRouteUpdate7z(string testRoot, string packageId, string sevenZipPath)
    {
        var sourceRoot = Path.Combine(testRoot, "precise-route-7z-source");
        var rootModule = Path.Combine(sourceRoot, "payload", "runtime", "root-module.bin");
        var lightPlugin = Path.Combine(sourceRoot, "payload", "plugins", "precise-light.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(rootModule)!);
        Directory.CreateDirectory(Path.GetDirectoryName(lightPlugin)!);
        File.WriteAllText(rootModule, "PRECISE 7Z ROOT", new UTF8Encoding(false));
        File.WriteAllText(lightPlugin, "PRECISE 7Z PLUGIN", new UTF8Encoding(false));
        var rootDll = UpdateFile("GameRoot", "SolrotorPrecise7z.dll", "PRECISE 7Z ROOT");
        rootDll.SourcePath = "payload\\runtime\\root-module.bin";
        var plugin = UpdateFile("Data", "Precise7zAddon.esl", "PRECISE 7Z PLUGIN");
        plugin.SourcePath = "payload\\plugins\\precise-light.bin";
        WriteJson(
            Path.Combine(sourceRoot, "solrotor-update.json"),
            new UpdatePackageManifest
            {
                FormatVersion = 2,
                Name = "Precise route 7Z architecture test",
                PackageId = packageId,
                Version = "0.4.9-precise-route-7z-test",
                Files = new List<UpdateFileDefinition> { rootDll, plugin }
            });
        var archivePath = Path.Combine(testRoot, "precise-route-update.7z");
        new SevenZipService(sevenZipPath)
            .Create(archivePath, sourceRoot, ["solrotor-update.json", "payload"]);
        return archivePath;
    }

    /// <summary>
    /// Builds a one-file update ZIP that the installer must refuse. The entry path and the
    /// manifest's Data-relative path are passed separately, so each caller can create a bad path or
    /// a bad hash on its own.
    /// </summary>
    private static string BuildRejectedUpdateZip(
        string testRoot,
        string packageId,
        string zipName,
        string entryPath,
        string manifestRelativePath,
        string? shaOverride)
    {
        var zipPath = Path.Combine(testRoot, zipName);
        const string content = "REJECT ME";
        var file = UpdateFile("Data", manifestRelativePath, content);
        // A null or whitespace override keeps the hash computed from the content. Only the
        // bad-hash case replaces it.
        if (!string.IsNullOrWhiteSpace(shaOverride))
        {
            file.Sha256 = shaOverride;
        }
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            WriteEntry(
                archive,
                "solrotor-update.json",
                JsonSerializer.Serialize(new UpdatePackageManifest
                {
                    FormatVersion = 2,
                    Name = "Rejected test update",
                    PackageId = packageId,
                    Version = "rejected-test",
                    Files = new List<UpdateFileDefinition> { file }
                }, JsonSupport.Options));
            WriteEntry(archive, entryPath, content);
        }
        return zipPath;
    }

    /// <summary>
    /// Builds a ZIP with no manifest in a common mod layout. One text file sits at the root, a
    /// meshes folder sits at the root, and one entry is already prefixed with "Data/".
    /// </summary>
    private static string BuildLooseModZip(string testRoot)
    {
        var zipPath = Path.Combine(testRoot, "ordinary-mod-layout.zip");
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            WriteEntry(archive, "Solrotor_CBBE_Adaptive_Amulets_QA_RU.txt", "ROOT DOCUMENT");
            WriteEntry(archive, "meshes/armor/amulet.nif", "ROOT MESH");
            WriteEntry(archive, "Data/textures/amulet.dds", "DATA PREFIX TEXTURE");
        }
        return zipPath;
    }

    /// <summary>
    /// Builds a manifest-less 7z that holds only the meshes folder. Run installs it twice, once
    /// under its own name and once copied with a .rar extension.
    /// </summary>
    private static string BuildLooseMod7z(string testRoot, string sevenZipPath)
    {
        var looseModRoot = Path.Combine(testRoot, "ordinary-7z-layout");
        var looseModData = Path.Combine(looseModRoot, "meshes", "armor", "amulet-7z.nif");
        Directory.CreateDirectory(Path.GetDirectoryName(looseModData)!);
        File.WriteAllText(looseModData, "7Z MESH", Encoding.UTF8);
        var loose7z = Path.Combine(testRoot, "ordinary-mod-layout.7z");
        new SevenZipService(sevenZipPath)
            .Create(loose7z, looseModRoot, ["meshes"]);
        return loose7z;
    }

    /// <summary>
    /// Builds a manifest 7z whose payload sits under a Data folder that matches its TargetRoot. The
    /// plugin is placed after UpdateAddon.esp, which exists only after the ZIP update has run.
    /// </summary>
    private static string BuildDirectUpdate7z(string testRoot, string packageId, string sevenZipPath)
    {
        var sourceRoot = Path.Combine(testRoot, "direct-update-7z-source");
        var dataRoot = Path.Combine(sourceRoot, "Data");
        var managedFile = Path.Combine(dataRoot, "test", "direct-managed.txt");
        var pluginFile = Path.Combine(dataRoot, "DirectArchiveAddon.esp");
        Directory.CreateDirectory(Path.GetDirectoryName(managedFile)!);
        File.WriteAllText(managedFile, "DIRECT UPDATE", new UTF8Encoding(false));
        File.WriteAllText(pluginFile, "DIRECT PLUGIN", new UTF8Encoding(false));
        var manifest = new UpdatePackageManifest
        {
            FormatVersion = 2,
            Name = "Direct 7Z Architecture Test",
            PackageId = packageId,
            Version = "0.3.2-direct-test",
            Files = new List<UpdateFileDefinition>
            {
                UpdateFile("Data", "test\\direct-managed.txt", "DIRECT UPDATE"),
                UpdateFile("Data", "DirectArchiveAddon.esp", "DIRECT PLUGIN")
            },
            PluginPlacements = new List<UpdatePluginPlacement>
            {
                new UpdatePluginPlacement
                {
                    Name = "DirectArchiveAddon.esp",
                    InsertAfter = "UpdateAddon.esp"
                }
            }
        };
        WriteJson(Path.Combine(sourceRoot, "solrotor-update.json"), manifest);
        var archivePath = Path.Combine(testRoot, "direct-update.7z");
        new SevenZipService(sevenZipPath)
            .Create(archivePath, sourceRoot, ["solrotor-update.json", "Data"]);
        return archivePath;
    }

    /// <summary>
    /// Returns true only when install throws InvalidDataException. An install that completes,
    /// whether it reports success or failure, counts as not rejected. Any other exception type
    /// reaches Run's outer catch and ends the remaining checks.
    /// </summary>
    private static bool UpdateIsRejected(
        PackageContext context,
        InstallEngine engine,
        string gameRoot,
        string documentsRoot,
        string profileRoot,
        string zipPath)
    {
        try
        {
            new UpdatePackageInstaller(context, engine)
                .InstallAsync(gameRoot, documentsRoot, profileRoot, zipPath)
                .GetAwaiter().GetResult();
            return false;
        }
        catch (InvalidDataException)
        {
            return true;
        }
    }

    /// <summary>
    /// Size and hash come from UTF-8 bytes without a byte-order mark, the same bytes that
    /// WriteEntry and WriteAllText with UTF8Encoding(false) produce. Example: "PACK V2" is 7 bytes.
    /// Convert.ToHexString returns uppercase hex.
    /// </summary>
    private static UpdateFileDefinition UpdateFile(string targetRoot, string relativePath, string content)
    {
        var bytes = new UTF8Encoding(false).GetBytes(content);
        return new UpdateFileDefinition
        {
            TargetRoot = targetRoot,
            RelativePath = relativePath,
            Size = bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes))
        };
    }

    private static void WriteEntry(ZipArchive archive, string path, string content)
    {
        // The StreamWriter owns the entry stream. Disposing it at the end of the method flushes
        // the content and closes the entry before the next entry is created.
        using var writer = new StreamWriter(
            archive.CreateEntry(path, CompressionLevel.Optimal).Open(),
            new UTF8Encoding(false));
        writer.Write(content);
    }

    private static InstallState ReadState(string path)
    {
        // Reads with the engine's JSON options. A file containing JSON null produces
        // InvalidDataException instead of a null state.
        return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path), JsonSupport.Options)
            ?? throw new InvalidDataException("Test state invalid");
    }

    /// <summary>
    /// Requires at least four reports that start at 0, end at 100, include a value strictly between
    /// them and never decrease. Example: 0, 40, 40, 100 passes; 0, 60, 50, 100 fails at 60 followed
    /// by 50; and 0, 100 fails on count.
    /// </summary>
    private static bool HasUsefulProgress(IReadOnlyList<InstallProgress> progress)
    {
        var percents = progress.Select(item => item.Percent).ToList();
        return percents.Count >= 4
            && percents[0] == 0
            && percents[^1] == 100
            && percents.Any(value => value > 0 && value < 100)
            && percents.Zip(percents.Skip(1), (previous, current) => current >= previous)
                .All(monotonic => monotonic);
    }

    /// <summary>
    /// Treats only InvalidDataException from the policy as a block. Any other exception type
    /// propagates to Run's outer catch.
    /// </summary>
    private static bool IsBlocked(string root, string path)
    {
        try
        {
            MachineSpecificFilePolicy.EnsureAllowed(root, path);
            return false;
        }
        catch (InvalidDataException)
        {
            return true;
        }
    }

    /// <summary>
    /// Serializes with the shared JSON options and writes UTF-8 without a byte-order mark, the same
    /// form the engine's own state writes use in Run.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(value, JsonSupport.Options),
            new UTF8Encoding(false));
    }
}
