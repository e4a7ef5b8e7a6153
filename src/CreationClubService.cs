/*
 * Works out which CC plugins a package expects and which of them the game's Data folder holds,
 * then trims a plugin plan and a payload file list to match. ExpectedPlugins is the one source of
 * the expected list; Detect and Simulate pair it with detected names in a profile, which
 * ResolvePluginPlan and FilterPayload then take. ResolvePluginPlan drops missing CC plugins and
 * then, in repeated passes, every plugin left without an enabled master. FilterPayload asks a
 * per-context DependencyIndex which CC plugins each file needs. It then sorts the files into
 * included and skipped by whether the profile meets that need.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SolmeDor;

public static class CreationClubService {
    /// <summary>
    /// Weak keys let each context's index be built once and dropped along with the context;
    /// FilterPayload and RequirementFor share it, so repeated calls for one context reuse the same
    /// cached file requirements.
    /// </summary>
    private static readonly ConditionalWeakTable<PackageContext, DependencyIndex> Indexes = new();

    /// <summary>
    /// Keeps only entries whose Kind is creation-club and whose path ends in .esm, .esl or .esp,
    /// cuts each to its bare file name, removes case-only duplicates and sorts; two entries naming
    /// ccfoo.esl and CCFOO.ESL in different folders yield one name.
    /// </summary>
    public static List<string> ExpectedPlugins(PackageContext ctx) => ctx.Package.Game.RequiredOfficialFiles
        .Where(file => file.Kind.Equals("creation-club", StringComparison.OrdinalIgnoreCase) && IsPlugin(file.RelativePath))
        .Select(file => Path.GetFileName(file.RelativePath))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    public static CreationClubProfile Detect(PackageContext ctx, string gameRoot) {
        var expected = ExpectedPlugins(ctx);
        // GetFullPath resolves a relative game root against the current directory; a plugin counts
        // as detected only if a file of that exact name sits directly in Data, and names outside
        // the expected list are never looked for.
        var dataRoot = Path.Combine(Path.GetFullPath(gameRoot), "Data");
        var detected = expected.Where(name => File.Exists(Path.Combine(dataRoot, name))).ToList();
        return new CreationClubProfile(expected, detected);
    }

    // Controlled test helper. It is not a second compatibility model: all behavior still comes from ExpectedPlugins.
    public static CreationClubProfile Simulate(PackageContext ctx, IEnumerable<string> detected) =>
        new(ExpectedPlugins(ctx), detected);

    public static CreationClubPlanResolution ResolvePluginPlan(PackageContext ctx, PluginPlan basePlan, CreationClubProfile profile) {
        var enabled = basePlan.OrderedEnabled.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Missing CC plugins are struck first so the cascade below treats them as disabled
        // masters.
        foreach (var missing in profile.Missing) enabled.Remove(missing);

        // A plugin whose master is skipped becomes inactive; report the closure rather than generating an impossible plan.
        var pluginsByName = ctx.PluginPlans.Plugins.ToDictionary(plugin => plugin.Name, StringComparer.OrdinalIgnoreCase);
        // Repeats full passes until one removes nothing. With A missing, B mastered on A and C on
        // B: if B comes before C, one pass removes both and a second confirms; if C comes first,
        // it survives pass one and falls in pass two. A master counts only if it is in the enabled
        // set, so a master never listed in OrderedEnabled also disables its child.
        bool changed;
        do {
            changed = false;
            foreach (var name in basePlan.OrderedEnabled.Where(enabled.Contains).ToList()) {
                // Names with no plugin record have no known masters and stay enabled.
                if (!pluginsByName.TryGetValue(name, out var plugin)) continue;
                if (plugin.Masters.Any(master => !enabled.Contains(master))) {
                    enabled.Remove(name);
                    changed = true;
                }
            }
        } while (changed);

        // Keeps base order and covers both the missing CC plugins and everything the cascade
        // removed.
        var skipped = basePlan.OrderedEnabled.Where(name => !enabled.Contains(name)).ToList();
        var skippedSet = skipped.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keep the full master-first order. A child skipped above must not reactivate its master.
        var newPlan = new PluginPlan {
            Id = basePlan.Id,
            DisplayName = basePlan.DisplayName,
            OrderedEnabled = basePlan.OrderedEnabled.Where(enabled.Contains).ToList(),
            ExplicitPluginsTxt = basePlan.ExplicitPluginsTxt.Where(line => !skippedSet.Contains(NormalizePluginLine(line))).ToList(),
            LoadOrderTxt = basePlan.LoadOrderTxt.Where(line => !skippedSet.Contains(NormalizePluginLine(line))).ToList(),
            EnabledCount = enabled.Count,
            DisabledCount = ctx.PluginPlans.Plugins.Count - enabled.Count,
            Installable = basePlan.Installable,
            BlockedReason = basePlan.BlockedReason
        };
        // The rebuilt plan is run through PluginPlanValidator again, and what it reports is
        // returned beside the plan and the skipped names.
        return new CreationClubPlanResolution {
            Plan = newPlan,
            SkippedPlugins = skipped,
            MissingMasterErrors = PluginPlanValidator.Validate(ctx.PluginPlans, newPlan)
        };
    }

    /// <summary>
    /// Files keep their input order within each list; each file lands in exactly one of Included or
    /// Skipped, and IncludedCreationClubFiles repeats those included files whose requirement is
    /// marked CC-only.
    /// </summary>
    public static CreationClubPayloadResolution FilterPayload(PackageContext ctx, IEnumerable<PayloadFileRecord> files, CreationClubProfile profile) {
        var index = Indexes.GetValue(ctx, key => new DependencyIndex(key));
        var result = new CreationClubPayloadResolution();
        foreach (var file in files) {
            var requirement = index.RequirementFor(file);
            if (!requirement.IsSatisfied(profile)) {
                result.Skipped.Add(file);
                continue;
            }
            result.Included.Add(file);
            if (requirement.IsCreationClubOnly) result.IncludedCreationClubFiles.Add(file);
        }
        return result;
    }

    /// <summary>
    /// Returns the same cached per-file requirement that FilterPayload uses, so callers see the
    /// rule that decided inclusion.
    /// </summary>
    public static CreationClubFileRequirement RequirementFor(PackageContext ctx, PayloadFileRecord file) =>
        Indexes.GetValue(ctx, key => new DependencyIndex(key)).RequirementFor(file);

    /// <summary>
    /// Strips whitespace and leading asterisks, so a line like " *ccfoo.esl" matches the plain name
    /// in the skipped set, which ignores case.
    /// </summary>
    private static string NormalizePluginLine(string line) => line.Trim().TrimStart('*');

    /// <summary>
    /// The extension test ignores case; a path with no extension yields an empty string and is not
    /// a plugin.
    /// </summary>
    private static bool IsPlugin(string path) {
        var extension = Path.GetExtension(path);
        return extension.Equals(".esm", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".esl", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".esp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Built once per context, it records which expected CC plugins each plugin needs, directly or
    /// through its masters, plus name tokens for every expected plugin, and answers per-file
    /// requirements from these tables.
    /// </summary>
    private sealed class DependencyIndex {
        private readonly List<string> _expected;
        private readonly Dictionary<string, HashSet<string>> _pluginDependencies;
        private readonly List<Descriptor> _descriptors;
        /// <summary>
        /// Holds a stem and closed CC dependency set for each plugin needing at least one CC
        /// plugin.
        /// </summary>
        private readonly List<(string, HashSet<string>)> _dependentPluginStems;
        /// <summary>
        /// The key is the raw path and source compared case-sensitively, so case-only variants are
        /// resolved and stored separately.
        /// </summary>
        private readonly ConcurrentDictionary<(string RelativePath, string Source), CreationClubFileRequirement> _fileRequirements = new();

        public DependencyIndex(PackageContext ctx) {
            _expected = CreationClubService.ExpectedPlugins(ctx);
            var ccSet = _expected.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The plugin dependency graph is closed here so loose source/BSA paths need no recursive rescanning.
            _pluginDependencies = ctx.PluginPlans.Plugins.ToDictionary(
                plugin => plugin.Name,
                plugin => plugin.Masters.Where(ccSet.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
            // Pushes dependency sets down master chains until a pass adds nothing. Example: X has
            // master ccfoo.esl and Y has master X.esp; pass one gives Y {ccfoo.esl}, pass two adds
            // nothing and ends. Masters with no plugin record contribute nothing.
            bool changed;
            do {
                changed = false;
                foreach (var plugin in ctx.PluginPlans.Plugins) {
                    var destination = _pluginDependencies[plugin.Name];
                    foreach (var parent in plugin.Masters)
                        if (_pluginDependencies.TryGetValue(parent, out var inherited))
                            foreach (var child in inherited) changed |= destination.Add(child);
                }
            } while (changed);

            _descriptors = _expected.Select(name => new Descriptor(name)).ToList();
            // Plugins with no CC dependency are left out because matching them could add nothing;
            // longest stems come first, which the archive match relies on when it stops at its
            // first hit.
            _dependentPluginStems = _pluginDependencies
                .Where(pair => pair.Value.Count > 0)
                .Select(pair => (Path.GetFileNameWithoutExtension(pair.Key), pair.Value))
                .OrderByDescending(pair => pair.Item1.Length)
                .ToList();
        }

        public CreationClubFileRequirement RequirementFor(PayloadFileRecord file) =>
            _fileRequirements.GetOrAdd((file.RelativePath, file.Source), _ => ResolveRequirement(file));

        /// <summary>
        /// Fills all with required names and any with at-least-one names through five separate
        /// checks: direct plugin name, archive name, path segment, strong token, and listed source
        /// rules; then a fallback covers unmatched CC-looking files.
        /// </summary>
        private CreationClubFileRequirement ResolveRequirement(PayloadFileRecord file) {
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var any = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Forward slashes become backslashes so the segment split and the creationclub folder
            // test work for either separator.
            var normalized = file.RelativePath.Replace('/', '\\');
            var fileName = Path.GetFileName(normalized);
            var fileStem = Path.GetFileNameWithoutExtension(fileName);

            // Plugin assets are required only when that plugin is actually enabled for this client.
            if (_pluginDependencies.TryGetValue(fileName, out var direct)) all.UnionWith(direct);
            var extension = Path.GetExtension(fileName);

            // BSA/BA2 assets are the one deliberate exception to plugin-first scoping. Some archives can
            // contain loose/embedded assets in a bundle folder with a different name, but any edition that
            // installs the archive is using that particular plugin dependency.
            if (extension.Equals(".bsa", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ba2", StringComparison.OrdinalIgnoreCase)) {
                // Only the first matching stem counts: with stems "Foo - Bar" and "Foo", archive
                // "Foo - Bar - Textures.ba2" matches "Foo - Bar" first because longer stems come
                // first, and "Foo" is never tried.
                foreach (var item in _dependentPluginStems) {
                    var pluginStem = item.Item1;
                    var dependencies = item.Item2;
                    if (fileStem.Equals(pluginStem, StringComparison.OrdinalIgnoreCase) ||
                        fileStem.StartsWith(pluginStem + " - ", StringComparison.OrdinalIgnoreCase)) {
                        all.UnionWith(dependencies);
                        break;
                    }
                }
            }

            // Loose files in a shared "bundle" folder do not live inside the plugin-owned folder, but their
            // path still often names the exact module that owns them. Keep this as a path-segment match: a
            // global substring search would put every module into every shared bundle asset.
            var pathSegments = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // Unlike the archive loop, every matching stem adds its set, and the file name is
            // itself a segment, so both a folder named Foo and a file named Foo.esp pick up Foo's
            // dependencies.
            foreach (var item in _dependentPluginStems) {
                var pluginStem = item.Item1;
                var dependencies = item.Item2;
                if (pathSegments.Any(segment => segment.Equals(pluginStem, StringComparison.OrdinalIgnoreCase) ||
                                                segment.Equals(pluginStem + ".esp", StringComparison.OrdinalIgnoreCase) ||
                                                segment.Equals(pluginStem + ".esm", StringComparison.OrdinalIgnoreCase) ||
                                                segment.Equals(pluginStem + ".esl", StringComparison.OrdinalIgnoreCase)))
                    all.UnionWith(dependencies);
            }

            // These strong tokens are load-bearing and long enough to avoid short-word false positives.
            var searchable = normalized + "|" + file.Source;
            // A hit on any token of an expected plugin adds that expected plugin itself to all.
            foreach (var descriptor in _descriptors) {
                if (descriptor.StrongTokens.Any(token => searchable.Contains(token, StringComparison.OrdinalIgnoreCase)))
                    all.Add(descriptor.Name);
            }

            // Known source overrides carry rules that cannot be reliably inferred by path alone.
            ApplyKnownSourceRules(file.Source, all, any);

            // If a CC path/source is unknown, keep it for any CC edition rather than baking it into every edition.
            var isCcPath = normalized.Contains("\\creationclub\\", StringComparison.OrdinalIgnoreCase);
            var isExclusiveSource = IsExclusiveCreationClubSource(file.Source);
            // The fallback fires only when no check above matched anything; putting every expected
            // plugin in any lets one detected CC plugin of any kind satisfy the file.
            if ((isCcPath || isExclusiveSource) && all.Count == 0 && any.Count == 0) any.UnionWith(_expected);

            var result = new CreationClubFileRequirement();
            result.All.AddRange(all.OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
            // An at-least-one set that already holds a name required in All is met by All, so Any
            // stays empty and each plugin appears in at most one list.
            if (!any.Overlaps(all)) result.Any.AddRange(any.OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Markers are case-insensitive substring tests on the source, so one also fires inside a
        /// longer source name containing it; each alias goes through AddByAlias and may add
        /// nothing.
        /// </summary>
        private void ApplyKnownSourceRules(string source, HashSet<string> all, HashSet<string> any) {
            AddAllWhen(source, all, "CC Farming", "vsvsse004");
            AddAllWhen(source, all, "Goldenhills", "vsvsse004");
            AddAllWhen(source, all, "CC Goblins", "bgssse040");
            AddAllWhen(source, all, "Mihail's CC Goblins", "bgssse040");
            AddAllWhen(source, all, "CC Zombies", "bgssse003");
            AddAllWhen(source, all, "cc zombies", "bgssse003");
            AddAllWhen(source, all, "CC Arcane Accessories", "bgssse014");
            AddAllWhen(source, all, "CC Camping", "qdrsse002");
            AddAllWhen(source, all, "CC Myrwatch", "eejsse002");
            if (source.Contains("Broken Baskets CC Textures", StringComparison.OrdinalIgnoreCase)) {
                // These overrides require at least one of the following modules.
                AddByAlias(any, "eejsse001");
                // An alias that is no expected plugin's strong token is dropped without notice, so
                // this set can end up empty, and the fallback may then fill it.
                AddByAlias(any, "eejsse002");
                AddByAlias(any, "eejsse003");
                AddByAlias(any, "eejsse004");
                AddByAlias(any, "eejsse005");
            }
        }
        private void AddAllWhen(string source, HashSet<string> destination, string marker, string alias) {
            if (source.Contains(marker, StringComparison.OrdinalIgnoreCase)) AddByAlias(destination, alias);
        }

        private void AddByAlias(HashSet<string> destination, string alias) {
            // The alias must equal a whole strong token, not a substring, and the first descriptor
            // in expected-list order wins; tokens under seven characters never exist, so a shorter
            // alias matches nothing.
            var descriptor = _descriptors.FirstOrDefault(item => item.StrongTokens.Contains(alias, StringComparer.OrdinalIgnoreCase));
            if (descriptor != null) destination.Add(descriptor.Name);
        }

        /// <summary>
        /// A case-insensitive substring hit on any listed marker makes the source exclusive; its
        /// only use is to enable the catch-all fallback.
        /// </summary>
        private static bool IsExclusiveCreationClubSource(string source) => new[] {
            "CC_Content_Anniversary_Cleaned", "CBBE AE-CC Outfits", "Unofficial Creation Club Content Patch",
            "Unofficial Skyrim Creation Club Content Patch", "CC Farming - Tweaks", "Mihail's CC Goblins",
            "DF - Creatures by Xtudo - Mihails CC Zombies", "Creation Club Asset Patch", "CC - Adjustments Rebalancing and Variants",
            "BruvRamm_CC_Russian", "Creation Club content bundle", "Broken Baskets CC Textures", "CC Arcane Accessories",
            "Solrotor - Mihail CC Zombies", "Grass Fixes for Creation Club Mods", "CC Camping", "Mihail's CC Zombies",
            "cc zombies overhaul"
        }.Any(marker => source.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class Descriptor {
        public string Name { get; }
        public List<string> StrongTokens { get; }

        public Descriptor(string name) {
            Name = name;
            var stem = Path.GetFileNameWithoutExtension(name);
            // Example: ccxyz0012-longname.esl gives stem ccxyz0012-longname, serial
            // xyz0012-longname, beforeDash xyz0012 and suffix longname.
            var serial = stem.StartsWith("cc", StringComparison.OrdinalIgnoreCase) ? stem[2..] : stem;
            var dash = serial.IndexOfAny(['-', '_']);
            var beforeDash = dash >= 0 ? serial[..dash] : serial;
            var suffix = dash >= 0 ? serial[(dash + 1)..] : "";
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { stem, serial, beforeDash };
            // When beforeDash is letters then digits, the number is padded again to two and three
            // digits, so xyz0012 also yields xyz12 and xyz012.
            var directory = System.Text.RegularExpressions.Regex.Match(beforeDash, "^(?<letters>[a-z]+)(?<number>[0-9]+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (directory.Success && int.TryParse(directory.Groups["number"].Value, out var number)) {
                var letters = directory.Groups["letters"].Value;
                tokens.Add(letters + number.ToString("D2"));
                tokens.Add(letters + number.ToString("D3"));
            }
            if (suffix.Length >= 8) tokens.Add(suffix);
            // Tokens under seven characters are dropped and the rest are sorted longest first; the
            // example keeps ccxyz0012-longname, xyz0012-longname, longname and xyz0012, losing
            // both padded forms.
            StrongTokens = tokens.Where(token => token.Length >= 7).OrderByDescending(token => token.Length).ToList();
        }
    }
}
