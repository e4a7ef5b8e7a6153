/*
 * Turns a user's component selection into a checked component list, picks one plugin plan for that
 * list, and models which Creation Club plugins are present so that plugins and payload files can
 * be kept or skipped. Resolve runs first, and its result feeds SelectPluginPlan. The
 * CreationClubProfile then drives the CreationClubService calls that adjust the plan and filter
 * the payload. The self-test runner chains these steps for three profiles: all expected Creation
 * Club plugins present, none present, and one present. It records each check as a pass/fail entry.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SolmeDor;

public static class ComponentPlanner
{
    /// <summary>
    /// Ids match ignoring case, and duplicate selections collapse. Dependencies are checked but
    /// never added automatically. The result keeps the package's component order, not the order of
    /// the selection.
    /// </summary>
    public static List<ComponentDefinition> Resolve(PackageDefinition package, IEnumerable<string> selected)
    {
        var ids = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
        var knownIds = package.Components.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the first unknown id is reported, so a selection with several bad ids fails on one
        // of them.
        var unknownId = ids.FirstOrDefault(id => !knownIds.Contains(id));
        if (unknownId is not null)
            throw new InvalidDataException("Выбран неизвестный компонент: " + unknownId);

        // Required components are added before the dependency check, so a dependency can be
        // satisfied by a required component the user did not pick.
        foreach (var c in package.Components.Where(c => c.Required))
            ids.Add(c.Id);

        var resolved = package.Components.Where(c => ids.Contains(c.Id)).ToList();
        foreach (var c in resolved)
        {
            foreach (var dep in c.DependsOn)
                if (!ids.Contains(dep))
                    throw new InvalidDataException(c.Id + " требует " + dep);
            // A conflict fails if either component lists the other, because every resolved
            // component's list is checked against the whole id set.
            foreach (var conflict in c.ConflictsWith)
                if (ids.Contains(conflict))
                    throw new InvalidDataException(c.Id + " конфликтует с " + conflict);
        }

        // GroupType is compared case-sensitively. A single-choice component without a GroupId
        // forms a group of its own and can never fail this check. For example, two selected
        // components with GroupId "x" throw.
        foreach (var group in resolved.Where(c => c.GroupType == "single").GroupBy(c => c.GroupId ?? c.Id, StringComparer.OrdinalIgnoreCase))
            if (group.Count() > 1)
                throw new InvalidDataException("В группе с единственным выбором отмечено несколько вариантов: " + group.Key);
        return resolved;
    }

    /// <summary>
    /// An explicit combination plan wins. For example, with "girls-heavy-on" selected and
    /// "skysight-beast-vanilla-current" not selected, the lookup tries
    /// "girl-true-skysight-beast-off" and then "girl-true". Only if neither exists does it fall
    /// back to the plans named by the components.
    /// </summary>
    public static PluginPlan SelectPluginPlan(PackageContext ctx, IReadOnlyCollection<ComponentDefinition> components)
    {
        var componentIds = components.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var beastEnabled = componentIds.Contains("girls-heavy-on");
        var cameraEnabled = componentIds.Contains("skysight-beast-vanilla-current");

        // bool.ToString gives "True" or "False", so lowercasing yields "girl-true" or
        // "girl-false".
        var combinationBase = "girl-" + beastEnabled.ToString().ToLowerInvariant();
        var combinationId = cameraEnabled ? combinationBase : combinationBase + "-skysight-beast-off";

        var explicitMatch = ctx.PluginPlans.Plans.FirstOrDefault(p => p.Id.Equals(combinationId, StringComparison.OrdinalIgnoreCase)) ??
                            ctx.PluginPlans.Plans.FirstOrDefault(p => p.Id.Equals(combinationBase, StringComparison.OrdinalIgnoreCase));
        if (explicitMatch is not null) return explicitMatch;

        // Candidate plans are those named by components, existing in PluginPlans and differing
        // from the default plan; blank names are ignored.
        var available = ctx.PluginPlans.Plans.Select(plan => plan.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var requested = components
            .Select(component => component.PluginPlan)
            .Where(text => !string.IsNullOrWhiteSpace(text) && available.Contains(text) && !text.Equals(ctx.PluginPlans.DefaultPlan, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var incompatiblePlans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For each component requesting a candidate plan, its dependency graph is walked
        // depth-first. Any dependency with a different plan marks that other plan as incompatible.
        // The seen set stops cycles, and dependency ids outside the given components are skipped.
        foreach (var selected in components.Where(c => requested.Contains(c.PluginPlan, StringComparer.OrdinalIgnoreCase)))
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stack = new Stack<string>(selected.DependsOn);
            while (stack.Count > 0)
            {
                var dependencyId = stack.Pop();
                if (!seen.Add(dependencyId)) continue;
                var dependency = components.FirstOrDefault(c => c.Id.Equals(dependencyId, StringComparison.OrdinalIgnoreCase));
                if (dependency is null) continue;
                if (!dependency.PluginPlan.Equals(selected.PluginPlan, StringComparison.OrdinalIgnoreCase))
                    incompatiblePlans.Add(dependency.PluginPlan);
                foreach (var nested in dependency.DependsOn)
                    stack.Push(nested);
            }
        }
        // Only candidates survive, so marking the default plan or an unrequested plan has no
        // effect here. After removal, more than one plan is an error and none means the default
        // plan.
        requested.RemoveAll(incompatiblePlans.Contains);
        if (requested.Count > 1)
            throw new InvalidDataException("Выбранные компоненты требуют разные plugin plans: " + string.Join(", ", requested));

        var id = requested.SingleOrDefault() ?? ctx.PluginPlans.DefaultPlan;
        return ctx.PluginPlans.Plans.FirstOrDefault(plan => plan.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ??
               throw new InvalidDataException("Не найден plugin plan: " + id);
    }
}

/// <summary>
/// A file with both lists empty is not Creation Club only and is always satisfied. An empty Any
/// list counts as met, while every name in All must be detected.
/// </summary>
public sealed class CreationClubFileRequirement
{
    public List<string> All { get; } = new();
    public List<string> Any { get; } = new();
    public bool IsCreationClubOnly => All.Count > 0 || Any.Count > 0;

    public bool IsSatisfied(CreationClubProfile profile)
        => All.All(profile.Has) && (Any.Count == 0 || Any.Any(profile.Has));
}

public sealed class CreationClubProfile
{
    /// <summary>
    /// Holds every detected name, including ones not in Expected. Has can therefore be true for a
    /// plugin that Detected does not list.
    /// </summary>
    private readonly HashSet<string> _detected;

    public CreationClubProfile(IEnumerable<string> expected, IEnumerable<string> detected)
    {
        // Expected is deduplicated ignoring case and sorted, so Detected and Missing come out in
        // that sorted order.
        Expected = expected.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        _detected = detected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Detected = Expected.Where(_detected.Contains).ToList();
        Missing = Expected.Where(x => !_detected.Contains(x)).ToList();
    }

    public List<string> Expected { get; }
    public List<string> Detected { get; }
    public List<string> Missing { get; }
    /// <summary>
    /// The mode is AE_FULL_CC only when at least one plugin is expected and none is missing. For
    /// example, three expected with one detected gives AE_PARTIAL_CC, and three expected with none
    /// detected gives AE_RUNTIME.
    /// </summary>
    public string SkyrimMode => Expected.Count == 0 || Missing.Count > 0 ? (Detected.Count == 0 ? "AE_RUNTIME" : "AE_PARTIAL_CC") : "AE_FULL_CC";
    public bool Has(string pluginName) => _detected.Contains(pluginName);
}

/// <summary>
/// The self-test expects both lists to be empty and the enabled order to be unchanged when every
/// expected plugin is detected.
/// </summary>
public sealed class CreationClubPlanResolution
{
    public PluginPlan Plan { get; set; } = new();
    public List<string> SkippedPlugins { get; set; } = new();
    public List<string> MissingMasterErrors { get; set; } = new();
}

public sealed class CreationClubPayloadResolution
{
    public List<PayloadFileRecord> Included { get; set; } = new();
    public List<PayloadFileRecord> Skipped { get; set; } = new();
    /// <summary>
    /// The partial scenario looks here for a file whose All requirement names the one detected
    /// plugin.
    /// </summary>
    public List<PayloadFileRecord> IncludedCreationClubFiles { get; set; } = new();
}

public static class CreationClubSelfTestRunner
{
    /// <summary>
    /// Every check adds a named entry. An exception at any point becomes one failed entry, so the
    /// report ends unsuccessful rather than throwing.
    /// </summary>
    public static SelfTestReport Run(string releaseRoot)
    {
        var report = new SelfTestReport { Kind = "creation-club-scenarios", StartedAt = DateTimeOffset.UtcNow };
        try
        {
            var ctx = PackageContext.Load(releaseRoot);
            var selected = ctx.UserOptions.Pages
                .SelectMany(page => page.EffectiveGroups())
                .SelectMany(group =>
                {
                    // Each group contributes its recommended ready choice, otherwise its first
                    // ready choice, otherwise nothing.
                    var recommended = group.Choices.FirstOrDefault(choice => choice.Recommended && choice.IsReady) ??
                                      group.Choices.FirstOrDefault(choice => choice.IsReady);
                    return recommended?.ComponentIds ?? new List<string>();
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var components = ComponentPlanner.Resolve(ctx.Package, selected);
            var defaultPlan = ComponentPlanner.SelectPluginPlan(ctx, components);
            var componentIds = components.Select(component => component.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var archiveIds = components.SelectMany(component => component.ArchiveIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The base payload is the set of files whose component is selected and whose archive
            // is listed by any selected component.
            var basePayload = ctx.Files.Where(file => componentIds.Contains(file.ComponentId) && archiveIds.Contains(file.ArchiveId)).ToList();
            var expectedCc = CreationClubService.ExpectedPlugins(ctx);

            static void Add(SelfTestReport report, string name, bool passed, string detail)
                => report.Tests.Add(new TestCaseResult { Name = name, Passed = passed, Detail = detail });

            // With every expected plugin detected, the resolved enabled order must equal the
            // default plan's exactly, and no file may be skipped.
            var full = CreationClubService.Simulate(ctx, expectedCc);
            var fullPlan = CreationClubService.ResolvePluginPlan(ctx, defaultPlan, full);
            var fullPayload = CreationClubService.FilterPayload(ctx, basePayload, full);
            Add(report, "TEST_FULL_CC / plan unchanged",
                fullPlan.SkippedPlugins.Count == 0 && fullPlan.MissingMasterErrors.Count == 0 &&
                fullPlan.Plan.OrderedEnabled.SequenceEqual(defaultPlan.OrderedEnabled, StringComparer.OrdinalIgnoreCase),
                $"enabled={fullPlan.Plan.OrderedEnabled.Count}; skippedPlugins={fullPlan.SkippedPlugins.Count}; missingMasters={fullPlan.MissingMasterErrors.Count}");
            Add(report, "TEST_FULL_CC / payload unchanged",
                fullPayload.Skipped.Count == 0 && fullPayload.Included.Count == basePayload.Count,
                $"base={basePayload.Count}; included={fullPayload.Included.Count}; skipped={fullPayload.Skipped.Count}");

            // An empty detection set must still give an installable plan with no missing-master
            // errors. It must skip at least one file and keep every file that has no Creation Club
            // requirement.
            var none = CreationClubService.Simulate(ctx, Array.Empty<string>());
            var nonePlan = CreationClubService.ResolvePluginPlan(ctx, defaultPlan, none);
            var nonePayload = CreationClubService.FilterPayload(ctx, basePayload, none);
            var baseCount = basePayload.Count(file => !CreationClubService.RequirementFor(ctx, file).IsCreationClubOnly);
            var includedBase = nonePayload.Included.Count(file => !CreationClubService.RequirementFor(ctx, file).IsCreationClubOnly);
            // Every included file is checked against the empty profile, so a kept file with an
            // unmet requirement fails the check.
            var includedAllClaimsSatisfied = nonePayload.Included.All(file => CreationClubService.RequirementFor(ctx, file).IsSatisfied(none));
            Add(report, "TEST_NO_CC / installation planning allowed", nonePlan.Plan.Installable && none.Missing.Count == expectedCc.Count,
                $"mode={none.SkyrimMode}; expectedCc={expectedCc.Count}; missingCc={none.Missing.Count}");
            Add(report, "TEST_NO_CC / missing masters zero", nonePlan.MissingMasterErrors.Count == 0,
                $"missingMasters={nonePlan.MissingMasterErrors.Count}; skippedPlugins={nonePlan.SkippedPlugins.Count}");
            Add(report, "TEST_NO_CC / CC payload skipped", nonePayload.Skipped.Count > 0 && includedAllClaimsSatisfied,
                $"included={nonePayload.Included.Count}; skipped={nonePayload.Skipped.Count}");
            Add(report, "TEST_NO_CC / base payload unaffected", baseCount > 0 && includedBase == baseCount,
                $"baseFiles={baseCount}; includedBaseFiles={includedBase}");

            var fishing = expectedCc.FirstOrDefault(name => name.Equals("ccBGSSSE001-Fish.esm", StringComparison.OrdinalIgnoreCase));
            var zombies = expectedCc.FirstOrDefault(name => name.Equals("ccbgssse003-zombies.esl", StringComparison.OrdinalIgnoreCase));
            // The partial scenario needs both named plugins among the expected ones; otherwise it
            // records a failed fixture entry instead.
            if (fishing is null || zombies is null)
            {
                Add(report, "TEST_PARTIAL_CC / fixtures", false, "Fishing or Zombies CC plugin is absent from package requirements");
            }
            else
            {
                var partial = CreationClubService.Simulate(ctx, new[] { fishing });
                var partialPlan = CreationClubService.ResolvePluginPlan(ctx, defaultPlan, partial);
                var partialPayload = CreationClubService.FilterPayload(ctx, basePayload, partial);
                var ordered = partialPlan.Plan.OrderedEnabled.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // These checks pass trivially when the default plan does not enable the plugin.
                // Otherwise the Fishing addon must stay enabled and the zombies plugin must be
                // dropped.
                var fishingExpectedEnabled = !defaultPlan.OrderedEnabled.Contains("AI Overhaul - Fishing Addon.esp", StringComparer.OrdinalIgnoreCase) ||
                                             ordered.Contains("AI Overhaul - Fishing Addon.esp");
                var zombiesExpectedDisabled = !defaultPlan.OrderedEnabled.Contains("mihailcczombies.esp", StringComparer.OrdinalIgnoreCase) ||
                                              !ordered.Contains("mihailcczombies.esp");
                var includedFishingRule = partialPayload.IncludedCreationClubFiles.Any(file =>
                    CreationClubService.RequirementFor(ctx, file).All.Contains(fishing, StringComparer.OrdinalIgnoreCase));
                // Only All requirements are inspected, so a file that mentions the zombies plugin
                // only in Any does not break this rule.
                var excludedZombiesRule = partialPayload.Included.All(file =>
                    !CreationClubService.RequirementFor(ctx, file).All.Contains(zombies, StringComparer.OrdinalIgnoreCase));
                Add(report, "TEST_PARTIAL_CC / independent plugin selection",
                    partialPlan.MissingMasterErrors.Count == 0 && ordered.Contains(fishing) && !ordered.Contains(zombies) &&
                    fishingExpectedEnabled && zombiesExpectedDisabled,
                    $"detected={fishing}; missing={zombies}; missingMasters={partialPlan.MissingMasterErrors.Count}");
                Add(report, "TEST_PARTIAL_CC / independent payload selection", includedFishingRule && excludedZombiesRule,
                    $"includedCcFiles={partialPayload.IncludedCreationClubFiles.Count}; skipped={partialPayload.Skipped.Count}");
            }
            // The audit passes only with more than one expected plugin, and only if the no-plugin
            // run skipped at least one plugin and one file.
            Add(report, "CC audit / per-component inventory",
                expectedCc.Count > 1 && nonePlan.SkippedPlugins.Count > 0 && nonePayload.Skipped.Count > 0,
                $"ccPlugins={expectedCc.Count}; ccDependentPlugins={nonePlan.SkippedPlugins.Count}; ccDependentFiles={nonePayload.Skipped.Count}");
        }
        catch (Exception ex)
        {
            report.Tests.Add(new TestCaseResult { Name = "Unhandled exception", Passed = false, Detail = ex.ToString() });
        }
        report.CompletedAt = DateTimeOffset.UtcNow;
        // Success is computed over all entries, including any exception entry.
        report.Success = report.Tests.All(test => test.Passed);
        return report;
    }
}
