using System.Text.Json;

namespace SolmeDor;

/// <summary>
/// The build's package as read from an application root: package.json beside the exe and the
/// manifests under manifests/.
/// </summary>
public sealed class PackageContext
{
    public string Root { get; private set; } = "";
    public PackageDefinition Package { get; private set; } = new();
    public List<PayloadFileRecord> Files { get; private set; } = new();
    public PluginPlanSet PluginPlans { get; private set; } = new();
    public ExternalRequirementSet ExternalRequirements { get; private set; } = new();
    public ResetActionSet ResetActions { get; private set; } = new();
    public UserOptionSet UserOptions { get; private set; } = new();

    /// <summary>The 7-Zip program named by package.json, resolved under the root.</summary>
    public string SevenZipPath => ResolvePackageFile(Package.ArchiveTool);

    /// <summary>
    /// Every manifest is read fresh from disk, so a context loaded after the manifests were
    /// rewritten sees the new build. user-options.json is optional: a package without option
    /// questions has none.
    /// </summary>
    public static PackageContext Load(string root)
    {
        root = Path.GetFullPath(root);
        return new PackageContext
        {
            Root = root,
            Package = Read<PackageDefinition>(root, "package.json", true)!,
            Files = Read<List<PayloadFileRecord>>(root, Path.Combine("manifests", "files.json"), true)!,
            PluginPlans = Read<PluginPlanSet>(root, Path.Combine("manifests", "plugin-plans.json"), true)!,
            ExternalRequirements = Read<ExternalRequirementSet>(root, Path.Combine("manifests", "external-requirements.json"), true)!,
            ResetActions = Read<ResetActionSet>(root, Path.Combine("manifests", "reset-actions.json"), true)!,
            UserOptions = Read<UserOptionSet>(root, Path.Combine("manifests", "user-options.json"), false) ?? new UserOptionSet()
        };
    }

    /// <summary>
    /// Maps a manifest path (either slash) to a full path that stays under Root. A payload archive
    /// that install has already moved into the cache resolves to its cached copy.
    /// </summary>
    public string ResolvePackageFile(string relativePath)
    {
        var archive = Package.Archives.FirstOrDefault(a => a.File.Equals(relativePath, StringComparison.OrdinalIgnoreCase));
        if (archive != null && PackageArchiveLocator.TryResolve(this, archive, out var path, out _)) return path;
        return SafePaths.UnderRoot(Root, relativePath.Replace('\\', '/'));
    }

    private static T? Read<T>(string root, string relative, bool required) where T : class
    {
        var path = Path.Combine(root, relative);
        if (!File.Exists(path))
        {
            if (!required) return null;
            throw new InvalidDataException("Не найден манифест сборки: " + relative + ". Распакуйте пакет Solrotor полностью рядом с клиентом.");
        }
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonSupport.Options)
                ?? throw new InvalidDataException("Пустой манифест сборки: " + relative);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Повреждён манифест сборки " + relative + ": " + ex.Message, ex);
        }
    }
}

public sealed class PackageDefinition
{
    public string PackId { get; set; } = "";
    public string PackVersion { get; set; } = "";
    public string BuildId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ArchiveTool { get; set; } = "tools/7z.exe";
    /// <summary>False while the build ships without its repacked payload; install is refused then.</summary>
    public bool PayloadReady { get; set; } = true;
    public string? PayloadStatusMessage { get; set; }
    /// <summary>When set, the plan a selection uses must list its plugins and agree with its text files.</summary>
    public bool PluginPlanRequired { get; set; }
    public GameRequirement Game { get; set; } = new();
    public PackageManifests Manifests { get; set; } = new();
    public List<ArchivePart> Archives { get; set; } = new();
    public List<ComponentDefinition> Components { get; set; } = new();
    public List<IniMergeDefinition> IniMerges { get; set; } = new();
}

/// <summary>Further manifests named by package.json, relative to the root.</summary>
public sealed class PackageManifests
{
    public string SkyrimCompatibility { get; set; } = "";
}

public sealed class GameRequirement
{
    public string ExeRelativePath { get; set; } = "SkyrimSE.exe";
    public string? ExpectedSha256 { get; set; }
    public string ExpectedVersion { get; set; } = "";
    public string RequiredLanguage { get; set; } = "";
    public List<OfficialFileRequirement> RequiredOfficialFiles { get; set; } = new();
}

/// <summary>One payload file: where it lands, what it must hash to and which archive holds it.</summary>
public sealed class PayloadFileRecord
{
    public string TargetRoot { get; set; } = "Data";
    public string RelativePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string ArchiveId { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string Classification { get; set; } = "";
    /// <summary>"overwrite", or "copyIfMissing" to leave an existing file alone.</summary>
    public string InstallPolicy { get; set; } = "overwrite";
    /// <summary>The mod or origin the file came from.</summary>
    public string Source { get; set; } = "";
    /// <summary>Components that must all be selected too for this file to install.</summary>
    public List<string> RequiredComponents { get; set; } = new();
}
