/*
 * Self-tests one update package. InstalledFixture.Create builds fresh game, profile and documents
 * folders and installs the build into them. ReadManifest then pulls solrotor-update.json out of
 * the archive, and Run installs the package through UpdatePackageInstaller. Run then checks each
 * file, deletion, INI value, plugin line and state entry that the manifest declares against those
 * folders. Every check becomes a named pass or fail entry in a SelfTestReport. An exception
 * anywhere in the sequence becomes one failing entry instead of escaping.
 */
using System.IO.Compression;
using System.Text.Json;

namespace SolmeDor;

/// <summary>
/// Applies an official update package (zip or 7z holding solrotor-update.json) to a throwaway game
/// folder with the build installed, and checks what its manifest promises. Never touches user files.
/// </summary>
public static class UpdatePackageSelfTestRunner
{
    public static SelfTestReport Run(string appRoot, string packagePath, string runsRoot)
    {
        var report = new SelfTestReport { Kind = "update-package", StartedAt = DateTimeOffset.UtcNow };
        // A local helper that appends one result; every check below goes through it, so entries
        // keep call order.
        void Add(string name, bool passed, string detail = "") => report.Tests.Add(new TestCaseResult { Name = name, Passed = passed, Detail = detail });
        try
        {
            // If fixture creation or manifest reading throws, the remaining checks are skipped and
            // the catch records a single failing entry.
            var run = InstalledFixture.Create(appRoot, runsRoot, "update");
            var manifest = ReadManifest(run.Context, packagePath);
            // Blocks on the async installer. A failed install is recorded with its Missing and
            // Changed messages joined, but it does not stop the per-item checks below.
            var result = new UpdatePackageInstaller(run.Context, run.Engine).InstallAsync(run.Game, run.Documents, run.Profile, packagePath).GetAwaiter().GetResult();
            Add("update installed", result.Success, string.Join("; ", result.Missing.Concat(result.Changed)));
            foreach (var file in manifest.Files)
            {
                // Manifest paths may use backslashes. They are normalised to '/' and resolved
                // under the root named by TargetRoot, and each placed file must hash to the
                // manifest's Sha256.
                var target = SafePaths.UnderRoot(run.RootOf(file.TargetRoot), file.RelativePath.Replace('\\', '/'));
                Add("file placed with its hash: " + file.TargetRoot + ":" + file.RelativePath, Hashing.Matches(target, file.Sha256));
            }
            // Only deletions without SkipIfChanged are checked for absence; skip-if-changed
            // deletions get no entry at all.
            foreach (var delete in manifest.DeleteFiles.Where(d => !d.SkipIfChanged))
                Add("file deleted: " + delete.TargetRoot + ":" + delete.RelativePath, !File.Exists(SafePaths.UnderRoot(run.RootOf(delete.TargetRoot), delete.RelativePath.Replace('\\', '/'))));
            foreach (var delete in manifest.DeleteDirectories)
                Add("directory deleted: " + delete.TargetRoot + ":" + delete.RelativePath, !Directory.Exists(SafePaths.UnderRoot(run.RootOf(delete.TargetRoot), delete.RelativePath.Replace('\\', '/'))));
            // Each INI merge yields one check per section key and value key. The value read back
            // must equal the manifest string exactly, and the root comes from TargetKind rather
            // than TargetRoot.
            foreach (var merge in manifest.IniMerges)
                foreach (var section in merge.Values)
                    foreach (var value in section.Value)
                        Add($"INI merged: {merge.RelativePath} [{section.Key}] {value.Key}", IniFiles.Read(SafePaths.UnderRoot(run.RootOf(merge.TargetKind), merge.RelativePath.Replace('\\', '/')), section.Key, value.Key) == value.Value);
            // A missing plugins.txt gives an empty array, so every placement check then fails
            // instead of throwing.
            var plugins = File.Exists(Path.Combine(run.Profile, "plugins.txt")) ? File.ReadAllLines(Path.Combine(run.Profile, "plugins.txt")) : [];
            // Lines are compared whole and case-insensitively. An enabled plugin must appear with
            // a leading '*' (for example *Update.esp), while a disabled one must appear as the
            // bare name.
            foreach (var placement in manifest.PluginPlacements)
                Add("plugin placed: " + placement.Name, plugins.Contains((placement.Enabled ? "*" : "") + placement.Name, StringComparer.OrdinalIgnoreCase));
            var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(run.Engine.StatePath(run.Game)), JsonSupport.Options)!;
            // A blank manifest Version falls back to the package file name without its extension:
            // a package at runs/fix-3.7z is looked for as fix-3.
            var version = string.IsNullOrWhiteSpace(manifest.Version) ? Path.GetFileNameWithoutExtension(packagePath) : manifest.Version;
            Add("install state records the update", state.InstalledUpdates.Contains(version, StringComparer.OrdinalIgnoreCase), string.Join(", ", state.InstalledUpdates));
            // The pack version is checked only when the manifest names a result version.
            if (manifest.ResultPackVersion != null) Add("pack version advanced", state.PackVersion == manifest.ResultPackVersion, state.PackVersion);
        }
        catch (Exception ex) { Add("update package self-test execution", false, ex.ToString()); }
        report.CompletedAt = DateTimeOffset.UtcNow;
        // Success needs at least one entry and every entry passing.
        report.Success = report.Tests.Count > 0 && report.Tests.All(t => t.Passed);
        return report;
    }

    /// <summary>
    /// Reads only the manifest text, without extracting the archive. A .zip extension (in any case)
    /// goes through System.IO.Compression; any other extension goes through the 7-Zip service at
    /// the context's path.
    /// </summary>
    private static UpdatePackageManifest ReadManifest(PackageContext context, string packagePath)
    {
        string text;
        if (Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(packagePath);
            // Entry names are normalised (backslashes to '/', leading '/' removed) and compared
            // case-insensitively, so the manifest must sit at the archive root. Single throws when
            // there is no match, and also when two entries normalise to the same name.
            var entry = zip.Entries.Single(e => e.FullName.Replace('\\', '/').TrimStart('/').Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase));
            using var reader = new StreamReader(entry.Open());
            text = reader.ReadToEnd();
        }
        else
        {
            var seven = new SevenZipService(context.SevenZipPath);
            // The same root-level match picks the 7z entry name, and the service then reads that
            // entry's text.
            text = seven.ReadTextEntry(packagePath, seven.ListEntries(packagePath).Single(e => e.Replace('\\', '/').TrimStart('/').Equals("solrotor-update.json", StringComparison.OrdinalIgnoreCase)));
        }
        // JSON that deserialises to null becomes an InvalidDataException.
        return JsonSerializer.Deserialize<UpdatePackageManifest>(text, JsonSupport.Options) ?? throw new InvalidDataException("Пустой манифест обновления.");
    }
}

