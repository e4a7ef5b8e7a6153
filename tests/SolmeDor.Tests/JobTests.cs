/*
 * Job-level tests run against one shared MiniPackage. xUnit builds it once for the mini collection
 * by running the mini self-test runner into a temp sandbox. Each test that needs an installed game
 * calls Install, which gives it its own game, profile and docs folders. The tests cover zip and 7z
 * update packages, verified and FOMOD user mods, creation club requirements, quick-launch state,
 * the package cache, package loading and verification, and content removal. Two further classes
 * test the options form and the scroll panel without the fixture.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using SolmeDor;
using Xunit;

namespace SolmeDor.Tests;

/// <summary>A small package made by the mini self-test runner, with real 7z payload archives.</summary>
public sealed class MiniPackage
{
    public string Sandbox { get; }
    /// <summary>
    /// The runner writes the package under fixture and its external archives beside it; Install and
    /// most tests read from these two paths.
    /// </summary>
    public string Root => Path.Combine(Sandbox, "fixture");
    public string External => Path.Combine(Sandbox, "ExternalArchives");

    /// <summary>The mini runner's own report on the run that made the package.</summary>
    public SelfTestReport Report { get; }

    /// <summary>
    /// The run is not asserted here. Its report is checked by EngineTests, which shares this
    /// collection and this instance.
    /// </summary>
    public MiniPackage()
    {
        Sandbox = EngineTests.Sandbox("mini-fixture");
        Report = SelfTestRunner.RunMiniAsync(EngineTests.AppRoot, Sandbox).GetAwaiter().GetResult();
    }

    /// <summary>A fresh game folder with the mini package installed.</summary>
    public (InstallEngine Engine, PackageContext Context, string Game, string Profile, string Docs) Install()
    {
        // Each call makes a new run folder, so tests never share an installed game.
        var run = Path.Combine(Sandbox, "run-" + Guid.NewGuid().ToString("N"));
        string game = Path.Combine(run, "game"), profile = Path.Combine(run, "profile"), docs = Path.Combine(run, "docs");
        Directory.CreateDirectory(Path.Combine(game, "Data")); Directory.CreateDirectory(profile); Directory.CreateDirectory(docs);
        File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "stand-in");
        File.WriteAllText(Path.Combine(game, "skse64_loader.exe"), "stand-in");
        foreach (var plugin in new[] { "Skyrim.esm", "Patch.esp" }) File.WriteAllText(Path.Combine(game, "Data", plugin), "stand-in");
        var context = PackageContext.Load(Root);
        var engine = new InstallEngine(context);
        // Installs the components core and off, with external sources taken from the sandbox. The
        // assertion message lists the Missing entries, then the Changed ones.
        var result = engine.InstallAsync(game, External, ["core", "off"], profile, docs, true).GetAwaiter().GetResult();
        Assert.True(result.Success, string.Join("; ", result.Missing.Concat(result.Changed)));
        return (engine, context, game, profile, docs);
    }
}

/// <summary>
/// Binds MiniPackage to the mini collection. Every class marked [Collection("mini")] gets the same
/// instance, and xUnit does not run tests of one collection in parallel.
/// </summary>
[CollectionDefinition("mini")]
public class MiniCollection : ICollectionFixture<MiniPackage>
{
}

[Collection("mini")]
public class JobTests
{
    private readonly MiniPackage package;
    public JobTests(MiniPackage package) => this.package = package;

    [Fact]
    public void Verified_user_mod_imports_disables_enables_and_rolls_back()
    {
        // The runner returns a single bool, so its own internal checks decide the outcome.
        Assert.True(VerifiedStreamSelfTestRunner.Run(package.Root, EngineTests.Sandbox("verified-stream")));
    }

    [Fact]
    public async Task Official_update_places_files_merges_plugin_and_records_version()
    {
        var (engine, context, game, profile, docs) = package.Install();
        // The zip is written beside this run's game folder, so it belongs to this install alone.
        var zip = Path.Combine(Path.GetDirectoryName(game)!, "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Each entry is written as UTF-8 without a byte-order mark.
            void Entry(string name, string text) { using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
            // The manifest lists no files or placements; the assertions below check what the
            // installer does with the archive's Data entries alone.
            Entry("solrotor-update.json", JsonSerializer.Serialize(new UpdatePackageManifest { FormatVersion = 1, PackageId = "mini", Version = "1.1-test" }, JsonSupport.Options));
            Entry("Data/update.txt", "updated");
            Entry("Data/Update.esp", "plugin");
        }
        // Arguments are passed in the order game, docs, profile, package.
        var result = await new UpdatePackageInstaller(context, engine).InstallAsync(game, docs, profile, zip);
        Assert.True(result.Success, string.Join("; ", result.Messages));
        Assert.Equal("updated", File.ReadAllText(Path.Combine(game, "Data", "update.txt")));
        // The leading '*' shows the plugin was added to plugins.txt as enabled.
        Assert.Contains("*Update.esp", File.ReadAllLines(Path.Combine(profile, "plugins.txt")));
        var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options)!;
        Assert.Contains("1.1-test", state.InstalledUpdates);
        Assert.True((await engine.VerifyAsync(game, docs, profile)).Success);
    }

    [Fact]
    public async Task Seven_zip_update_lands_plain_paths_in_Data_records_conditional_files_and_restores_originals_on_failure()
    {
        // The hash of a.txt as the mini package installs it. It serves as the release file's
        // expected current content and as the content expected after the failed update.
        var miniA = PackageContext.Load(package.Root).Files.Single(f => f.RelativePath == "a.txt").Sha256;
        // Builds a file definition whose size and hash match the text's UTF-8 bytes; "plain" gives
        // Size 5.
        static UpdateFileDefinition File1(string relative, string text) => new() { RelativePath = relative, Size = Encoding.UTF8.GetByteCount(text), Sha256 = EngineTests.Sha(text) };
        // Each call installs a fresh game, writes the entries and manifest into update-source,
        // packs them into update.7z and installs that. An exception from the install, or from the
        // Success assertion, is returned rather than thrown, so each case can assert on it.
        async Task<(string Game, InstallEngine Engine, Exception? Error)> Update(UpdatePackageManifest manifest, params (string Entry, string Text)[] entries)
        {
            var (engine, context, game, profile, docs) = package.Install();
            var source = Path.Combine(Path.GetDirectoryName(game)!, "update-source");
            foreach (var (entry, text) in entries) { var path = Path.Combine(source, entry); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
            File.WriteAllText(Path.Combine(source, "solrotor-update.json"), JsonSerializer.Serialize(manifest, JsonSupport.Options));
            var archive = Path.Combine(Path.GetDirectoryName(game)!, "update.7z");
            // The archive lists the given entry names followed by the manifest.
            new SevenZipService(context.SevenZipPath).Create(archive, source, [.. entries.Select(e => e.Entry), "solrotor-update.json"]);
            try { Assert.True((await new UpdatePackageInstaller(context, engine).InstallAsync(game, docs, profile, archive)).Success); return (game, engine, null); }
            catch (Exception ex) { return (game, engine, ex); }
        }

        // An entry stored without its Data prefix is routed to Data, so it must not be unpacked as it is into the game root.
        var (game, _, error) = await Update(new UpdatePackageManifest { FormatVersion = 2, PackageId = "mini", Version = "1.1-plain", Files = [File1("textures\\plain.dds", "plain")] }, ("textures/plain.dds", "plain"));
        Assert.Null(error);
        // The manifest path uses a backslash and the archive entry uses a slash, and neither
        // starts with Data; the file still ends up under game/Data/textures.
        Assert.Equal("plain", File.ReadAllText(Path.Combine(game, "Data", "textures", "plain.dds")));
        Assert.False(Directory.Exists(Path.Combine(game, "textures")));

        // A release's conditional file is stored again from the archive after a direct install.
        var release = File1("a.txt", "release-a");
        // The required current hash equals the installed a.txt, so the condition holds and the
        // release file is applied.
        release.MatchCurrentSha256 = miniA;
        (game, var engine, error) = await Update(new UpdatePackageManifest { FormatVersion = 8, PackageId = "mini", Version = "1.1-release", ResultPackVersion = "1.1", Files = [release] }, ("Data/a.txt", "release-a"));
        Assert.Null(error);
        var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options)!;
        // Exactly one release file, a.txt, is recorded, and the pack version becomes the
        // manifest's ResultPackVersion, 1.1.
        Assert.Equal(["a.txt"], state.ReleaseFiles.Select(f => f.RelativePath));
        Assert.Equal("1.1", state.PackVersion);

        // A plugin anchor that is missing fails after the replaced file went to the cache, before 7-Zip runs.
        (game, _, error) = await Update(new UpdatePackageManifest { FormatVersion = 2, PackageId = "mini", Version = "1.1-broken", Files = [File1("a.txt", "new-a"), File1("New.esp", "plugin")], PluginPlacements = [new UpdatePluginPlacement { Name = "New.esp", InsertAfter = "Missing.esp" }] }, ("Data/a.txt", "new-a"), ("Data/New.esp", "plugin"));
        // The missing InsertAfter anchor surfaces as InvalidDataException, which the Update helper
        // caught.
        Assert.IsType<InvalidDataException>(error);
        // a.txt still hashes to the mini original, so the file replaced before the failure was put
        // back.
        Assert.True(Hashing.Matches(Path.Combine(game, "Data", "a.txt"), miniA));
    }

    [Fact]
    public void Verified_archive_with_its_files_at_the_top_level_streams_them()
    {
        // Only the context, game and profile of a fresh install are used.
        var (_, context, game, profile, _) = package.Install();
        var source = Path.Combine(Path.GetDirectoryName(game)!, "flora-source");
        Directory.CreateDirectory(Path.Combine(source, "textures"));
        File.WriteAllText(Path.Combine(source, "textures", "top.dds"), "top");
        // The manifest lists textures/top.dds with size 3 and the hash taken from the written file
        // itself.
        File.WriteAllText(Path.Combine(source, "SOLROTOR-FLORA-1.1-MANIFEST.json"), JsonSerializer.Serialize(new { version = 1, entries = new[] { new { relativePath = "textures/top.dds", size = 3, sha256 = Hashing.Sha256(Path.Combine(source, "textures", "top.dds")) } } }));
        var archivePath = Path.Combine(Path.GetDirectoryName(game)!, "flora.7z");
        // Both the texture and the manifest sit at the archive's top level, with no Data folder
        // above them.
        new SevenZipService(context.SevenZipPath).Create(archivePath, source, "textures/top.dds", "SOLROTOR-FLORA-1.1-MANIFEST.json");
        using var archive = new ModArchive(archivePath, context.SevenZipPath, Path.GetDirectoryName(game));
        // The nested Single calls require exactly one data root and exactly one streamed file.
        var input = Assert.Single(archive.PlainFilesVerifiedStream(Assert.Single(archive.DataRoots()), new UserModStore(context, game, profile)));
        Assert.Equal("textures/top.dds", input.RelativePath);
    }

    [Fact]
    public void Creation_club_file_whose_path_names_one_of_its_any_modules_needs_only_that_module()
    {
        var context = PackageContext.Load(package.Root);
        // Adds five creation club requirements, Data\ccEEJSSE001-Module.esl through
        // Data\ccEEJSSE005-Module.esl; the payload path below contains ccEEJSSE002 as a folder
        // name.
        for (int n = 1; n <= 5; n++) context.Package.Game.RequiredOfficialFiles.Add(new OfficialFileRequirement { Kind = "creation-club", RelativePath = $"Data\\ccEEJSSE00{n}-Module.esl" });
        var requirement = CreationClubService.RequirementFor(context, new PayloadFileRecord { RelativePath = "textures\\ccEEJSSE002\\basket.dds", Source = "Broken Baskets CC Textures" });
        // Having only module 002 satisfies the requirement and having only 001 does not, so the
        // name in the path narrows it to that one module.
        Assert.True(requirement.IsSatisfied(CreationClubService.Simulate(context, ["ccEEJSSE002-Module.esl"])));
        Assert.False(requirement.IsSatisfied(CreationClubService.Simulate(context, ["ccEEJSSE001-Module.esl"])));
    }

    [Fact]
    public void Quick_launch_accepts_a_stored_game_root_with_a_trailing_separator()
    {
        var (engine, _, game, _, _) = package.Install();
        var statePath = engine.StatePath(game);
        var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath), JsonSupport.Options)!;
        // Rewrites the stored root with a trailing separator, so it differs from game only by the
        // final '\' or '/'.
        state.GameRoot = game + Path.DirectorySeparatorChar;
        File.WriteAllText(statePath, JsonSerializer.Serialize(state, JsonSupport.Options));
        var links = Path.Combine(Path.GetDirectoryName(game)!, "links");
        // Shortcut creation after the state check needs COM, which Mono lacks; only the state check is judged here.
        try { QuickLaunchService.RegisterVerifiedInstallation(statePath, game, state.PackId, state.BuildId, typeof(PackageContext).Assembly.Location, links, links, Path.Combine(links, "launcher-state.json")); }
        catch (Exception ex) { Assert.IsNotType<InvalidDataException>(ex); }
        // Any exception except InvalidDataException is tolerated above; the state file must now
        // hold the root without the trailing separator.
        Assert.Equal(game, JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath), JsonSupport.Options)!.GameRoot);
    }

    [Fact]
    public async Task Cache_holds_installed_archives_until_cleared()
    {
        // The shared package's cache already holds files after the fixture run.
        var cache = new PackageCacheService(PackageContext.Load(package.Root));
        Assert.True(cache.GetUsage().FileCount > 0);
        // Clearing is done on a copy of the package, so the shared fixture keeps its cache for the
        // other tests.
        var copy = Path.Combine(EngineTests.Sandbox("cache"), "fixture");
        foreach (var file in Directory.EnumerateFiles(package.Root, "*", SearchOption.AllDirectories))
        {
            // The Substring drops the root and one separator, leaving the path relative to the
            // package root.
            var target = Path.Combine(copy, file.Substring(package.Root.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target);
        }
        var copied = new PackageCacheService(PackageContext.Load(copy));
        Assert.True((await copied.ClearAsync()).Success);
        Assert.Equal((0, 0L), copied.GetUsage());
        Assert.False(Directory.Exists(Path.Combine(copy, "cache")));
    }

    [Fact]
    public void Package_load_refuses_missing_and_malformed_manifests()
    {
        // A root with an empty manifests folder and no package.json must be refused.
        var root = EngineTests.Sandbox("bad-package");
        Directory.CreateDirectory(Path.Combine(root, "manifests"));
        Assert.Throws<InvalidDataException>(() => PackageContext.Load(root));
        // package.json plus these four manifests are enough to load, and the options page list
        // then comes back empty.
        File.Copy(Path.Combine(package.Root, "package.json"), Path.Combine(root, "package.json"));
        foreach (var name in new[] { "files.json", "plugin-plans.json", "external-requirements.json", "reset-actions.json" })
            File.Copy(Path.Combine(package.Root, "manifests", name), Path.Combine(root, "manifests", name));
        var loaded = PackageContext.Load(root);
        Assert.Empty(loaded.UserOptions.Pages);
        // A package file path that climbs out of the root is refused.
        Assert.Throws<InvalidDataException>(() => loaded.ResolvePackageFile("../outside.7z"));
        // Truncated JSON in files.json must fail with an error whose message names that file.
        File.WriteAllText(Path.Combine(root, "manifests", "files.json"), "[{\"relativePath\":");
        var error = Assert.Throws<InvalidDataException>(() => PackageContext.Load(root));
        Assert.Contains("files.json", error.Message);
    }

    [Fact]
    public void Package_verification_reports_a_changed_archive_hash()
    {
        var context = PackageContext.Load(package.Root);
        // The mini fixture's "off" choice installs nothing, so it is declared payload-free here.
        context.Package.Components.Single(c => c.Id == "off").RequiresPayload = false;
        Assert.True(InstallEngine.VerifyPackage(context, true).Success);
        // Changing the first archive's recorded hash must make verification fail with a Changed
        // message naming that archive's file.
        context.Package.Archives[0].Sha256 = new string('0', 64);
        var result = InstallEngine.VerifyPackage(context, true);
        Assert.False(result.Success);
        Assert.Contains(result.Changed, message => message.Contains(context.Package.Archives[0].File));
    }

    [Fact]
    public async Task Installed_content_is_found_by_its_source_and_removed()
    {
        var (engine, context, game, profile, docs) = package.Install();
        // Gives every file from archive mini the source text that the searches below look for.
        foreach (var file in context.Files.Where(f => f.ArchiveId == "mini")) file.Source = "Mini Core Mod";
        var service = new InstalledContentRemovalService(context, engine);
        // The two-letter query Mi is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => service.Search(game, "Mi"));
        // Search matches part of the source regardless of case: "core mod" finds "Mini Core Mod"
        // as a single group.
        var group = Assert.Single(service.Search(game, "core mod"));
        Assert.Contains(group.Files, file => file.RelativePath.Replace('\\', '/') == "nested/b.txt");
        var result = await service.RemoveForTestAsync(game, docs, profile, [group]);
        Assert.True(result.Success, string.Join("; ", result.Messages));
        // After removal, a.txt is gone from Data and a second search finds nothing.
        Assert.False(File.Exists(Path.Combine(game, "Data", "a.txt")));
        Assert.Empty(service.Search(game, "core mod"));
    }

    [Fact]
    public void Fomod_choice_installs_the_chosen_variant_and_restores_saved_answers()
    {
        var (_, context, game, profile, _) = package.Install();
        var source = Path.Combine(Path.GetDirectoryName(game)!, "fomod-source");
        void Write(string relative, string text) { var path = Path.Combine(source, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
        // One step holds one select-exactly-one group. Option A is typed Recommended and B
        // Optional, and both write textures/variant.txt from different sources.
        Write("fomod/ModuleConfig.xml", """
            <config><moduleName>Variant Mod</moduleName><installSteps order="Explicit"><installStep name="Body">
            <optionalFileGroups order="Explicit"><group name="Variant" type="SelectExactlyOne"><plugins order="Explicit">
            <plugin name="A"><description>a</description><files><file source="a/variant.txt" destination="textures/variant.txt"/></files><typeDescriptor><type name="Recommended"/></typeDescriptor></plugin>
            <plugin name="B"><description>b</description><files><file source="b/variant.txt" destination="textures/variant.txt"/></files><typeDescriptor><type name="Optional"/></typeDescriptor></plugin>
            </plugins></group></optionalFileGroups></installStep></installSteps></config>
            """);
        Write("a/variant.txt", "A"); Write("b/variant.txt", "B");
        var archivePath = Path.Combine(Path.GetDirectoryName(game)!, "variant-mod.7z");
        new SevenZipService(context.SevenZipPath).Create(archivePath, source, "fomod/ModuleConfig.xml", "a/variant.txt", "b/variant.txt");
        using var archive = new ModArchive(archivePath, context.SevenZipPath, Path.GetDirectoryName(game));
        var document = new FomodDocument(archive, Assert.Single(archive.Installers));
        var session = new FomodSession(document, new FomodEnvironment(game, profile));
        var group = document.Steps[0].Groups[0];
        // A new session preselects A, the Recommended option.
        Assert.Equal([group.Options[0].Id], session.Selected);
        // Choosing B replaces A, because the group allows exactly one.
        session.Choose(group, group.Options[1], true);
        Assert.Equal([group.Options[1].Id], session.Selected);
        Assert.True(session.StepValid(document.Steps[0]));

        var store = new UserModStore(context, game, profile);
        // The plan carries the installer's config hash and the selected option ids, which the
        // restore below reads back.
        var plan = store.Analyze(document.Name, document.Identity, archive.Fingerprint, document.ResolveFiles(session), "Separate", null, document.ConfigHash, session.Selected);
        Assert.True(store.Apply(plan, 0).Success);
        // Variant B's content is the one installed.
        Assert.Equal("B", File.ReadAllText(Path.Combine(game, "Data", "textures", "variant.txt")));

        // A second store instance reads the registry, so the check does not rely on the first
        // store's in-memory state.
        var saved = new UserModStore(context, game, profile).Registry.Mods.Single();
        var restored = new FomodSession(document, new FomodEnvironment(game, profile));
        // Restoring with the saved config hash and selections turns the default A back into B.
        restored.Restore(saved.ConfigHash, saved.FomodSelections);
        Assert.Equal([group.Options[1].Id], restored.Selected);
    }
}

public class ConfigurationFormTests
{
    [Fact]
    public void Restored_choices_of_a_shown_conditional_group_survive_building_the_form_before_it_is_shown()
    {
        // Loads the application's own package and makes gameplay-path shown only when look-a is
        // chosen.
        var context = PackageContext.Load(EngineTests.AppRoot);
        context.UserOptions.Pages.SelectMany(p => p.EffectiveGroups()).Single(g => g.Id == "gameplay-path").EnabledWhenChoiceId = "look-a";
        var game = EngineTests.Sandbox("configuration");
        // The saved state picks look-a, which shows the conditional group, and picks mage within
        // gameplay-path.
        var state = new InstallState
        {
            PackId = context.Package.PackId, GameRoot = game, SelectedComponents = ["look-a", "path-mage"],
            Selection = new InstallSelection { SingleChoices = { ["look"] = "look-a" }, MultipleChoices = { ["gameplay-path"] = ["mage"] }, ComponentIds = ["look-a", "path-mage"] }
        };
        // The state file goes under the game folder at .solrotor-client/state/install-state.json,
        // and the form is constructed with that folder.
        Directory.CreateDirectory(Path.Combine(game, ".solrotor-client", "state"));
        File.WriteAllText(Path.Combine(game, ".solrotor-client", "state", "install-state.json"), JsonSerializer.Serialize(state, JsonSupport.Options));
        using var form = new InstallOptionsForm(context, game);
        Assert.Equal(["mage"], form.GameplayChoicesForTest);
    }
}

public class ScrollPanelTests
{
    [Fact]
    public void A_wheel_delta_under_one_notch_still_scrolls()
    {
        // A 400 by 300 panel with 2000-pixel-tall content, so there is room to scroll.
        using var panel = new ThemedScrollPanel { Size = new System.Drawing.Size(400, 300) };
        panel.Content.Controls.Add(new Panel { Size = new System.Drawing.Size(300, 2000) });
        // Reflection reaches the private viewport field and the protected OnMouseWheel, then sends
        // a delta of -40, a third of the usual 120 per notch.
        var viewport = (Control)typeof(ThemedScrollPanel).GetField("viewport", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(panel)!;
        typeof(Control).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(viewport, [new HandledMouseEventArgs(MouseButtons.None, 0, 0, 0, -40)]);
        // An offset of 23 rather than 0 shows that a partial notch still moves the view.
        Assert.Equal(23, panel.ScrollOffset);
    }
}
