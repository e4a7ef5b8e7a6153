namespace SolmeDor;

/// <summary>solrotor-update.json at the root of an official update archive.</summary>
public sealed class UpdatePackageManifest
{
    public int FormatVersion { get; set; } = 1;
    public string Name { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>Installed pack versions this update applies to; empty means any.</summary>
    public List<string> FromPackVersions { get; set; } = new();
    public string? ResultPackVersion { get; set; }
    public string? ResultBuildId { get; set; }
    public List<UpdateFileDefinition> Files { get; set; } = new();
    public List<UpdateDeleteDefinition> DeleteFiles { get; set; } = new();
    public List<UpdateDeleteDirectoryDefinition> DeleteDirectories { get; set; } = new();
    public List<IniMergeDefinition> IniMerges { get; set; } = new();
    public List<UpdatePluginPlacement> PluginPlacements { get; set; } = new();
    public List<UpdateRetiredLayerDefinition> RetiredUserLayers { get; set; } = new();
}

/// <summary>Where an update's plugin goes in plugins.txt and loadorder.txt.</summary>
public sealed class UpdatePluginPlacement
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? InsertAfter { get; set; }
    public string? InsertBefore { get; set; }
}

/// <summary>
/// A user-mod layer that the update takes over: the file a user mod (any mod when ModIdentity is
/// null) holds at RelativePath, with the expected hash, or expected to be absent.
/// </summary>
public sealed class UpdateRetiredLayerDefinition
{
    public string? ModIdentity { get; set; }
    public string RelativePath { get; set; } = "";
    public string? ExpectedSha256 { get; set; }
    public bool ExpectedAbsent { get; set; }
}
