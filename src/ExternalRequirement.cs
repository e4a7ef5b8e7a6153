/*
 * Plain settable records for an externally supplied requirement. Each gives the components it
 * applies to, the file and archive names it accepts, an optional exact hash and version, and the
 * archive-member and loose files it maps to target locations. ExternalRequirementSet holds a list
 * of them.
 */
namespace SolmeDor;

public sealed class ExternalArchiveFile {
    public string ArchivePath { get; set; } = "";
    /// <summary>
    /// Archive members default to the Data root, while loose files and TargetArea default to
    /// GameRoot.
    /// </summary>
    public string TargetRoot { get; set; } = "Data";
    public string TargetPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ExternalLooseFile {
    public string FileName { get; set; } = "";
    public string TargetRoot { get; set; } = "GameRoot";
    public string TargetPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ExternalRequirement {
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Required { get; set; }
    public bool Visible { get; set; } = true;
    public List<string> AppliesToComponents { get; set; } = new();
    public List<string> AcceptedFileNames { get; set; } = new();
    public List<string> AcceptedArchiveNames { get; set; } = new();
    public string? ExactSha256 { get; set; }
    public string? ExpectedVersion { get; set; }
    public string TargetArea { get; set; } = "GameRoot"; // GameRoot or Data
    public string InstallInstructions { get; set; } = "";
    public string ReasonNotBundled { get; set; } = "";
    public List<ExternalArchiveFile> ArchiveFiles { get; set; } = new();
    public List<ExternalLooseFile> LooseFiles { get; set; } = new();
}

public sealed class ExternalRequirementSet {
    public List<ExternalRequirement> Requirements { get; set; } = new();
}
