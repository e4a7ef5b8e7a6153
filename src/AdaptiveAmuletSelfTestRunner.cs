/*
 * Builds a throwaway installed fixture, writes a three-entry zip next to its game folder, runs the
 * real installer on it and records each placement check as a named case in a SelfTestReport. The
 * game root is listed before the install so the last check can compare against that listing. Any
 * exception becomes one failed case, and the report still gets its completion time and verdict.
 */
using System.IO.Compression;
using System.Text;

namespace SolmeDor;

/// <summary>
/// Proves the path of an ordinary mod archive: a zip with a document at its root, a loose meshes
/// folder and a Data-prefixed texture installs through UpdatePackageInstaller with every file under
/// Data and nothing at the game root.
/// </summary>
public static class AdaptiveAmuletSelfTestRunner
{
    private const string Document = "Solrotor_CBBE_Adaptive_Amulets_QA_RU.txt";

    public static SelfTestReport Run(string appRoot)
    {
        var report = new SelfTestReport { Kind = "adaptive-amulet", StartedAt = DateTimeOffset.UtcNow };
        void Add(string name, bool passed, string detail = "") => report.Tests.Add(new TestCaseResult { Name = name, Passed = passed, Detail = detail });
        try
        {
            var run = InstalledFixture.Create(appRoot, Path.Combine(appRoot, "self-test", "adaptive-amulet-runs"), "amulet");
            // The zip goes in the game folder's parent, so it can never show up as a new entry at
            // the game root.
            var zip = Path.Combine(Path.GetDirectoryName(run.Game)!, "adaptive-amulets.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var (name, text) in new[] { (Document, "ROOT DOCUMENT"), ("meshes/armor/amulet.nif", "ROOT MESH"), ("Data/textures/amulet.dds", "DATA PREFIX TEXTURE") })
                {
                    // UTF8Encoding(false) writes no byte-order mark, so each entry holds only the
                    // bytes of its marker text.
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
                    writer.Write(text);
                }
            }
            // The set ignores case, matching how Windows compares paths.
            var rootBefore = Directory.EnumerateFileSystemEntries(run.Game).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var result = new UpdatePackageInstaller(run.Context, run.Engine).InstallAsync(run.Game, run.Documents, run.Profile, zip).GetAwaiter().GetResult();
            Add("ordinary mod archive installed", result.Success, string.Join("; ", result.Missing.Concat(result.Changed)));
            string Data(params string[] parts) => Path.Combine(new[] { run.Game, "Data" }.Concat(parts).ToArray());
            Add("root document lands in Data", File.Exists(Data(Document)) && File.ReadAllText(Data(Document)) == "ROOT DOCUMENT");
            Add("loose meshes folder lands in Data", File.Exists(Data("meshes", "armor", "amulet.nif")) && File.ReadAllText(Data("meshes", "armor", "amulet.nif")) == "ROOT MESH");
            // The "Data/" prefix of the texture entry must be absorbed, not nested, so
            // Data\textures exists and Data\Data does not.
            Add("Data prefix is not doubled", File.Exists(Data("textures", "amulet.dds")) && !Directory.Exists(Data("Data")));
            // Passes only when every current entry was already there before the install; entries
            // that were removed do not fail it.
            Add("nothing new at the game root", Directory.EnumerateFileSystemEntries(run.Game).All(rootBefore.Contains));
        }
        catch (Exception ex) { Add("adaptive amulet self-test execution", false, ex.ToString()); }
        report.CompletedAt = DateTimeOffset.UtcNow;
        // An empty test list counts as a failure, so a run that recorded nothing never reports
        // success.
        report.Success = report.Tests.Count > 0 && report.Tests.All(t => t.Passed);
        return report;
    }
}
