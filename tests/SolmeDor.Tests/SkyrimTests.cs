using System.Text.Json;
using SolmeDor;
using Xunit;

namespace SolmeDor.Tests;

[Collection("mini")]
public class SkyrimTests
{
    private readonly MiniPackage package;
    public SkyrimTests(MiniPackage package) => this.package = package;

    [Fact]
    public void Integrity_is_green_on_a_matching_folder_and_flags_a_changed_critical_file_and_a_plain_special_edition()
    {
        var game = Path.Combine(EngineTests.Sandbox("integrity"), "game");
        Directory.CreateDirectory(Path.Combine(game, "Data"));
        File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "stand-in runtime");
        File.WriteAllText(Path.Combine(game, "Data", "Skyrim.esm"), "stand-in master");
        var manifest = new SkyrimCompatibilityManifest
        {
            Id = "stand-in-" + Guid.NewGuid().ToString("N"), ExpectedRuntimeVersion = "",
            ExecutableSha256 = Hashing.Sha256(Path.Combine(game, "SkyrimSE.exe")), ExecutableSize = 16,
            CriticalFiles = [new SkyrimCompatibilityFileRule { RelativePath = "Data\\Skyrim.esm", Role = "master", ExpectedSize = 15, Sha256 = Hashing.Sha256(Path.Combine(game, "Data", "Skyrim.esm")) }],
            EditionDetection = { SpecialEditionMarkers = ["Data\\SpecialEdition.marker"] },
            ManagedSettings = new SkyrimManagedSettingsRules { InspectedFiles = [] }
        };
        // A GUID in the Id gives each run its own manifest file inside the shared package.
        var relative = "manifests/" + manifest.Id + ".json";
        File.WriteAllText(Path.Combine(package.Root, relative), JsonSerializer.Serialize(manifest, JsonSupport.Options));
        var context = PackageContext.Load(package.Root);
        // The loaded context is pointed at the new manifest, without changing package files.
        context.Package.Manifests.SkyrimCompatibility = relative;
        var service = new SkyrimIntegrityService(context);

        var clean = service.Check(game, force: true);
        Assert.Equal(SkyrimIntegrityStatus.Green, clean.Status);

        // "changed master!" is also 15 characters, so only the hash differs from the manifest. The
        // master's state becomes "mismatch".
        File.WriteAllText(Path.Combine(game, "Data", "Skyrim.esm"), "changed master!");
        // force: false is used here, yet FromCache is expected to be false, because the change to
        // the file must stop a cached result from being reused.
        var changed = service.Check(game, force: false);
        Assert.False(changed.FromCache);
        Assert.Equal(SkyrimIntegrityStatus.Yellow, changed.Status);
        Assert.True(changed.CanInstall && changed.MixedInstallationDetected);
        Assert.Equal("mismatch", changed.Files.Single(f => f.Category == "master").State);

        // Adding the special-edition marker makes the result red and blocks installation.
        File.WriteAllText(Path.Combine(game, "Data", "SpecialEdition.marker"), "se");
        var plain = service.Check(game, force: true);
        Assert.Equal(SkyrimIntegrityStatus.Red, plain.Status);
        Assert.False(plain.CanInstall);
    }

    [Fact]
    public void Managed_settings_are_repaired_in_place_and_bypassed_launches_are_told_apart()
    {
        var root = EngineTests.Sandbox("settings");
        string game = Path.Combine(root, "game"), docs = Path.Combine(root, "docs"), state = Path.Combine(root, "launch-state.json");
        Directory.CreateDirectory(game); Directory.CreateDirectory(docs);
        // The file sets sLanguage to ENGLISH and also holds a key that no rule manages.
        File.WriteAllText(Path.Combine(docs, "Skyrim.ini"), "[General]\r\nsLanguage=ENGLISH\r\nsIntroSequence=keep\r\n");
        var rules = SkyrimManagedSettingsDefaults.Create();
        var diagnostics = new SkyrimSettingsDiagnosticsService(rules, docs, state);

        var broken = diagnostics.Check(game);
        Assert.False(broken.SettingsCorrect || broken.LocalizationCorrect || broken.FontConfigurationCorrect || broken.ResourceLoadingCorrect);
        Assert.True(broken.RepairAvailable);
        // The test expects an empty string from Repair.
        Assert.Equal("", diagnostics.Repair(game));
        var repaired = diagnostics.Check(game);
        Assert.True(repaired.SettingsCorrect && !repaired.SuspectedExternalLaunch && !repaired.ExternalLaunchDetected);
        // The repair must keep the unmanaged sIntroSequence value.
        Assert.Equal("keep", IniFiles.Read(Path.Combine(docs, "Skyrim.ini"), "General", "sIntroSequence"));
        // After the repair, docs must still hold only Skyrim.ini and no other file.
        Assert.Single(Directory.EnumerateFiles(docs));

        // Records a managed launch with process id 100 and captures the current settings into the
        // state file.
        SkyrimLaunchStateService.RecordManagedLaunch(game, 100, docs, rules, state);
        IniFiles.Merge(Path.Combine(docs, "Skyrim.ini"), new Dictionary<string, Dictionary<string, string>> { ["General"] = new() { ["sLanguage"] = "ENGLISH" } });
        var single = diagnostics.Check(game);
        // After a single change to the language, the settings are wrong but no external launch is
        // suspected.
        Assert.False(single.SettingsCorrect || single.SuspectedExternalLaunch);
        IniFiles.Merge(Path.Combine(docs, "Skyrim.ini"), new Dictionary<string, Dictionary<string, string>> { ["Archive"] = new() { ["bInvalidateOlderFiles"] = "0" } });
        // A second change, this time in the Archive section, makes the check suspect an external
        // launch.
        Assert.True(diagnostics.Check(game).SuspectedExternalLaunch);
        SkyrimLaunchStateService.RecordExternalLaunch(game, 4242, state);
        var external = diagnostics.Check(game);
        // Once an external launch with process id 4242 is recorded, the check reports it as
        // detected rather than only suspected.
        Assert.True(external.ExternalLaunchDetected && !external.SuspectedExternalLaunch);
        Assert.Equal("", diagnostics.Repair(game));
        // Running Repair clears the detected external launch.
        Assert.False(diagnostics.Check(game).ExternalLaunchDetected);
    }
}
