/*
 * These tests run the package self-test runners against the shared MiniPackage fixture from the
 * "mini" collection and require each report to pass. If a report fails, the assertion message
 * joins the name and detail of each failing check. The constructor fills the package's
 * ExternalArchives folder once, and every test reuses it.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SolmeDor;
using Xunit;

namespace SolmeDor.Tests;

[Collection("mini")]
public class RunnerTests
{
    private readonly MiniPackage package;

    public RunnerTests(MiniPackage package)
    {
        this.package = package;
        // The runners take external sources from ExternalArchives beside the package.
        var external = Path.Combine(package.Root, "ExternalArchives");
        // The lock covers both the existence check and the copy, so only one test instance creates
        // and fills the folder. Later instances see that the folder exists and skip the copy.
        lock (package)
            if (!Directory.Exists(external))
            {
                Directory.CreateDirectory(external);
                foreach (var file in Directory.EnumerateFiles(package.External)) File.Copy(file, Path.Combine(external, Path.GetFileName(file)));
            }
    }

    private static string Zip(string folder, params (string Name, string Text)[] entries)
    {
        // A GUID in the file name lets repeated runs write into the same folder without
        // overwriting earlier archives.
        var path = Path.Combine(folder, "update-" + Guid.NewGuid().ToString("N") + ".zip");
        Directory.CreateDirectory(folder);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // No byte-order mark is written, so each entry's bytes equal its text, and the sizes and
        // hashes in the manifest match.
        foreach (var (name, text) in entries) { using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
        return path;
    }

    [Fact]
    public void Update_package_runner_checks_what_the_manifest_promises()
    {
        var runs = EngineTests.Sandbox("update-runs");
        // The sha parameter sets only fix.txt's hash. Its size of 5 matches "fixed", and Fix.esp's
        // size of 6 matches "plugin". The manifest also asks for Fix.esp to be placed after
        // Skyrim.esm.
        string Manifest(string sha) => JsonSerializer.Serialize(new UpdatePackageManifest
        {
            FormatVersion = 1, PackageId = "mini", Version = "1.2-test",
            Files = [new UpdateFileDefinition { TargetRoot = "Data", RelativePath = "fix.txt", Size = 5, Sha256 = sha },
                new UpdateFileDefinition { TargetRoot = "Data", RelativePath = "Fix.esp", Size = 6, Sha256 = EngineTests.Sha("plugin") }],
            PluginPlacements = [new UpdatePluginPlacement { Name = "Fix.esp", InsertAfter = "Skyrim.esm" }]
        }, JsonSupport.Options);
        var good = Zip(runs, ("solrotor-update.json", Manifest(EngineTests.Sha("fixed"))), ("Data/fix.txt", "fixed"), ("Data/Fix.esp", "plugin"));
        var report = UpdatePackageSelfTestRunner.Run(package.Root, good, runs);
        Assert.True(report.Success, string.Join("; ", report.Tests.Where(t => !t.Passed).Select(t => t.Name + " " + t.Detail)));
    }

    [Fact]
    public void Plugin_profile_runner_writes_plan_order_and_reports_drift()
    {
        var report = PluginProfileSelfTestRunner.Run(package.Root, EngineTests.Sandbox("plugin-runs"));
        Assert.True(report.Success, string.Join("; ", report.Tests.Where(t => !t.Passed).Select(t => t.Name + " " + t.Detail)));
    }

    [Fact]
    public void Adaptive_amulet_runner_lands_every_file_under_Data()
    {
        // This runner takes only the package root, with no separate output folder.
        var report = AdaptiveAmuletSelfTestRunner.Run(package.Root);
        Assert.True(report.Success, string.Join("; ", report.Tests.Where(t => !t.Passed).Select(t => t.Name + " " + t.Detail)));
    }
}
