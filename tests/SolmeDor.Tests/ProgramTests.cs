/*
 * Each test starts the application's own non-public static Main through reflection and checks the
 * exit code it leaves in Environment.ExitCode, along with the JSON report it writes. Start resets
 * the process-wide exit code before and after each call, and the "program" collection keeps these
 * tests from running in parallel with one another, so one mode's exit code cannot leak into the
 * next assertion. The modes covered are package and manifest verification, the full sandbox
 * install, the clean-install check, the Skyrim integrity check and two update-package modes. The
 * two update-package tests build their zip archives on the spot.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using SolmeDor;
using Xunit;

namespace SolmeDor.Tests;

/// <summary>Command-line modes started through Program's own dispatch, on the stand-in package beside the build.</summary>
[Collection("program")]
public class ProgramTests
{
    /// <summary>
    /// Finds Program in the assembly that defines PackageContext, because Program is not public and
    /// Main is looked up with NonPublic | Static binding flags. Main is assumed to set
    /// Environment.ExitCode rather than return a value, so the code is read back after Invoke.
    /// </summary>
    private static int Start(params string[] args)
    {
        var main = typeof(PackageContext).Assembly.GetType("SolmeDor.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            // The exit code is cleared first so that a mode which never sets it reads as 0 rather
            // than as a value left by an earlier test.
            Environment.ExitCode = 0;
            main.Invoke(null, [args]);
            return Environment.ExitCode;
        }
        finally { Environment.ExitCode = 0; }
    }

    /// <summary>
    /// Every report file goes into the same "program" sandbox folder and is told apart only by its
    /// file name.
    /// </summary>
    private static string Report(string name) => Path.Combine(EngineTests.Sandbox("program"), name);

    [Fact]
    public void Package_and_manifest_verification_pass_on_the_stand_in_package()
    {
        var report = Report("verify-package.json");
        Assert.Equal(0, Start("--verify-package", report));
        Assert.Contains("\"success\": true", File.ReadAllText(report));
        Assert.Equal(0, Start("--verify-manifests", Report("verify-manifests.json")));
    }

    [Fact]
    public void Full_sandbox_mode_installs_verifies_and_repairs_the_stand_in_package()
    {
        var output = EngineTests.Sandbox("program-sandbox");
        // The second argument points the mode at the "sources" folder under the application root.
        Assert.Equal(0, Start("--full-sandbox-test", output, Path.Combine(EngineTests.AppRoot, "sources")));
        Assert.Contains("full repeated repair", File.ReadAllText(Path.Combine(output, "full-sandbox-report.json")));
    }

    [Fact]
    public void Clean_install_mode_reports_the_prefs_file_as_unchanged_even_when_the_runtime_is_refused()
    {
        var output = EngineTests.Sandbox("program-clean-install");
        // The prefs file sits under a folder with a non-ASCII name, and the marker file is placed
        // in the output root.
        Directory.CreateDirectory(Path.Combine(output, "Документы"));
        File.WriteAllText(Path.Combine(output, ".solrotor-clean-install-test"), "");
        File.WriteAllText(Path.Combine(output, "Документы", "SkyrimPrefs.ini"), "[Display]\n");
        // The test expects exit code 19 for this setup. The result file must still record that
        // SkyrimPrefs.ini is not changed.
        Assert.Equal(19, Start("--clean-install-test", EngineTests.AppRoot, output, Path.Combine(output, "selection.json")));
        Assert.Contains("\"changesSkyrimPrefs\": false", File.ReadAllText(Path.Combine(output, "clean-install-result.json")));
    }

    [Fact]
    public void Skyrim_integrity_check_reports_the_stand_in_game_and_exits_zero_unless_red()
    {
        var game = Path.Combine(EngineTests.Sandbox("program-game"), "game");
        Directory.CreateDirectory(Path.Combine(game, "Data"));
        File.Copy(Path.Combine(EngineTests.AppRoot, "sources", "skse64_loader.exe"), Path.Combine(game, "skse64_loader.exe"));
        // SkyrimSE.exe is given text content, while skse64_loader.exe is copied from the sources
        // folder.
        File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "not the stand-in runtime");
        var report = Report("integrity.json");
        // Exit code 0 is expected even though the report carries status 1.
        Assert.Equal(0, Start("--skyrim-integrity-check", game, report));
        Assert.Contains("\"status\": 1", File.ReadAllText(report));
    }

    [Fact]
    public void Update_package_mode_fails_with_twelve_when_the_manifest_hash_is_wrong()
    {
        var folder = EngineTests.Sandbox("program-update");
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, "hotfix.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Writing with UTF8Encoding(false) adds no byte-order mark, so the entry holds exactly
            // the five bytes of "fixed". That makes the manifest's size of 5 accurate.
            void Entry(string name, string text) { using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
            // The size of 5 matches the entry, but the sha256 is 64 '0' characters, which is not
            // the hash of "fixed". Only the hash check can fail, and the test expects exit code 12
            // for it.
            Entry("solrotor-update.json", "{\"formatVersion\":1,\"packageId\":\"solrotor-stand-in\",\"version\":\"3.1.1\",\"files\":[{\"targetRoot\":\"Data\",\"relativePath\":\"fix.txt\",\"size\":5,\"sha256\":\"" + new string('0', 64) + "\"}]}");
            Entry("Data/fix.txt", "fixed");
        }
        Assert.Equal(12, Start("--update-package-test", zip, Path.Combine(folder, "report.json")));
        // The report file must be written even when the run fails.
        Assert.True(File.Exists(Path.Combine(folder, "report.json")));
    }

    [Fact]
    public void Delete_update_mode_retires_an_obsolete_file_named_by_a_format_four_package()
    {
        var folder = EngineTests.Sandbox("program-delete");
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, "delete.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            void Entry(string name, string text) { using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
            // formatVersion 4 carries a deleteFiles list. The C# literal "meshes\\\\old.txt"
            // becomes "meshes\\old.txt" in the JSON text, which decodes to meshes\old.txt. The
            // expected hash of the file to delete is the SHA-256 of "obsolete".
            Entry("solrotor-update.json", "{\"formatVersion\":4,\"packageId\":\"solrotor-stand-in\",\"version\":\"3.1.0-delete\",\"files\":[{\"targetRoot\":\"Data\",\"relativePath\":\"fix.txt\",\"size\":5,\"sha256\":\"" + EngineTests.Sha("fixed")
                + "\"}],\"deleteFiles\":[{\"targetRoot\":\"Data\",\"relativePath\":\"meshes\\\\old.txt\",\"expectedSha256\":\"" + EngineTests.Sha("obsolete") + "\"}]}");
            Entry("Data/fix.txt", "fixed");
        }
        var report = Path.Combine(folder, "report.json");
        Assert.Equal(0, Start("--delete-update-test", zip, report));
        // The test passes only if the report contains the sentence about removing the obsolete
        // file.
        Assert.Contains("Obsolete file is removed", File.ReadAllText(report));
    }
}
