using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SolmeDor;
using Xunit;

namespace SolmeDor.Tests;

/// <summary>A small package made by the mini self-test runner, with real 7z payload archives.</summary>
public sealed class MiniPackage
{
    public string Sandbox { get; }
    public string Root => Path.Combine(Sandbox, "fixture");
    public string External => Path.Combine(Sandbox, "ExternalArchives");

    public MiniPackage()
    {
        Sandbox = EngineTests.Sandbox("mini-fixture");
        SelfTestRunner.RunMiniAsync(EngineTests.AppRoot, Sandbox).GetAwaiter().GetResult();
    }

    /// <summary>A fresh game folder with the mini package installed.</summary>
    public (InstallEngine Engine, PackageContext Context, string Game, string Profile, string Docs) Install()
    {
        var run = Path.Combine(Sandbox, "run-" + Guid.NewGuid().ToString("N"));
        string game = Path.Combine(run, "game"), profile = Path.Combine(run, "profile"), docs = Path.Combine(run, "docs");
        Directory.CreateDirectory(Path.Combine(game, "Data")); Directory.CreateDirectory(profile); Directory.CreateDirectory(docs);
        File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "stand-in");
        File.WriteAllText(Path.Combine(game, "skse64_loader.exe"), "stand-in");
        foreach (var plugin in new[] { "Skyrim.esm", "Patch.esp" }) File.WriteAllText(Path.Combine(game, "Data", plugin), "stand-in");
        var context = PackageContext.Load(Root);
        var engine = new InstallEngine(context);
        var result = engine.InstallAsync(game, External, ["core", "off"], profile, docs, true).GetAwaiter().GetResult();
        Assert.True(result.Success, string.Join("; ", result.Missing.Concat(result.Changed)));
        return (engine, context, game, profile, docs);
    }
}

public class JobTests : IClassFixture<MiniPackage>
{
    private readonly MiniPackage package;
    public JobTests(MiniPackage package) => this.package = package;

    [Fact]
    public void Verified_user_mod_imports_disables_enables_and_rolls_back()
    {
        Assert.True(VerifiedStreamSelfTestRunner.Run(package.Root, EngineTests.Sandbox("verified-stream")));
    }

    [Fact]
    public async Task Official_update_places_files_merges_plugin_and_records_version()
    {
        var (engine, context, game, profile, docs) = package.Install();
        var zip = Path.Combine(Path.GetDirectoryName(game)!, "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            void Entry(string name, string text) { using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
            Entry("solrotor-update.json", JsonSerializer.Serialize(new UpdatePackageManifest { FormatVersion = 1, PackageId = "mini", Version = "1.1-test" }, JsonSupport.Options));
            Entry("Data/update.txt", "updated");
            Entry("Data/Update.esp", "plugin");
        }
        var result = await new UpdatePackageInstaller(context, engine).InstallAsync(game, docs, profile, zip);
        Assert.True(result.Success, string.Join("; ", result.Messages));
        Assert.Equal("updated", File.ReadAllText(Path.Combine(game, "Data", "update.txt")));
        Assert.Contains("*Update.esp", File.ReadAllLines(Path.Combine(profile, "plugins.txt")));
        var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options)!;
        Assert.Contains("1.1-test", state.InstalledUpdates);
        Assert.True((await engine.VerifyAsync(game, docs, profile)).Success);
    }

    [Fact]
    public async Task Cache_holds_installed_archives_until_cleared()
    {
        var cache = new PackageCacheService(PackageContext.Load(package.Root));
        Assert.True(cache.GetUsage().FileCount > 0);
        var copy = Path.Combine(EngineTests.Sandbox("cache"), "fixture");
        foreach (var file in Directory.EnumerateFiles(package.Root, "*", SearchOption.AllDirectories))
        {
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
        var root = EngineTests.Sandbox("bad-package");
        Directory.CreateDirectory(Path.Combine(root, "manifests"));
        Assert.Throws<InvalidDataException>(() => PackageContext.Load(root));
        File.Copy(Path.Combine(package.Root, "package.json"), Path.Combine(root, "package.json"));
        foreach (var name in new[] { "files.json", "plugin-plans.json", "external-requirements.json", "reset-actions.json" })
            File.Copy(Path.Combine(package.Root, "manifests", name), Path.Combine(root, "manifests", name));
        var loaded = PackageContext.Load(root);
        Assert.Empty(loaded.UserOptions.Pages);
        Assert.Throws<InvalidDataException>(() => loaded.ResolvePackageFile("../outside.7z"));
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
        context.Package.Archives[0].Sha256 = new string('0', 64);
        var result = InstallEngine.VerifyPackage(context, true);
        Assert.False(result.Success);
        Assert.Contains(result.Changed, message => message.Contains(context.Package.Archives[0].File));
    }
}
