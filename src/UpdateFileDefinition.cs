/*
 * Holds one manifest file entry: source path, target root (default Data), relative path, size,
 * expected SHA-256, and current-hash matching options.
 */
using System.Text.Json.Serialization;

namespace SolmeDor;

public sealed class UpdateFileDefinition
{
    public long Size { get; set; }
    public string? MatchCurrentSha256 { get; set; }
    public bool UpdateMatchingLayer { get; set; }
    public string SourcePath { get; set; } = "";
    public string TargetRoot { get; set; } = "Data";
    public string RelativePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
