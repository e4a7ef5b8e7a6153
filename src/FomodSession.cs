namespace SolmeDor;

/// <summary>
/// The live state of one FOMOD install: which steps are visible under the current flags, each
/// option's type, the chosen options and the flags they set. Every change recalculates from the
/// first step, because a flag set early can hide or change later steps.
/// </summary>
internal sealed class FomodSession
{
    internal FomodDocument Document { get; }
    internal FomodEnvironment Environment { get; }
    internal HashSet<string> Selected { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, string> Types { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, string> Flags { get; } = new(StringComparer.Ordinal);
    internal List<FomodStep> VisibleSteps { get; } = new();
    internal List<string> Errors { get; } = new();

    internal FomodSession(FomodDocument document, FomodEnvironment environment)
    {
        Document = document;
        Environment = environment;
        Recalculate();
        // The author's defaults: Required and Recommended options start chosen, and a group that
        // needs exactly one choice gets its first usable option.
        foreach (var group in document.Steps.SelectMany(s => s.Groups))
        {
            foreach (var option in group.Options.Where(o => Types[o.Id] is "Required" or "Recommended"))
                if (group.Kind is not ("SelectExactlyOne" or "SelectAtMostOne") || !group.Options.Any(o => Selected.Contains(o.Id)))
                    Selected.Add(option.Id);
            if (group.Kind == "SelectExactlyOne" && !group.Options.Any(o => Selected.Contains(o.Id)))
            {
                var first = group.Options.FirstOrDefault(o => Types[o.Id] != "NotUsable");
                if (first != null) Selected.Add(first.Id);
            }
        }
        Recalculate();
    }

    internal void Choose(FomodGroup group, FomodOption option, bool value)
    {
        if (value)
        {
            if (group.Kind is "SelectExactlyOne" or "SelectAtMostOne")
                foreach (var other in group.Options) Selected.Remove(other.Id);
            Selected.Add(option.Id);
        }
        else if (group.Kind is not ("SelectExactlyOne" or "SelectAll") && Types.GetValueOrDefault(option.Id) != "Required")
            Selected.Remove(option.Id);
        Recalculate();
    }

    /// <summary>
    /// Walks the steps in order: a step is visible when its condition holds under the flags set by
    /// the visible steps before it. Types follow the same flags; Required and SelectAll options are
    /// forced on, NotUsable ones off.
    /// </summary>
    internal void Recalculate()
    {
        Flags.Clear(); VisibleSteps.Clear(); Types.Clear(); Errors.Clear();
        if (Document.Dependencies != null && !Environment.Evaluate(Document.Dependencies, Flags))
            Errors.Add("Не выполнены обязательные зависимости мода.");
        foreach (var step in Document.Steps)
        {
            var visible = Environment.Evaluate(step.Visible, Flags);
            foreach (var group in step.Groups)
                foreach (var option in group.Options)
                {
                    var type = Document.Type(option, Environment, Flags);
                    Types[option.Id] = type;
                    if (type == "NotUsable") Selected.Remove(option.Id);
                    else if (type == "Required" || group.Kind == "SelectAll") Selected.Add(option.Id);
                }
            if (!visible) continue;
            VisibleSteps.Add(step);
            foreach (var option in step.Groups.SelectMany(g => g.Options).Where(o => Selected.Contains(o.Id)))
                foreach (var flag in option.Flags) Flags[flag.Key] = flag.Value;
            if (!StepValid(step)) Errors.Add("Шаг FOMOD заполнен не полностью: " + step.Name);
        }
    }

    /// <summary>Each group of the step holds the number of choices its kind demands.</summary>
    internal bool StepValid(FomodStep step) => step.Groups.All(group =>
    {
        var count = group.Options.Count(o => Selected.Contains(o.Id));
        return group.Kind switch
        {
            "SelectExactlyOne" => count == 1,
            "SelectAtMostOne" => count <= 1,
            "SelectAtLeastOne" => count >= 1,
            _ => true
        };
    });

    /// <summary>Puts back answers saved for the same installer script; unknown option ids are dropped.</summary>
    internal void Restore(string configHash, IEnumerable<string> selections)
    {
        if (!configHash.Equals(Document.ConfigHash, StringComparison.OrdinalIgnoreCase)) return;
        var known = Document.Steps.SelectMany(s => s.Groups).SelectMany(g => g.Options).Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        Selected.Clear();
        foreach (var id in selections.Where(known.Contains)) Selected.Add(id);
        Recalculate();
    }
}
