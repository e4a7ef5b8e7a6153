/*
 * Models the user option set read from JSON. Pages contain groups, groups contain choices, and
 * combinations map sets of single choices to extra component ids. Properties marked JsonIgnore are
 * computed and are never serialized.
 */
using System.Text.Json.Serialization;

namespace SolmeDor;

public sealed class UserOptionSet
{
    public List<UserOptionPage> Pages { get; set; } = new();
}

public sealed class UserOptionPage
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Choices is read only through EffectiveGroups, and only when Groups is empty.
    /// </summary>
    public List<UserOptionGroup> Groups { get; set; } = new(); public List<UserOptionChoice> Choices { get; set; } = new();
    public List<UserOptionCombination> Combinations { get; set; } = new();
    public string? Heading { get; set; }

    /// <summary>
    /// A page with no explicit groups becomes one synthetic group that reuses the page's Id, Title
    /// and Choices. Its SelectionMode stays at the "single" default, so a flat page acts as one
    /// single-choice group.
    /// </summary>
    public IReadOnlyList<UserOptionGroup> EffectiveGroups()
    {
        return Groups.Count > 0
            ? Groups
            : new[] { new UserOptionGroup { Id = Id, Title = Title, Choices = Choices } };
    }
}

public sealed class UserOptionGroup
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Only "multiple", compared case-insensitively, makes a group multi-select; any other value is
    /// treated as single choice.
    /// </summary>
    public string SelectionMode { get; set; } = "single";
    /// <summary>
    /// Names a choice id that must be selected in some single-choice group for this group to count
    /// as active.
    /// </summary>
    public string? EnabledWhenChoiceId { get; set; }
    public string? Image { get; set; }
    public List<string> Images { get; set; } = new();
    /// <summary>
    /// The Images list wins when it is non-empty. Otherwise a non-blank Image gives a one-item
    /// list, and otherwise the list is empty.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveImages => Images.Count > 0
        ? Images
        : string.IsNullOrWhiteSpace(Image)
            ? Array.Empty<string>()
            : new[] { Image! };
    public List<UserOptionChoice> Choices { get; set; } = new();
}

public sealed class UserOptionChoice
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> EmphasizedText { get; set; } = new();
    public string? Image { get; set; }
    public List<string> Images { get; set; } = new();
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveImages => Images.Count > 0
        ? Images
        : string.IsNullOrWhiteSpace(Image)
            ? Array.Empty<string>()
            : new[] { Image! };
    public bool Recommended { get; set; }
    /// <summary>
    /// Anything other than "READY" (any case) makes the choice unselectable in the wizard.
    /// </summary>
    public string Status { get; set; } = "READY";
    public string? Reason { get; set; }
    public List<string> ComponentIds { get; set; } = new();
    [JsonIgnore]
    public bool IsReady => Status.Equals("READY", StringComparison.OrdinalIgnoreCase);
}

public sealed class UserOptionCombination
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Maps group id to the required choice id; keys match case-insensitively.
    /// </summary>
    public Dictionary<string, string> When { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> ComponentIds { get; set; } = new();

    /// <summary>
    /// Every condition must name a group present in selected, with an equal choice id. An empty
    /// When therefore matches any selection.
    /// </summary>
    public bool Matches(IReadOnlyDictionary<string, UserOptionChoice> selected)
    {
        return When.All(condition => selected.TryGetValue(condition.Key, out var choice)
            && choice.Id.Equals(condition.Value, StringComparison.OrdinalIgnoreCase));
    }
}
