/*
 * Describes one installable component as deserialized data: its grouping, whether it is required,
 * preselected or visible, the archives it uses, and the component ids it depends on or conflicts
 * with. Absent properties keep the defaults set here.
 */
using System.Collections.Generic;

namespace SolmeDor;

public sealed class ComponentDefinition
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string GroupType { get; set; } = "fixed";
    public string? GroupId { get; set; }
    public bool Required { get; set; }
    public bool DefaultSelected { get; set; }
    public bool Visible { get; set; } = true;
    public bool RequiresPayload { get; set; } = true;
    public string? ReasonHidden { get; set; }
    public List<string> ArchiveIds { get; set; } = new();
    public List<string> DependsOn { get; set; } = new();
    public List<string> ConflictsWith { get; set; } = new();
    public string PluginPlan { get; set; } = "current";
}
