/*
 * Runs an isolated end-to-end check of update packages that delete files: it reads the package's
 * solrotor-update.json manifest from a .zip or .7z, builds a throwaway game, profile and documents
 * tree under a unique run folder, and seeds it with fixtures for the manifest's single delete rule
 * and any directory rules. It writes a fake install state that marks the doomed file as
 * pack-installed, runs the real UpdatePackageInstaller against that tree, then records pass/fail
 * checks on files, plugin lists and the rewritten state. Every check, and any exception, lands in
 * the returned report, and the run folder is deleted afterwards either way.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace SolmeDor;

/// <summary>Isolated protocol proof for v4 update-delete support. Never touches user files.</summary>
public static class UpdateDeleteSelfTestRunner
{
    public static SelfTestReport Run(string releaseRoot, string zipPath, string outputRoot)
    {
        var report = new SelfTestReport { Kind = "solrotor-update-delete-files", StartedAt = DateTimeOffset.UtcNow };
        // A fresh GUID folder per run keeps repeated or parallel runs from sharing fixtures, and
        // makes the recursive delete in finally touch only this run's files.
        var root = Path.Combine(Path.GetFullPath(outputRoot), "run-" + Guid.NewGuid().ToString("N"));
        try
        {
            var package = PackageContext.Load(releaseRoot);
            var engine = new InstallEngine(package);
            UpdatePackageManifest manifest;
            if (Path.GetExtension(zipPath).Equals(".7z", StringComparison.OrdinalIgnoreCase))
            {
                var service = new SevenZipService(package.SevenZipPath);
                // Entry names are normalised to backslashes with no leading separator, so
                // "/solrotor-update.json" and "\solrotor-update.json" both match.
                var entry = service.ListEntries(zipPath).Single(entry =>
                    entry.Replace('/', '\\').TrimStart('\\')
                        .Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase));
                manifest = JsonSerializer.Deserialize<UpdatePackageManifest>(
                    service.ReadTextEntry(zipPath, entry), JsonSupport.Options) ??
                    throw new InvalidDataException("Empty update manifest");
            }
            else
            {
                using var zip = ZipFile.OpenRead(zipPath);
                // Unlike the .7z branch, the zip entry name is compared as-is, so the manifest
                // must sit at the archive root. Single throws on zero or duplicate matches, which
                // the outer catch turns into a failed report entry.
                using var stream = zip.Entries.Single(entry =>
                    entry.FullName.Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase)).Open();
                manifest = JsonSerializer.Deserialize<UpdatePackageManifest>(stream, JsonSupport.Options) ??
                    throw new InvalidDataException("Empty update manifest");
            }
            // The later steps depend on this shape: exactly one delete rule and exactly one
            // replacement file, since both are read with Single().
            Check("Format v4-v7 and delete rules parsed",
                manifest.FormatVersion is >= 4 and <= 7 && manifest.DeleteFiles.Count == 1 &&
                manifest.Files.Count == 1);

            var gameRoot = Path.Combine(root, "game");
            var data = Path.Combine(gameRoot, "Data");
            var profile = Path.Combine(root, "profile");
            var documents = Path.Combine(root, "documents");
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(profile);
            Directory.CreateDirectory(documents);
            File.WriteAllText(Path.Combine(gameRoot, "SkyrimSE.exe"), "fixture", Encoding.UTF8);
            var deletion = manifest.DeleteFiles.Single();
            // RelativePath may contain subfolders, hence the parent directory is created before
            // writing.
            var deletedPath = Path.Combine(data, deletion.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(deletedPath)!);
            var deletedFixture = deletion.ForceDelete
                ? "locally-regenerated-data-variant"
                : "obsolete";
            // Written without a BOM so the file bytes are exactly the fixture text, which is what
            // the SHA-256 comparisons hash.
            File.WriteAllText(deletedPath, deletedFixture, new UTF8Encoding(false));
            // Passes when the hash result differs from ForceDelete: with ForceDelete false the
            // fixture must match ExpectedSha256, and with ForceDelete true it must not, proving a
            // forced delete ignores the hash guard.
            Check(deletion.ForceDelete
                    ? "Force-delete fixture intentionally differs from historical SHA-256"
                    : "Expected SHA-256 protects the obsolete file",
                !string.IsNullOrWhiteSpace(deletion.ExpectedSha256) &&
                Hashing.Matches(deletedPath, deletion.ExpectedSha256) != deletion.ForceDelete);

            var deletedDirectories = new List<string>();
            foreach (var directoryRule in manifest.DeleteDirectories)
            {
                var directory = Path.Combine(data, directoryRule.RelativePath);
                var nested = Path.Combine(directory, "nested");
                // The marker goes one level down in a nested folder, so directory removal is
                // exercised on a tree rather than a flat folder.
                Directory.CreateDirectory(nested);
                var marker = Path.Combine(nested, directoryRule.ExpectedFileName);
                // This exact text must hash to the rule's ExpectedFileSha256, otherwise the
                // following check fails.
                File.WriteAllText(marker,
                    "This directory was created by Vortex deployment and will be removed during purging if it's empty",
                    new UTF8Encoding(false));
                Check("Directory marker matches expected SHA-256",
                    Hashing.Matches(marker, directoryRule.ExpectedFileSha256),
                    directoryRule.RelativePath);
                deletedDirectories.Add(directory);
            }
            // Only the first directory rule is reused here. A folder outside Data holding a file
            // the rule does not expect must make validation throw InvalidDataException and leave
            // the file in place.
            if (manifest.DeleteDirectories.Count > 0)
            {
                var directoryRule = manifest.DeleteDirectories[0];
                var guarded = Path.Combine(root, "guarded-directory");
                Directory.CreateDirectory(guarded);
                File.WriteAllText(Path.Combine(guarded, "user-content.txt"), "keep", new UTF8Encoding(false));
                var mismatchRejected = false;
                try { UpdatePackageInstaller.ValidateDeleteDirectoryContentsForSelfTest(guarded, directoryRule); }
                catch (InvalidDataException) { mismatchRejected = true; }
                Check("Unexpected content blocks recursive deletion",
                    mismatchRejected && File.Exists(Path.Combine(guarded, "user-content.txt")));
            }

            string? vortexFile = null;
            string? inactiveVortexFile = null;
            // Builds a staging tree whose deployment manifest maps the deleted path to the
            // ConflictMod source, so the installer can find and retire that source copy.
            if (deletion.RetireVortexSource)
            {
                var staging = Path.Combine(root, "vortex-staging");
                var modId = "ConflictMod";
                vortexFile = Path.Combine(staging, modId, deletion.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(vortexFile)!);
                File.WriteAllText(vortexFile,
                    deletion.ForceDelete ? "locally-regenerated-vortex-variant" : "obsolete",
                    new UTF8Encoding(false));
                if (deletion.ForceDelete)
                {
                    // This copy is not listed in the deployment manifest, so a forced delete must
                    // leave it alone.
                    inactiveVortexFile = Path.Combine(staging, "InactiveMod", deletion.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(inactiveVortexFile)!);
                    File.WriteAllText(inactiveVortexFile, "inactive-user-variant", new UTF8Encoding(false));
                }
                File.WriteAllText(Path.Combine(staging, "__vortex_staging_folder"),
                    JsonSerializer.Serialize(new { deploymentMethod = "fixture", installationPath = "skyrimse" },
                        JsonSupport.Options), new UTF8Encoding(false));
                // The deployment record in Data ties relPath to source ConflictMod and points
                // stagingPath and dataPath at this run's fixtures.
                File.WriteAllText(Path.Combine(data, "vortex.deployment.json"),
                    JsonSerializer.Serialize(new
                    {
                        instanceId = "fixture", version = 1, deploymentMethod = "hardlink_activator",
                        installationPath = "skyrimse", stagingPath = staging, dataPath = data,
                        files = new[] { new { relPath = deletion.RelativePath, source = modId,
                            sourcePath = "", time = 0L } }
                    }, JsonSupport.Options), new UTF8Encoding(false));
                // Same rule as the Data fixture: the staged source must match the historical hash
                // unless ForceDelete is set, in which case it must differ.
                Check(deletion.ForceDelete
                        ? "Mapped Vortex fixture intentionally differs from historical SHA-256"
                        : "Vortex source fixture matches expected SHA-256",
                    Hashing.Matches(vortexFile, deletion.ExpectedSha256) == !deletion.ForceDelete);
            }

            var userPlugin = Path.Combine(data, "UserExtra.esp");
            File.WriteAllText(userPlugin, "user", new UTF8Encoding(false));
            // plugins.txt marks enabled entries with a leading asterisk and loadorder.txt lists
            // plain names. Both include the deleted path and an unrelated user plugin.
            File.WriteAllLines(Path.Combine(profile, "plugins.txt"),
                new[] { "# fixture", "*" + deletion.RelativePath, "*UserExtra.esp" }, new UTF8Encoding(false));
            File.WriteAllLines(Path.Combine(profile, "loadorder.txt"),
                new[] { "# fixture", deletion.RelativePath, "UserExtra.esp" }, new UTF8Encoding(false));
            // The state claims the deleted file was installed by the pack, recording its current
            // hash and size, so the installer treats it as managed content it may remove.
            var state = new InstallState
            {
                PackId = package.Package.PackId, PackVersion = package.Package.PackVersion,
                BuildId = package.Package.BuildId, GameRoot = gameRoot, InstalledAt = DateTimeOffset.UtcNow,
                IsInstalled = true, PluginPlan = "fixture",
                Files = new List<InstalledFileState> { new InstalledFileState
                    { TargetRoot = "Data", RelativePath = deletion.RelativePath, InstalledHash = Hashing.Sha256(deletedPath),
                      InstalledSize = new FileInfo(deletedPath).Length, ArchiveId = "fixture", InstalledByPack = true } }
            };
            var statePath = engine.StatePath(gameRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            File.WriteAllText(statePath, JsonSerializer.Serialize(state, JsonSupport.Options), new UTF8Encoding(false));

            // GetAwaiter().GetResult() blocks on the async install and rethrows its original
            // exception, which the outer catch records.
            var result = new UpdatePackageInstaller(package, engine).InstallAsync(
                gameRoot, documents, profile, zipPath).GetAwaiter().GetResult();
            // State is reread from disk so the checks see what the installer actually persisted.
            var updated = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath), JsonSupport.Options) ??
                throw new InvalidDataException("Updated state missing");
            var replacement = manifest.Files.Single();
            var replacementPath = Path.Combine(data, replacement.RelativePath);
            var plugins = File.ReadAllLines(Path.Combine(profile, "plugins.txt"));
            var load = File.ReadAllLines(Path.Combine(profile, "loadorder.txt"));

            Check("Update succeeds", result.Success);
            Check("Obsolete file is removed", !File.Exists(deletedPath));
            Check("Marker-only obsolete directories are removed",
                deletedDirectories.All(path => !Directory.Exists(path)));
            if (deletion.RetireVortexSource)
            {
                Check("Conflicting Vortex staging source is retired",
                    vortexFile != null && !File.Exists(vortexFile));
                if (deletion.ForceDelete)
                    Check("Unmapped inactive Vortex source survives",
                        inactiveVortexFile != null && File.Exists(inactiveVortexFile));
            }
            Check("Replacement payload is installed and verified",
                File.Exists(replacementPath) && Hashing.Matches(replacementPath, replacement.Sha256));
            // Plugin extensions decide the expectation: a deleted .esp/.esm/.esl must disappear
            // from both lists, while any other file type must leave both lists still naming it.
            var extension = Path.GetExtension(deletion.RelativePath);
            if (extension.Equals(".esp", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".esm", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".esl", StringComparison.OrdinalIgnoreCase))
            {
                Check("Obsolete plugin is removed from both profile lists",
                    !plugins.Any(line => Normalize(line).Equals(deletion.RelativePath, StringComparison.OrdinalIgnoreCase)) &&
                    !load.Any(line => Normalize(line).Equals(deletion.RelativePath, StringComparison.OrdinalIgnoreCase)));
            }
            else
            {
                Check("Non-plugin deletion does not rewrite profile lists",
                    plugins.Any(line => Normalize(line).Equals(deletion.RelativePath, StringComparison.OrdinalIgnoreCase)) &&
                    load.Any(line => Normalize(line).Equals(deletion.RelativePath, StringComparison.OrdinalIgnoreCase)));
            }
            Check("Unrelated user plugin survives",
                File.Exists(userPlugin) && plugins.Any(line =>
                 Normalize(line).Equals("UserExtra.esp", StringComparison.OrdinalIgnoreCase)));
            // Passes when no remaining Data entry has the deleted path; other state entries may
            // stay.
            Check("Obsolete managed state is retired", updated.Files.All(file =>
                !file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) ||
                !file.RelativePath.Equals(deletion.RelativePath, StringComparison.OrdinalIgnoreCase)));

            // Strips whitespace and leading enable markers, e.g. "  *UserExtra.esp " becomes
            // "UserExtra.esp", so both list formats compare alike.
            static string Normalize(string line) => line.Trim().TrimStart('*').Trim();

            // Records a result and never throws, so a failed check does not stop the checks after
            // it.
            void Check(string name, bool passed, string detail = "") =>
                report.Tests.Add(new TestCaseResult { Name = name, Passed = passed, Detail = detail });
        }
        catch (Exception exception)
        {
            // Any failure before or between checks becomes one failed entry with the full
            // exception text.
            report.Tests.Add(new TestCaseResult { Name = "Unhandled exception", Passed = false,
                Detail = exception.ToString() });
        }
        finally
        {
            // Runs on success and failure alike, removing the whole run folder including staging
            // and guarded fixtures.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
        report.CompletedAt = DateTimeOffset.UtcNow;
        // The run succeeds only if every recorded entry passed; an exception entry is always a
        // failure.
        report.Success = report.Tests.TrueForAll(test => test.Passed);
        return report;
    }
}