/// <summary>
/// A throwaway game folder under a new run folder with the application root's build installed: its
/// default components, stand-in game executables and the plan's plugins that the payload does not
/// bring. External sources are taken from ExternalArchives beside the package.
/// </summary>
internal sealed class InstalledFixture
{
    /// <summary>
    /// All five properties are set by Create through its object initializer, so an instance
    /// returned by Create never exposes these placeholder defaults.
    /// </summary>
    internal PackageContext Context { get; private set; } = null!;
    internal InstallEngine Engine { get; private set; } = null!;
    internal string Game { get; private set; } = "";
    internal string Profile { get; private set; } = "";
    internal string Documents { get; private set; } = "";

    /// <summary>
    /// Maps a manifest target name to a fixture folder. "Data" and "DocumentsMyGames" match exactly
    /// and case-sensitively; any other string, including a different casing, falls back to the game
    /// folder.
    /// </summary>
    internal string RootOf(string targetRoot) => targetRoot switch
    {
        "Data" => Path.Combine(Game, "Data"),
        "DocumentsMyGames" => Documents,
        _ => Game
    };

    internal static InstalledFixture Create(string appRoot, string runsRoot, string name)
    {
        // The run folder is named with a 32-hex-digit GUID, for example update-<guid>, so repeated
        // runs never share files.
        var run = Path.Combine(Path.GetFullPath(runsRoot), name + "-" + Guid.NewGuid().ToString("N"));
        var context = PackageContext.Load(appRoot);
        var fixture = new InstalledFixture
        {
            Context = context, Engine = new InstallEngine(context),
            Game = Path.Combine(run, "game"), Profile = Path.Combine(run, "profile"), Documents = Path.Combine(run, "documents")
        };
        Directory.CreateDirectory(Path.Combine(fixture.Game, "Data")); Directory.CreateDirectory(fixture.Profile); Directory.CreateDirectory(fixture.Documents);
        File.WriteAllText(Path.Combine(fixture.Game, context.Package.Game.ExeRelativePath), "self-test runtime");
        File.WriteAllText(Path.Combine(fixture.Game, "skse64_loader.exe"), "self-test loader");
        // Payload names are collected as bare file names, ignoring folders and case. A plan plugin
        // therefore counts as delivered if any payload file anywhere has that name.
        var payload = context.Files.Select(f => Path.GetFileName(f.RelativePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every plugin enabled in any plan that the payload does not deliver gets a text file in
        // Data. For example, a plan listing Skyrim.esm with no Skyrim.esm in the payload creates
        // game/Data/Skyrim.esm.
        foreach (var plugin in context.PluginPlans.Plans.SelectMany(p => p.OrderedEnabled).Where(p => !payload.Contains(p)))
            File.WriteAllText(Path.Combine(fixture.Game, "Data", plugin), "self-test plugin");
        // Each choice group gets its default component, or its first; fixed components install when default.
        var components = context.Package.Components.Where(c => c.GroupId == null && (c.Required || c.DefaultSelected)).Select(c => c.Id)
            .Concat(context.Package.Components.Where(c => c.GroupId != null).GroupBy(c => c.GroupId)
                .Select(g => (g.FirstOrDefault(c => c.DefaultSelected) ?? g.First()).Id)).ToList();
        // External sources are taken from the ExternalArchives folder under the package context's
        // root, and the call blocks until the install finishes.
        var installed = fixture.Engine.InstallAsync(fixture.Game, Path.Combine(context.Root, "ExternalArchives"), components, fixture.Profile, fixture.Documents, true)
            .GetAwaiter().GetResult();
        // A failed install throws here with its Missing and Changed messages, and Run records this
        // as its single failing execution entry.
        if (!installed.Success) throw new InvalidDataException("Сборка не установилась в тестовую папку: " + string.Join("; ", installed.Missing.Concat(installed.Changed)));
        return fixture;
    }
}
