/*
 * Plain data shapes for a reset action set. The set holds groups, and each group has an id, a
 * status, a list of actions that each name a target root and relative path, and JSON values keyed
 * by file.
 */
using System.Text.Json;

namespace SolmeDor;

public sealed class ResetActionDefinition
{
    public string Action { get; set; } = "";
    public string TargetRoot { get; set; } = "Data";
    public string RelativePath { get; set; } = "";
}

public sealed class ResetGroup
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    public List<ResetActionDefinition> ResetActions { get; set; } = [];
    /// <summary>
    /// Keys match case-insensitively, so two names that differ only in case address one entry.
    /// </summary>
    public Dictionary<string, JsonElement> SelectedVariantFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ResetActionSet
{
    public List<ResetGroup> Groups { get; set; } = [];
}
