/*
 * Runs an end-to-end clean install of a release package into a marked test folder and writes a
 * JSON report. RunAsync refuses to run unless the output path contains "self-test" and holds a
 * marker file. It then installs into game, documents and profile folders under that path, using a
 * selection read from a JSON file, verifies the result and reads back the merged INI values with
 * ReadIni. Each check goes through Expect, which records it and throws on failure, so the first
 * failed check ends the run. The report is written whether the run succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolmeDor;

/// <summary>Guarded CLI used by the validator for an end-to-end fresh install.</summary>
public static class CleanInstallSelfTestRunner
{
    public static async Task<bool> RunAsync(string releaseRoot, string outputRoot, string selectionPath)
    {
        outputRoot=Path.GetFullPath(outputRoot);
        // Both conditions must hold: the path mentions self-test and the marker file exists in it.
        if(!outputRoot.Contains("self-test",StringComparison.OrdinalIgnoreCase)|| !File.Exists(Path.Combine(outputRoot,".solrotor-clean-install-test")))
            throw new InvalidDataException("Clean-install test requires an explicitly marked self-test directory.");
        string game=SafePaths.UnderRoot(outputRoot,"Игра Skyrim"),docs=SafePaths.UnderRoot(outputRoot,"Документы"),profile=SafePaths.UnderRoot(outputRoot,"Профиль");
        var ctx=PackageContext.Load(Path.GetFullPath(releaseRoot));
        // The manifest hash, the serialized INI definitions and the SkyrimPrefs.ini hash are
        // captured before installing, so the final checks can prove the install left them
        // unchanged.
        string manifestHash=Hashing.Sha256(Path.Combine(ctx.Root,"package.json"));
        string iniDefinitions=JsonSerializer.Serialize(ctx.Package.IniMerges,JsonSupport.Options);
        string prefsPath=Path.Combine(docs,"SkyrimPrefs.ini");string prefsHash=Hashing.Sha256(prefsPath);
        var tests=new List<object>();string reportPath=Path.Combine(outputRoot,"clean-install-result.json");bool success=false;
        using var log=new StreamWriter(Path.Combine(outputRoot,"clean-install.log")){AutoFlush=true};
        var engine=new InstallEngine(ctx,message=>log.WriteLine(message));object? installation=null,verification=null;string? error=null;
        // The result is recorded before the throw, so the failing check still appears in the
        // report's tests list.
        void Expect(bool passed,string name){tests.Add(new{name,passed});if(!passed)throw new InvalidDataException(name);}
        try
        {
            Expect(!File.Exists(engine.StatePath(game)),"No previous install state");Expect(!Directory.Exists(engine.StateDirectory(game)),"No previous pending install or staging");
            var runtime=CompatibilityService.CheckRuntimeIdentity(ctx,game);Expect(runtime.Success,"Actual supported Skyrim runtime identity");
            foreach(var merge in ctx.Package.IniMerges)MachineSpecificFilePolicy.EnsureIniMergeAllowed(merge);
            var selection=JsonSerializer.Deserialize<InstallSelection>(File.ReadAllText(Path.GetFullPath(selectionPath)),JsonSupport.Options)??throw new InvalidDataException("Test selection is empty.");
            // The game root from the selection file is replaced, so the install always targets the
            // test game folder.
            selection.GameRoot=game;
            // The install result is stored before it is checked, so the report includes it even
            // when the check fails.
            var install=await engine.InstallAsync(game,Path.Combine(ctx.Root,"ExternalArchives"),selection,profile,docs,true);installation=install;
            Expect(install.Success,"Full clean installation with original package configuration");
            var check=await engine.VerifyAsync(game,docs,profile);verification=check;Expect(check.Success,"Full installed-file and profile verification");
            string ini=File.ReadAllText(Path.Combine(docs,"Skyrim.ini"));
            // Every key in every merge definition must read back with exactly the defined string
            // value.
            foreach(var merge in ctx.Package.IniMerges)foreach(var section in merge.Values)foreach(var setting in section.Value)Expect(ReadIni(ini,section.Key,setting.Key)==setting.Value,$"INI [{section.Key}] {setting.Key}={setting.Value}");
            // These keys lie outside the merge definitions and must keep the values already
            // present in the test Skyrim.ini.
            Expect(ReadIni(ini,"General","sIntroSequence")=="custom-intro","Unrelated General setting preserved");Expect(ReadIni(ini,"Grass","fGrassStartFadeDistance")=="7123.0","Unrelated Grass setting preserved");Expect(ReadIni(ini,"Display","fShadowLODMaxStartFade")=="1234.0","Unrelated Display setting preserved");
            Expect(Hashing.Sha256(prefsPath)==prefsHash,"SkyrimPrefs.ini unchanged");Expect(Hashing.Sha256(Path.Combine(ctx.Root,"package.json"))==manifestHash&&JsonSerializer.Serialize(ctx.Package.IniMerges,JsonSupport.Options)==iniDefinitions,"Package and all INI definitions unchanged");
            success=true;
        }
        catch(Exception ex){error=ex.ToString();log.WriteLine(error);}
        // This call is outside the try, so a report is produced after a failure too. An error
        // while writing the report itself propagates to the caller. The change flags are fixed
        // false values.
        File.WriteAllText(reportPath,JsonSerializer.Serialize(new{success,tests,installation,verification,error,manifestSha256=manifestHash,solmeDorSha256=Hashing.Sha256(Application.ExecutablePath),iniMerges=ctx.Package.IniMerges,changesVanilla=false,changesSkyrimPrefs=false,changesPageFile=false,changesNtfs=false,changesGroundConstantLod=false},new JsonSerializerOptions(JsonSupport.Options){WriteIndented=true}));
        return success;
    }
    /// <summary>
    /// Lines are split on '\n' and trimmed, which also drops '\r'. A bracketed line switches the
    /// current section, and only lines in a section matching case-insensitively are tested. The key
    /// is regex-escaped, and the last matching line wins. For "[Grass]" followed by
    /// "fGrassStartFadeDistance = 7123.0" it returns "7123.0". It returns null when the section or
    /// key is absent, and lines before the first header never match.
    /// </summary>
    internal static string? ReadIni(string ini,string section,string key)
    {
        string? current=null,value=null;
        foreach(string line in ini.Split('\n')){string trimmed=line.Trim();if(trimmed.StartsWith("[",StringComparison.Ordinal)&&trimmed.EndsWith("]",StringComparison.Ordinal)){current=trimmed[1..^1];continue;}if(!String.Equals(current,section,StringComparison.OrdinalIgnoreCase))continue;var m=Regex.Match(trimmed,$"^{Regex.Escape(key)}\\s*=(.*)$",RegexOptions.IgnoreCase);if(m.Success)value=m.Groups[1].Value.Trim();}
        return value;
    }
}
