namespace SolmeDor;

/// <summary>
/// What a compatible Skyrim folder holds (schema version 1): the executable, critical files,
/// Creation Club content, edition markers and the managed INI settings.
/// </summary>
public sealed class SkyrimCompatibilityManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ExpectedRuntimeVersion { get; set; } = "1.6.1170.0";
    public string ExecutablePath { get; set; } = "SkyrimSE.exe";
    public string? ExecutableSha256 { get; set; } = "";
    public long ExecutableSize { get; set; }
    public List<SkyrimCompatibilityFileRule> CriticalFiles { get; set; } = new();
    public SkyrimCreationClubRule CreationClub { get; set; } = new();
    public SkyrimEditionDetection EditionDetection { get; set; } = new();
    public List<string> KnownObsoleteFiles { get; set; } = new();
    public SkyrimContentCatalogRule ContentCatalog { get; set; } = new();
    public SkyrimManagedSettingsRules ManagedSettings { get; set; } = SkyrimManagedSettingsDefaults.Create();
}

public sealed class SkyrimCompatibilityFileRule
{
    public string RelativePath { get; set; } = "";
    /// <summary>For example "master", "runtime" or "runtime-dll".</summary>
    public string Role { get; set; } = "";
    public long ExpectedSize { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>Which package requirements are Creation Club content, and how they are checked.</summary>
public sealed class SkyrimCreationClubRule
{
    public string Kind { get; set; } = "creation-club";
    public bool ValidateSize { get; set; } = true;
    public int ExpectedCreations { get; set; }
}

/// <summary>
/// Thresholds for the one hard block, a plain Special Edition without Anniversary content. The
/// defaults need at least one Special Edition marker, so a manifest without markers never blocks.
/// </summary>
public sealed class SkyrimEditionDetection
{
    public List<string> SpecialEditionMarkers { get; set; } = new();
    public List<string> AnniversaryOnlyMarkers { get; set; } = new();
    public int MinimumSpecialEditionMarkers { get; set; } = 1;
    public int MaximumAnniversaryMarkersForHardBlock { get; set; }
    public int MaximumCreationClubCreationsForHardBlock { get; set; }
    public double MinimumMissingCreationClubRatioForHardBlock { get; set; } = 1.0;
}

public sealed class SkyrimContentCatalogRule
{
    public string RelativePath { get; set; } = "";
    public List<string> CompatibleTokens { get; set; } = new();
    public List<string> IncompatibleVersionTokens { get; set; } = new();
}

/// <summary>What the scan saw of one file; a default observation means a missing file.</summary>
public sealed class SkyrimFileObservation
{
    public bool Exists { get; set; }
    public long Size { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public string Sha256 { get; set; } = "";
    public string FileVersion { get; set; } = "";
    public string TextPreview { get; set; } = "";
}

/// <summary>One file's verdict: State is "ok", "missing", "mismatch" or "warning".</summary>
public sealed class SkyrimCheckedFile
{
    public string RelativePath { get; set; } = "";
    public string Category { get; set; } = "";
    public string State { get; set; } = "";
    public string Message { get; set; } = "";
    public long ExpectedSize { get; set; }
    public long ActualSize { get; set; }
    public string ExpectedSha256 { get; set; } = "";
    public string ActualSha256 { get; set; } = "";
}

/// <summary>The last check of one game folder, reused while its fingerprint is unchanged.</summary>
public sealed class SkyrimIntegrityCacheEntry
{
    public string GameRoot { get; set; } = "";
    public string ManifestId { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public SkyrimIntegrityResult Result { get; set; } = new();
}
