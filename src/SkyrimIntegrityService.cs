/*
 * Checks a game installation against a compatibility manifest and caches the verdict between runs.
 * The constructor loads the manifest from the package, or builds one from the package's game
 * requirements when none is configured. Check first builds an inventory of tracked files
 * (existence, size, timestamp, and sometimes hash, version or a text preview) and runs the
 * settings diagnostics. It hashes both into a fingerprint, and a cache entry for the same root,
 * manifest and fingerprint is returned without re-evaluating. Otherwise the evaluator's result
 * gets settings warnings folded in, replaces the single cache entry and is appended to the log.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolmeDor
{
    public sealed class SkyrimIntegrityService
    {
        private readonly PackageContext _ctx;
        private readonly SkyrimCompatibilityManifest _manifest;
        /// <summary>
        /// Holds one entry for the root checked last; WriteCache overwrites the whole file, so
        /// alternating between two game roots misses the cache each time.
        /// </summary>
        private readonly string _cachePath;
        /// <summary>
        /// Each Check call appends a block here, whether or not the cache was used, and this class
        /// does not trim the file.
        /// </summary>
        private readonly string _logPath;
        private readonly SkyrimSettingsDiagnosticsService _settingsDiagnostics;

        public SkyrimCompatibilityManifest Manifest => _manifest;
        public string LogPath => _logPath;

        /// <summary>
        /// LoadManifest throws InvalidDataException when a manifest is configured but missing,
        /// empty or invalid, so construction fails in those cases instead of falling back.
        /// </summary>
        public SkyrimIntegrityService(PackageContext ctx)
        {
            _ctx = ctx;
            _manifest = LoadManifest(ctx);
            _settingsDiagnostics = new SkyrimSettingsDiagnosticsService(_manifest.ManagedSettings, null, null);
            _cachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SolrotorClient",
                "skyrim-integrity-cache.json");
            _logPath = Path.Combine(ctx.Root, "logs", "skyrim-integrity-check.log");
        }

        public Task<SkyrimIntegrityResult> CheckAsync(string gameRoot, bool force, CancellationToken cancellationToken = default)
        {
            // The token is given both to Task.Run, which skips the work if it is already
            // cancelled, and to Check, which stops between files.
            return Task.Run(() => Check(gameRoot, force, cancellationToken), cancellationToken);
        }

        public SkyrimIntegrityResult Check(string gameRoot, bool force = false, CancellationToken cancellationToken = default)
        {
            // Resolving to a full path and trimming the trailing separator makes "C:\Game\" and
            // "C:\Game" the same key, which the cache lookup depends on.
            string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            var inventory = BuildInventory(normalizedRoot, cancellationToken);
            var settingsDiagnostics = _settingsDiagnostics.Check(normalizedRoot);
            // The fingerprint covers the manifest id, every inventory entry and the settings
            // source fingerprint, so a change to any tracked file's size, timestamp, hash or
            // version, or to the settings sources, forces a fresh evaluation.
            string fingerprint = ComputeFingerprint(inventory, settingsDiagnostics.SourceFingerprint);

            // With force set the cache is not read, but the fresh result below still replaces the
            // cache entry.
            if (!force && TryReadCurrentCache(normalizedRoot, fingerprint, out var cached))
            {
                cached.FromCache = true;
                cached.Fingerprint = fingerprint;
                // A cached result is logged with its stored settings diagnostics, taken from the
                // run that created the entry, not from the diagnostics computed above.
                WriteLog(cached, inventory, fromCache: true);
                return cached;
            }

            // Settings warnings are applied after evaluation because they can only downgrade a
            // Green status to Yellow, never raise one.
            var result = SkyrimIntegrityEvaluator.Evaluate(_manifest, _ctx.Package.Game.RequiredOfficialFiles, inventory, normalizedRoot);
            ApplySettingsDiagnostics(result, settingsDiagnostics);
            result.Fingerprint = fingerprint;
            result.FromCache = false;
            // The cache is written before the log; both swallow their own errors, so neither one
            // can stop the other or the return.
            WriteCache(result);
            WriteLog(result, inventory, fromCache: false);
            return result;
        }

        public string RepairManagedSettings(string gameRoot)
        {
            // Uses the same root normalization as Check, so repairs and checks address the same
            // installation.
            return _settingsDiagnostics.Repair(Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)));
        }

        /// <summary>
        /// Skips the file scan, settings diagnostics, cache and log; the default root is only the
        /// path string handed to the evaluator.
        /// </summary>
        internal SkyrimIntegrityResult EvaluateForTest(
            IReadOnlyDictionary<string, SkyrimFileObservation> inventory,
            string gameRoot = @"C:\Skyrim")
        {
            return SkyrimIntegrityEvaluator.Evaluate(_manifest, _ctx.Package.Game.RequiredOfficialFiles, inventory, gameRoot);
        }

        /// <summary>
        /// Only the keys of hashPaths are consulted here; they mark which files get a SHA-256
        /// computed: the executable when the manifest gives its hash, and each critical file rule
        /// that carries one.
        /// </summary>
        private Dictionary<string, SkyrimFileObservation> BuildInventory(string gameRoot, CancellationToken cancellationToken)
        {
            var hashPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(_manifest.ExecutableSha256))
            {
                hashPaths[SkyrimIntegrityEvaluator.Normalize(_manifest.ExecutablePath)] = _manifest.ExecutableSha256;
            }
            foreach (var rule in _manifest.CriticalFiles.Where(rule => !string.IsNullOrWhiteSpace(rule.Sha256)))
            {
                hashPaths[SkyrimIntegrityEvaluator.Normalize(rule.RelativePath)] = rule.Sha256;
            }

            // The case-insensitive set means a path listed in several manifest sections is scanned
            // once.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                _manifest.ExecutablePath,
                _manifest.ContentCatalog.RelativePath
            };
            paths.UnionWith(_manifest.CriticalFiles.Select(rule => rule.RelativePath));
            paths.UnionWith(_manifest.EditionDetection.SpecialEditionMarkers);
            paths.UnionWith(_manifest.EditionDetection.AnniversaryOnlyMarkers);
            paths.UnionWith(_manifest.KnownObsoleteFiles);
            // Only package files whose Kind equals the manifest's Creation Club kind are added,
            // compared case-insensitively.
            paths.UnionWith(_ctx.Package.Game.RequiredOfficialFiles
                .Where(file => file.Kind.Equals(_manifest.CreationClub.Kind, StringComparison.OrdinalIgnoreCase))
                .Select(file => file.RelativePath));

            var inventory = new Dictionary<string, SkyrimFileObservation>(StringComparer.OrdinalIgnoreCase);
            // Sorting gives a stable scan order; the fingerprint sorts the entries again on its
            // own, so it does not depend on this.
            foreach (string relativePath in paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                // Cancellation throws out of Check before anything is evaluated, cached or logged.
                cancellationToken.ThrowIfCancellationRequested();
                string normalized = SkyrimIntegrityEvaluator.Normalize(relativePath);
                string fullPath;
                try
                {
                    // When the path is rejected, the catch stores a fresh, unfilled observation
                    // for it, just as for a missing file, so one bad entry does not abort the
                    // scan.
                    fullPath = SafePaths.UnderRoot(gameRoot, relativePath);
                }
                catch
                {
                    inventory[normalized] = new SkyrimFileObservation();
                    continue;
                }

                var observation = new SkyrimFileObservation();
                // Missing files still get an entry below, so the evaluator sees every tracked path
                // either with data or without.
                if (File.Exists(fullPath))
                {
                    var info = new FileInfo(fullPath);
                    observation.Exists = true;
                    observation.Size = info.Length;
                    observation.LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks;
                    // The file version is read only for the manifest's executable.
                    if (normalized.Equals(SkyrimIntegrityEvaluator.Normalize(_manifest.ExecutablePath), StringComparison.OrdinalIgnoreCase))
                    {
                        observation.FileVersion = FileVersionInfo.GetVersionInfo(fullPath).FileVersion ?? "";
                    }
                    // Only files with an expected hash get one; all other observations leave
                    // Sha256 unset.
                    if (hashPaths.ContainsKey(normalized))
                    {
                        observation.Sha256 = Hashing.Sha256(fullPath);
                    }
                    if (normalized.Equals(SkyrimIntegrityEvaluator.Normalize(_manifest.ContentCatalog.RelativePath), StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the content catalog gets a text preview, which the fingerprint does
                        // not include, so catalog edits reach the fingerprint only through its
                        // size or timestamp.
                        observation.TextPreview = ReadTextPreview(fullPath);
                    }
                }
                inventory[normalized] = observation;
            }
            return inventory;
        }

        /// <summary>
        /// Sharing ReadWrite and Delete lets the file be read while another process holds it open.
        /// At most 262144 bytes are requested in one Read call, and only the bytes that call
        /// returned are decoded as UTF-8. Any I/O or access error yields "".
        /// </summary>
        private static string ReadTextPreview(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                int length = (int)Math.Min(stream.Length, 262144L);
                var bytes = new byte[length];
                int read = stream.Read(bytes, 0, length);
                return Encoding.UTF8.GetString(bytes, 0, read);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Each entry becomes "key|exists|size|ticks|sha|version"; for example a present 100-byte
        /// file with no hash or version gives "key|1|100|ticks||". The manifest id on the first
        /// line means switching manifests invalidates the cache. The result is upper-case hex, and
        /// the cache compares it case-insensitively.
        /// </summary>
        private string ComputeFingerprint(
            IReadOnlyDictionary<string, SkyrimFileObservation> inventory,
            string settingsFingerprint)
        {
            var builder = new StringBuilder();
            builder.Append(_manifest.Id).Append('\n');
            foreach (var pair in inventory.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                var observation = pair.Value;
                builder.Append(pair.Key).Append('|')
                    .Append(observation.Exists ? '1' : '0').Append('|')
                    .Append(observation.Size).Append('|')
                    .Append(observation.LastWriteUtcTicks).Append('|')
                    .Append(observation.Sha256).Append('|')
                    .Append(observation.FileVersion)
                    .Append('\n');
            }
            builder.Append("settings|").Append(settingsFingerprint).Append('\n');
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
        }

        /// <summary>
        /// Each failed settings flag adds its own warning. A confirmed outside launch and a
        /// suspected one are mutually exclusive here, and the confirmed one wins.
        /// </summary>
        private static void ApplySettingsDiagnostics(
            SkyrimIntegrityResult result,
            SkyrimSettingsDiagnosticsResult settings)
        {
            result.SettingsDiagnostics = settings;
            if (!settings.SettingsCorrect)
            {
                result.Warnings.Add("Обнаружены изменённые критические настройки Skyrim.");
            }

            if (!settings.LocalizationCorrect)
            {
                result.Warnings.Add("Локализация Skyrim настроена некорректно: требуется sLanguage=RUSSIAN.");
            }

            if (!settings.FontConfigurationCorrect)
            {
                result.Warnings.Add("Конфигурация шрифтов некорректна: требуется Interface\\FontConfig_ru.txt.");
            }

            if (!settings.ResourceLoadingCorrect)
            {
                result.Warnings.Add("Параметры загрузки текстур, LOD и других ресурсов отличаются от профиля Solrotor Extended.");
            }

            if (settings.ExternalLaunchDetected)
            {
                result.Warnings.Add("Skyrim был запущен в обход Solrotor Extended Client.");
            }
            else if (settings.SuspectedExternalLaunch)
            {
                result.Warnings.Add("Обнаружены признаки некорректного запуска Skyrim в обход Solrotor Extended Client.");
            }

            // Only Green is downgraded; a worse status from the evaluator is left as it is.
            if (result.Status == SkyrimIntegrityStatus.Green && result.Warnings.Count > 0)
            {
                result.Status = SkyrimIntegrityStatus.Yellow;
            }
        }

        /// <summary>
        /// A hit needs the stored root, re-normalized, plus the manifest id and the fingerprint to
        /// all match, compared case-insensitively. Unreadable JSON, a null entry or a failing path
        /// conversion all count as a miss, so the caller just re-evaluates. result starts as a new
        /// instance, so it is not null on a miss.
        /// </summary>
        private bool TryReadCurrentCache(string gameRoot, string fingerprint, out SkyrimIntegrityResult result)
        {
            result = new SkyrimIntegrityResult();
            try
            {
                if (!File.Exists(_cachePath)) return false;
                var entry = JsonSerializer.Deserialize<SkyrimIntegrityCacheEntry>(File.ReadAllText(_cachePath), JsonSupport.Options);
                if (entry == null ||
                    !Path.TrimEndingDirectorySeparator(Path.GetFullPath(entry.GameRoot)).Equals(gameRoot, StringComparison.OrdinalIgnoreCase) ||
                    !entry.ManifestId.Equals(_manifest.Id, StringComparison.OrdinalIgnoreCase) ||
                    !entry.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                result = entry.Result;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void WriteCache(SkyrimIntegrityResult result)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
                // The cache key fields are copied from the result, so they hold whatever root,
                // manifest id and fingerprint Check put there.
                var entry = new SkyrimIntegrityCacheEntry
                {
                    GameRoot = result.GameRoot,
                    ManifestId = result.ManifestId,
                    Fingerprint = result.Fingerprint,
                    Result = result
                };
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(_cachePath, JsonSerializer.Serialize(entry, JsonSupport.Options), new UTF8Encoding(false));
            }
            catch
            {
                // Cache is advisory and must never block installation.
            }
        }

        /// <summary>
        /// Appends one block per call, starting with a line of 88 '=' characters and carrying a
        /// round-trip UTC timestamp, summary counters, settings flags, one line per evaluated file,
        /// then warnings and problems.
        /// </summary>
        private void WriteLog(
            SkyrimIntegrityResult result,
            IReadOnlyDictionary<string, SkyrimFileObservation> inventory,
            bool fromCache)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                var builder = new StringBuilder();
                builder.AppendLine(new string('=', 88));
                builder.AppendLine("Solrotor Client — проверка целостности и совместимости базовой Skyrim");
                builder.AppendLine("Дата UTC: " + DateTimeOffset.UtcNow.ToString("O"));
                builder.AppendLine("Путь: " + result.GameRoot);
                builder.AppendLine("Manifest: " + result.ManifestId);
                builder.AppendLine("Кэш: " + (fromCache ? "использован" : "нет"));
                builder.AppendLine("Runtime: expected=" + result.ExpectedRuntimeVersion + "; actual=" + result.DetectedRuntimeVersion);
                builder.AppendLine("Core: " + result.CoreFilesValid + "/" + result.CoreFilesTotal);
                builder.AppendLine("Creation Club: " + result.CreationClubValid + "/" + result.CreationClubTotal);
                builder.AppendLine("Mixed installation: " + result.MixedInstallationDetected);
                builder.AppendLine("ContentCatalog: " + result.ContentCatalogStatus);
                builder.AppendLine("Settings correct: " + result.SettingsDiagnostics.SettingsCorrect);
                builder.AppendLine("Localization correct: " + result.SettingsDiagnostics.LocalizationCorrect);
                builder.AppendLine("Font configuration correct: " + result.SettingsDiagnostics.FontConfigurationCorrect);
                builder.AppendLine("Resource loading correct: " + result.SettingsDiagnostics.ResourceLoadingCorrect);
                builder.AppendLine("External launch detected: " + result.SettingsDiagnostics.ExternalLaunchDetected);
                builder.AppendLine("Suspected external launch: " + result.SettingsDiagnostics.SuspectedExternalLaunch);
                builder.AppendLine("Result: " + result.Status);
                foreach (var file in result.Files)
                {
                    builder.Append("FILE ")
                        .Append(file.State.ToUpperInvariant())
                        .Append(" | ")
                        .Append(file.Category)
                        .Append(" | ")
                        .Append(file.RelativePath)
                        .Append(" | expectedSize=")
                        .Append(file.ExpectedSize)
                        .Append(" | actualSize=")
                        .Append(file.ActualSize);
                    // Hash columns are written only when either the expected or the actual hash is
                    // non-blank, so lines for unhashed files stay short.
                    if (!string.IsNullOrWhiteSpace(file.ExpectedSha256) || !string.IsNullOrWhiteSpace(file.ActualSha256))
                    {
                        builder.Append(" | expectedSha256=").Append(file.ExpectedSha256)
                            .Append(" | actualSha256=").Append(file.ActualSha256);
                    }
                    builder.AppendLine();
                }
                foreach (string warning in result.Warnings)
                {
                    builder.AppendLine("WARNING | " + warning);
                }

                foreach (string problem in result.Problems)
                {
                    builder.AppendLine("PROBLEM | " + problem);
                }
                File.AppendAllText(_logPath, builder.ToString(), new UTF8Encoding(false));
            }
            catch
            {
                // Logging must never fail the surrounding operation.
            }
        }

        /// <summary>
        /// With no manifest configured, the package fallback is used. A configured one must exist
        /// under the package root, deserialize to non-null, have SchemaVersion 1, a non-blank Id
        /// and at least one critical file; otherwise InvalidDataException is thrown.
        /// </summary>
        private static SkyrimCompatibilityManifest LoadManifest(PackageContext ctx)
        {
            if (string.IsNullOrWhiteSpace(ctx.Package.Manifests.SkyrimCompatibility))
            {
                return CreatePackageFallbackManifest(ctx);
            }

            string relative = ctx.Package.Manifests.SkyrimCompatibility;
            string path = SafePaths.UnderRoot(ctx.Root, relative);
            if (!File.Exists(path))
            {
                throw new InvalidDataException("Не найден compatibility manifest Skyrim: " + relative);
            }

            var manifest = JsonSerializer.Deserialize<SkyrimCompatibilityManifest>(File.ReadAllText(path), JsonSupport.Options)
                ?? throw new InvalidDataException("Compatibility manifest Skyrim пуст: " + relative);
            if (manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.Id) || manifest.CriticalFiles.Count == 0)
            {
                throw new InvalidDataException("Некорректный compatibility manifest Skyrim: " + relative);
            }

            return manifest;
        }

        /// <summary>
        /// Builds a manifest from the package's game requirements. ExecutableSize comes from the
        /// matching required-file entry, or 0 if none matches. Creation Club expects one creation
        /// per "creation-club" file with an .esm, .esl or .esp extension. Critical files are the
        /// "official" .esm masters plus bink2w64.dll, excluding the executable; for example exe,
        /// a.esm, b.bsa and bink2w64.dll give two rules, "master" and "runtime-dll", and b.bsa is
        /// dropped. Apart from the fallback rule below, these rules carry no Sha256, so
        /// BuildInventory hashes none of them.
        /// </summary>
        private static SkyrimCompatibilityManifest CreatePackageFallbackManifest(PackageContext ctx)
        {
            var game = ctx.Package.Game;
            var manifest = new SkyrimCompatibilityManifest
            {
                Id = "package-game-requirements-fallback",
                DisplayName = "Package game requirements",
                ExpectedRuntimeVersion = game.ExpectedVersion,
                ExecutablePath = game.ExeRelativePath,
                ExecutableSha256 = game.ExpectedSha256,
                ExecutableSize = game.RequiredOfficialFiles
                    .FirstOrDefault(file => file.RelativePath.Equals(game.ExeRelativePath, StringComparison.OrdinalIgnoreCase))?.ExpectedSize ?? 0
            };
            manifest.CreationClub.ExpectedCreations = game.RequiredOfficialFiles.Count(file =>
                file.Kind.Equals("creation-club", StringComparison.OrdinalIgnoreCase) &&
                new[] { ".esm", ".esl", ".esp" }.Contains(Path.GetExtension(file.RelativePath), StringComparer.OrdinalIgnoreCase));
            manifest.CriticalFiles = game.RequiredOfficialFiles
                .Where(file => file.Kind.Equals("official", StringComparison.OrdinalIgnoreCase) &&
                    !file.RelativePath.Equals(game.ExeRelativePath, StringComparison.OrdinalIgnoreCase) &&
                    (Path.GetExtension(file.RelativePath).Equals(".esm", StringComparison.OrdinalIgnoreCase) ||
                     Path.GetFileName(file.RelativePath).Equals("bink2w64.dll", StringComparison.OrdinalIgnoreCase)))
                .Select(file => new SkyrimCompatibilityFileRule
                {
                    RelativePath = file.RelativePath,
                    Role = Path.GetExtension(file.RelativePath).Equals(".esm", StringComparison.OrdinalIgnoreCase) ? "master" : "runtime-dll",
                    ExpectedSize = file.ExpectedSize
                })
                .ToList();
            // Keeps the at-least-one-critical-file rule that LoadManifest enforces on file
            // manifests by making the executable the only rule, with its hash.
            if (manifest.CriticalFiles.Count == 0)
            {
                manifest.CriticalFiles.Add(new SkyrimCompatibilityFileRule
                {
                    RelativePath = game.ExeRelativePath,
                    Role = "runtime",
                    ExpectedSize = manifest.ExecutableSize,
                    Sha256 = game.ExpectedSha256
                });
            }

            return manifest;
        }
    }
}
