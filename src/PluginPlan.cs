namespace SolmeDor;

/// <summary>One load order: the plugins it enables, in order, and the text files it writes.</summary>
public sealed class PluginPlan
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Installable { get; set; } = true;
    public string? BlockedReason { get; set; }
    public List<string> OrderedEnabled { get; set; } = new();
    /// <summary>plugins.txt lines; a leading '*' marks an enabled plugin.</summary>
    public List<string> ExplicitPluginsTxt { get; set; } = new();
    public List<string> LoadOrderTxt { get; set; } = new();
    public int EnabledCount { get; set; }
    public int DisabledCount { get; set; }
}

public sealed class PluginPlanSet
{
    public string DefaultPlan { get; set; } = "current";
    public List<PluginPlan> Plans { get; set; } = new();
    public List<PluginRecord> Plugins { get; set; } = new();
}

public static class PluginPlanValidator
{
    /// <summary>
    /// Every enabled plugin appears once, and each of its known masters is an official plugin or
    /// is enabled earlier in the same plan.
    /// </summary>
    public static List<string> Validate(PluginPlanSet set, PluginPlan plan)
    {
        var errors = new List<string>();
        var records = set.Plugins.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var plugin in plan.OrderedEnabled)
        {
            if (!loaded.Add(plugin)) { errors.Add("Плагин повторяется в порядке загрузки: " + plugin); continue; }
            if (!records.TryGetValue(plugin, out var record)) continue;
            foreach (var master in record.Masters.Where(m => !loaded.Contains(m)))
            {
                var official = records.TryGetValue(master, out var masterRecord) && masterRecord.OfficialOrCc;
                if (!official) errors.Add($"Отсутствует master {master} для {plugin}.");
            }
        }
        return errors;
    }

    /// <summary>
    /// Validate, and the plan must enable plugins and agree with its own plugins.txt, loadorder.txt
    /// and enabled count.
    /// </summary>
    public static List<string> ValidateRequired(PluginPlanSet set, PluginPlan plan)
    {
        var errors = Validate(set, plan);
        if (plan.OrderedEnabled.Count == 0) errors.Add("План плагинов пуст: " + plan.Id);
        var explicitEnabled = plan.ExplicitPluginsTxt.Select(l => l.Trim()).Where(l => l.StartsWith("*")).Select(l => l.TrimStart('*').Trim());
        if (!explicitEnabled.SequenceEqual(plan.OrderedEnabled, StringComparer.OrdinalIgnoreCase))
            errors.Add("plugins.txt плана не совпадает с OrderedEnabled: " + plan.Id);
        var loadOrder = plan.LoadOrderTxt.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
        if (!loadOrder.Where(l => plan.OrderedEnabled.Contains(l, StringComparer.OrdinalIgnoreCase)).SequenceEqual(plan.OrderedEnabled, StringComparer.OrdinalIgnoreCase))
            errors.Add("loadorder.txt плана не совпадает с OrderedEnabled: " + plan.Id);
        if (plan.EnabledCount != plan.OrderedEnabled.Count)
            errors.Add($"EnabledCount {plan.EnabledCount} не совпадает с числом включённых плагинов {plan.OrderedEnabled.Count}: {plan.Id}");
        return errors;
    }
}
