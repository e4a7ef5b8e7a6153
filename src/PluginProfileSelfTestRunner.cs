/*
 * Builds a fresh run folder holding a profile and a Data folder, fills Data with placeholder files
 * for the default plan's plugins plus one extra plugin, and seeds hand-made plugins.txt and
 * loadorder.txt. It then calls PluginProfileSynchronizer.Synchronize and compares the rewritten
 * files with the plan. Verify is called twice, first on the synchronised profile and then on one
 * whose plugin lines were reversed. Each outcome is recorded as a TestCaseResult in one
 * SelfTestReport.
 */
namespace SolmeDor;

/// <summary>
/// Synchronises a throwaway profile and Data folder with the package's default plugin plan and
/// checks the written plugins.txt and loadorder.txt, the kept user lines and drift detection.
/// </summary>
public static class PluginProfileSelfTestRunner
{
    /// <summary>
    /// Written to Data and to both seeded lists; the checks expect its enabled line to survive
    /// synchronisation.
    /// </summary>
    private const string UserPlugin = "SelfTestUserMod.esp";

    public static SelfTestReport Run(string appRoot, string runsRoot)
    {
        var report = new SelfTestReport { Kind = "plugin-profile", StartedAt = DateTimeOffset.UtcNow };
        void Add(string name, bool passed, string detail = "") => report.Tests.Add(new TestCaseResult { Name = name, Passed = passed, Detail = detail });
        try
        {
            var context = PackageContext.Load(appRoot);
            // First throws when no plan has the default id; the catch below turns that into a
            // single failed test, so the report fails.
            var plan = context.PluginPlans.Plans.First(p => p.Id.Equals(context.PluginPlans.DefaultPlan, StringComparison.OrdinalIgnoreCase));
            // A new GUID-named folder per run keeps separate runs from reading each other's files.
            var run = Path.Combine(Path.GetFullPath(runsRoot), "run-" + Guid.NewGuid().ToString("N"));
            string profile = Path.Combine(run, "profile"), data = Path.Combine(run, "Data");
            Directory.CreateDirectory(profile); Directory.CreateDirectory(data);
            foreach (var plugin in plan.OrderedEnabled.Append(UserPlugin)) File.WriteAllText(Path.Combine(data, plugin), "self-test plugin");
            // The user's list puts a managed plugin first and adds a plugin of their own.
            var managedFirst = plan.OrderedEnabled.LastOrDefault() ?? "";
            File.WriteAllLines(Path.Combine(profile, "plugins.txt"), ["# user comment", "*" + managedFirst, "*" + UserPlugin]);
            File.WriteAllLines(Path.Combine(profile, "loadorder.txt"), [managedFirst, UserPlugin]);

            PluginProfileSynchronizer.Synchronize(profile, data, plan);
            var plugins = File.ReadAllLines(Path.Combine(profile, "plugins.txt"));
            var loadOrder = File.ReadAllLines(Path.Combine(profile, "loadorder.txt"));
            var expectedPlugins = plan.ExplicitPluginsTxt.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            Add("managed header written first", plugins.FirstOrDefault() == PluginProfileSynchronizer.Header && loadOrder.FirstOrDefault() == PluginProfileSynchronizer.Header);
            Add("plugins.txt in plan order", plugins.Where(l => !l.StartsWith("#")).Take(expectedPlugins.Count).SequenceEqual(expectedPlugins, StringComparer.OrdinalIgnoreCase), string.Join(", ", plugins));
            Add("loadorder.txt in plan order", loadOrder.Where(l => !l.StartsWith("#")).Take(plan.LoadOrderTxt.Count).SequenceEqual(plan.LoadOrderTxt, StringComparer.OrdinalIgnoreCase), string.Join(", ", loadOrder));
            // Exactly one line naming managedFirst shows that the copy the user put at the top was
            // not written a second time.
            Add("user plugin and comment kept", plugins.Contains("*" + UserPlugin) && plugins.Contains("# user comment") && plugins.Count(l => l.TrimStart('*').Equals(managedFirst, StringComparison.OrdinalIgnoreCase)) == 1);
            Add("synchronised profile verifies", PluginProfileSynchronizer.Verify(profile, data, plan).Count == 0);

            // A drifted profile: the managed order reversed by hand.
            File.WriteAllLines(Path.Combine(profile, "plugins.txt"), plugins.Where(l => !l.StartsWith("#")).Reverse());
            var drift = PluginProfileSynchronizer.Verify(profile, data, plan);
            // Reversing zero or one plugin line changes nothing, so drift is only demanded when at
            // least two plugins are enabled.
            Add("drifted profile reported", plan.OrderedEnabled.Count < 2 || drift.Count > 0, string.Join("; ", drift));
        }
        catch (Exception ex) { Add("plugin profile self-test execution", false, ex.ToString()); }
        report.CompletedAt = DateTimeOffset.UtcNow;
        // At least one recorded test is required, so an empty report never counts as success.
        report.Success = report.Tests.Count > 0 && report.Tests.All(t => t.Passed);
        return report;
    }
}
