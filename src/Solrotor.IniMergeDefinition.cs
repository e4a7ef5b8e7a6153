/*
 * Holds one INI merge entry: an id, a target location kind, a relative file path, and settings
 * keyed by section and then key.
 */
namespace SolmeDor;

using System;
using System.Collections.Generic;

public sealed class IniMergeDefinition
{
    public string Id { get; set; } = "";
    public string TargetKind { get; set; } = "DocumentsMyGames";
    public string RelativePath { get; set; } = "Skyrim.ini";
    public Dictionary<string, Dictionary<string, string>> Values { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
