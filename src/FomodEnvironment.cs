/*
 * Collects a snapshot of a game install and judges FOMOD condition XML against it. The constructor
 * records the data folder, the set of active plugins and the versions read from two executables.
 * Evaluate walks a condition element recursively, checking file states, flag values and versions,
 * and combines composite elements' children with And or Or. The option, group and step classes
 * hold installer settings as plain mutable fields.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace SolmeDor;

internal sealed class FomodEnvironment
{
    internal string DataRoot { get; }
    internal HashSet<string> Active { get; }
    internal Version? GameVersion { get; }
    internal Version? ScriptExtenderVersion { get; }
    internal FomodEnvironment(string game, string profile)
    {
        DataRoot = Path.Combine(game, "Data");
        // Only entries marked with a leading '*' count as active; the star is stripped and names
        // compare case-insensitively.
        Active = PluginProfileSynchronizer.ReadEntries(Path.Combine(profile, "plugins.txt")).Where(x => x.StartsWith('*')).Select(x => x.TrimStart('*')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Core masters join the set whenever their file exists, even if plugins.txt omits them.
        foreach (var core in new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" })
            if (File.Exists(ModPaths.Under(DataRoot, core))) Active.Add(core);
        GameVersion = FileVersion(Path.Combine(game, "SkyrimSE.exe")); ScriptExtenderVersion = FileVersion(Path.Combine(game, "skse64_loader.exe"));
    }
    /// <summary>
    /// Only the first space-separated token of the file version is parsed, so a missing file or an
    /// unparseable token gives null.
    /// </summary>
    private static Version? FileVersion(string p) => File.Exists(p) && Version.TryParse(FileVersionInfo.GetVersionInfo(p).FileVersion?.Split(' ')[0], out var v) ? v : null;
    /// <summary>
    /// A present file that ModPaths.Plugin rejects is always "Active"; a present plugin absent from
    /// Active is "Inactive".
    /// </summary>
    internal string FileState(string p) => !File.Exists(ModPaths.Under(DataRoot, p)) ? "Missing" : !ModPaths.Plugin(p) ? "Active" : Active.Contains(p) ? "Active" : "Inactive";
    internal bool Evaluate(XElement? x, IReadOnlyDictionary<string, string> flags)
    {
        // A missing condition counts as satisfied.
        if (x == null) return true;
        string A(string n) => x.Attribute(n)?.Value ?? "";
        return x.Name.LocalName switch
        {
            "fileDependency" => FileState(A("file")).Equals(A("state"), StringComparison.Ordinal),
            "flagDependency" => flags.TryGetValue(A("flag"), out var v) && v == A("value"),
            "gameDependency" => AtLeast(GameVersion, A("version")),
            "foseDependency" => AtLeast(ScriptExtenderVersion, A("version")),
            "dependencies" or "moduleDependencies" or "visible" =>
                (x.Attribute("operator")?.Value ?? "And") == "And" ? x.Elements().All(c => Evaluate(c, flags))
                : x.Elements().Any(c => Evaluate(c, flags)),
            _ => throw new InvalidDataException("Неподдерживаемая зависимость FOMOD: " + x.Name.LocalName),
        };
    }
    /// <summary>
    /// An unparseable minimum or an unknown installed version fails the check.
    /// </summary>
    private static bool AtLeast(Version? installed, string minimum) => Version.TryParse(minimum, out var required) && installed != null && installed >= required;
}
internal sealed class FomodOption
{
    internal string Id = "", Name = "", Description = "", Image = "", Type = "Optional";
    internal List<XElement> Files = [];
    internal XElement? Descriptor;
    internal Dictionary<string, string> Flags = new(StringComparer.Ordinal);
}
internal sealed class FomodGroup
{
    internal string Id = "", Name = "", Kind = "SelectAny";
    internal List<FomodOption> Options = [];
}
internal sealed class FomodStep
{
    internal string Id = "", Name = "";
    internal XElement? Visible;
    internal List<FomodGroup> Groups = [];
}
