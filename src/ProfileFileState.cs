/*
 * Describes one profile file: its name, whether an original existed, the original and installed
 * hashes, and a backup path.
 */
using System.Text.Json.Serialization;

namespace SolmeDor;

public sealed class ProfileFileState
{
    public string Name { get; set; } = "";
    public bool HadOriginal { get; set; }
    public string? OriginalHash { get; set; }
    public string? BackupRelativePath { get; set; }
    public string InstalledHash { get; set; } = "";
}
