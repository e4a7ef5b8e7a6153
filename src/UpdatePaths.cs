/*
 * Defines two settings classes that describe delete steps of an update: one for a single file,
 * with an expected hash and behavior flags, and one for a directory matched by an expected file
 * name and hash.
 */
namespace SolmeDor;

public sealed class UpdateDeleteDefinition
{
    public bool ForceDelete { get; set; }

    public bool RetireVortexSource { get; set; }

    public bool SkipIfChanged { get; set; }
    public string TargetRoot { get; set; } = "Data";
    public string RelativePath { get; set; } = "";
    public string ExpectedSha256 { get; set; } = "";
}

public sealed class UpdateDeleteDirectoryDefinition
{
    public string TargetRoot { get; set; } = "Data";
    public string RelativePath { get; set; } = "";
    public string ExpectedFileName { get; set; } = "";
    public string ExpectedFileSha256 { get; set; } = "";
}
