/*
 * Records the answers a user gave in an install wizard and checks them against a package's option
 * pages before they are reused. InstallSelection holds single answers keyed by group id,
 * multi-select answers as lists, and component ids, and derives several views from them.
 * InstallSelectionPersistence copies a selection into an InstallState, and Restore rebuilds it
 * from a saved copy or, when none was saved, through Recover from installed components. Every
 * restored or recovered selection passes through Validate, which throws InvalidDataException on
 * any mismatch. JsonSupport supplies the serializer settings for these records.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolmeDor
{
    /// <summary>
    /// Percent uses PercentOverride clamped to 0..100 first, then the byte ratio, then the archive
    /// ratio, else 0. For example, 250 of 1000 bytes gives 25, 3 of 4 archives with TotalBytes 0
    /// gives 75, and an override of 150 gives 100. The archive product is taken as long, so large
    /// counts cannot overflow int.
    /// </summary>
    public sealed class InstallProgress { public int ProcessedArchives { get; init; } public int TotalArchives { get; init; } public long ProcessedBytes { get; init; } public long TotalBytes { get; init; } public string Stage { get; init; } = string.Empty; public int? PercentOverride { get; init; } public int Percent => PercentOverride.HasValue ? Math.Clamp(PercentOverride.Value, 0, 100) : TotalBytes > 0 ? (int)Math.Clamp(ProcessedBytes * 100 / TotalBytes, 0L, 100L) : TotalArchives > 0 ? (int)Math.Clamp(ProcessedArchives * 100L / TotalArchives, 0L, 100L) : 0; }

    public sealed class InstallSelection
    {
        public string GameRoot { get; set; } = "";
        /// <summary>
        /// Validate rejects any edition other than "AE", so this default is the only accepted
        /// value.
        /// </summary>
        public string SkyrimEdition { get; set; } = "AE";
        public Dictionary<string, string> SingleChoices { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> MultipleChoices { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> ComponentIds { get; set; } = new();
        /// <summary>
        /// Each read builds a new case-insensitive dictionary filtered by key prefix, so editing
        /// the result never changes SingleChoices.
        /// </summary>
        public Dictionary<string, string> CbbeConfiguration => SingleChoices.Where(pair => pair.Key.StartsWith("cbbe-", StringComparison.OrdinalIgnoreCase)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> SkySightConfiguration => SingleChoices.Where(pair => pair.Key.StartsWith("skysight-", StringComparison.OrdinalIgnoreCase)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns "vanilla" when the group was never answered, and AdditionalOutfitsMode below
        /// falls back to "vanilla-friendly" the same way.
        /// </summary>
        public string HeavyArmorMode => SingleChoices.TryGetValue("girls-heavy", out var value) ? value : "vanilla";
        public string AdditionalOutfitsMode => SingleChoices.TryGetValue("additional-outfits-mode", out var value) ? value : "vanilla-friendly";
        /// <summary>
        /// Returns a copy of the stored list, so callers cannot add outfits through this property.
        /// </summary>
        public List<string> AdditionalOutfits => MultipleChoices.TryGetValue("additional-outfits-items", out var value) ? value.ToList() : new();
        /// <summary>
        /// Removes duplicate ids ignoring case and keeps the first spelling and order, so
        /// ["A","a","B"] becomes ["A","B"].
        /// </summary>
        public static InstallSelection FromComponents(IEnumerable<string> componentIds) { var ids = componentIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList(); return new() { SkyrimEdition = "AE", ComponentIds = ids }; }
    }

    public static class InstallSelectionPersistence
    {
        /// <summary>
        /// Both dictionaries and every list inside MultipleChoices are copied, so later edits to
        /// the copy never reach the source.
        /// </summary>
        public static InstallSelection Copy(InstallSelection source) => new()
        {
            GameRoot = source.GameRoot,
            SkyrimEdition = source.SkyrimEdition,
            SingleChoices = new(source.SingleChoices, StringComparer.OrdinalIgnoreCase),
            MultipleChoices = source.MultipleChoices.ToDictionary(p => p.Key, p => p.Value.ToList(), StringComparer.OrdinalIgnoreCase),
            ComponentIds = source.ComponentIds.ToList()
        };
        public static void Save(InstallState state, InstallSelection selection)
        {
            state.Selection = Copy(selection);
            // ComponentIds is replaced by the state's SelectedComponents, so the state must
            // already hold its final component list when Save is called.
            state.Selection.ComponentIds = state.SelectedComponents.ToList();
            state.SkyrimEdition = selection.SkyrimEdition;
            // These flattened fields mirror the derived views at save time. Each view is a new
            // collection, so the state does not share them with the selection.
            state.CbbeConfiguration = selection.CbbeConfiguration;
            state.SkySightConfiguration = selection.SkySightConfiguration;
            state.HeavyArmorMode = selection.HeavyArmorMode;
            state.AdditionalOutfitsMode = selection.AdditionalOutfitsMode;
            state.AdditionalOutfits = selection.AdditionalOutfits;
        }
        public static InstallSelection Restore(PackageContext ctx, InstallState state)
        {
            // A state saved without a Selection falls back to rebuilding answers from its
            // component list.
            var selection = state.Selection is not null ? Copy(state.Selection) : Recover(ctx, state.SelectedComponents);
            // The state's game root always wins over the one stored in the saved selection.
            selection.GameRoot = state.GameRoot;
            Validate(ctx, selection, state.SelectedComponents);
            return selection;
        }
        public static void Validate(PackageContext ctx, InstallSelection selection, IEnumerable<string>? expectedComponents = null)
        {
            if (!selection.SkyrimEdition.Equals("AE", StringComparison.OrdinalIgnoreCase) || selection.ComponentIds.Contains("skyrim-se", StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Клиент Solrotor поддерживает только профиль AE 1.6.1170.");
            // ToDictionary throws if two groups on any pages share an id ignoring case, so group
            // ids must be unique across the whole package.
            var groups = ctx.UserOptions.Pages.SelectMany(p => p.EffectiveGroups()).ToDictionary(g => g.Id, StringComparer.OrdinalIgnoreCase);
            // A package without option questions has no answers to check;
            // its components only need to resolve.
            if (groups.Count == 0) { ComponentPlanner.Resolve(ctx.Package, selection.ComponentIds); return; }
            foreach (var answer in selection.SingleChoices)
            {
                // Each single answer must name a known group that is not multi-select, and a ready
                // choice in that group.
                if (!groups.TryGetValue(answer.Key, out var group) || group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase) || !group.Choices.Any(c => c.IsReady && c.Id.Equals(answer.Value, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Сохранён неизвестный вариант: " + answer.Key + "/" + answer.Value);
            }
            foreach (var answer in selection.MultipleChoices)
            {
                // A multi-select answer fails if its group is not multi-select, if it repeats an
                // id ignoring case (["a","A"] gives 1 distinct of 2), or if any id is not a ready
                // choice.
                if (!groups.TryGetValue(answer.Key, out var group) || !group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase) || answer.Value.Distinct(StringComparer.OrdinalIgnoreCase).Count() != answer.Value.Count || answer.Value.Any(id => !group.Choices.Any(c => c.IsReady && c.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("Сохранена недопустимая группа вариантов: " + answer.Key);
            }

            // Only single answers can enable groups; a group is enabled when any chosen single
            // choice id equals its EnabledWhenChoiceId.
            var active = selection.SingleChoices.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups.Values.Where(g => string.IsNullOrEmpty(g.EnabledWhenChoiceId) || active.Contains(g.EnabledWhenChoiceId)))
            {
                // Every enabled single-select group must be answered, while an enabled
                // multi-select group may be absent.
                if (!group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase) && !selection.SingleChoices.ContainsKey(group.Id)) throw new InvalidDataException($"Требуется повторно выбрать: {group.Title}");
            }
            foreach (var group in groups.Values.Where(g => !string.IsNullOrEmpty(g.EnabledWhenChoiceId) && !active.Contains(g.EnabledWhenChoiceId)))
            {
                // A disabled group may not keep a single answer, but an empty multi-select list
                // for it is tolerated.
                if (selection.SingleChoices.ContainsKey(group.Id) || selection.MultipleChoices.TryGetValue(group.Id, out var hidden) && hidden.Count > 0) throw new InvalidDataException($"Сохранён ответ для отключённой группы: {group.Title}");
            }
            // Single throws if a group holds two choices whose ids differ only in case, so choice
            // ids must be unique within a group.
            var single = selection.SingleChoices.ToDictionary(p => p.Key, p => groups[p.Key].Choices.Single(c => c.Id.Equals(p.Value, StringComparison.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase);
            var ids = new List<string>(single.Values.SelectMany(c => c.ComponentIds));
            ids.AddRange(selection.MultipleChoices.SelectMany(p => p.Value.SelectMany(id => groups[p.Key].Choices.Single(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ComponentIds)));
            foreach (var page in ctx.UserOptions.Pages)
            {
                if (page.Combinations.Count == 0) continue;
                // Each page that defines combinations must have exactly one combination matching
                // the single answers; zero or several matches both throw. The winner's components
                // join the answers' own.
                var matching = page.Combinations.Where(c => c.Matches(single)).ToList();
                if (matching.Count != 1) throw new InvalidDataException("Неоднозначная конфигурация: " + page.Title);
                ids.AddRange(matching[0].ComponentIds);
            }
            if (groups.TryGetValue("gameplay-path", out var gameplay))
            {
                // A missing gameplay-path answer is passed on as an empty list rather than
                // skipped.
                var answers = selection.MultipleChoices.GetValueOrDefault(gameplay.Id, new List<string>());
                GameplayPathSelection.Validate(answers.Select(id => gameplay.Choices.Single(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).ToList());
            }
            // The mode check here is case-sensitive, unlike the group and choice lookups above.
            if (selection.AdditionalOutfitsMode == "additional-outfits" && selection.AdditionalOutfits.Count == 0) throw new InvalidDataException("Для Additional Outfits выберите хотя бы один наряд.");
            // The components implied by the saved answers must resolve to
            // exactly the components that are expected to be installed.
            var intended = ComponentPlanner.Resolve(ctx.Package, ids).Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Both sides go through the same Resolve, so the answers and the expected list are
            // compared in the same resolved form. SetEquals ignores order and case.
            var expected = ComponentPlanner.Resolve(ctx.Package, expectedComponents ?? selection.ComponentIds).Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!intended.SetEquals(expected)) throw new InvalidDataException("Ответы мастера не соответствуют установленным компонентам. Автоматическое применение остановлено.");
        }
        /// <summary>
        /// Rebuilds answers that were never recorded from the installed component
        /// set, accepting only choices whose component lists match exactly, and
        /// validates the result.
        /// </summary>
        public static InstallSelection Recover(PackageContext ctx, IEnumerable<string> components)
        {
            var selection = InstallSelection.FromComponents(components);
            // Case-insensitive set of the installed ids that every match below is tested against.
            var selected = selection.ComponentIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var groups = ctx.UserOptions.Pages.SelectMany(p => p.EffectiveGroups()).ToList();
            foreach (var page in ctx.UserOptions.Pages.Where(p => p.Combinations.Count > 0))
            {
                var owned = page.Combinations.SelectMany(c => c.ComponentIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var present = selected.Where(owned.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // For example, with combinations X{a,b} and Y{a} and installed {a,b,z}, owned is
                // {a,b}, present is {a,b}, and only X matches.
                var matches = page.Combinations.Where(c => present.SetEquals(c.ComponentIds)).ToList();
                // An answer is taken only when every exactly matching
                // combination agrees on it.
                foreach (var key in matches.SelectMany(c => c.When.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var values = matches.Select(c => c.When.GetValueOrDefault(key)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // The answer is set only when all matching combinations yield one non-null
                    // value for the key.
                    if (values.Count == 1 && values[0] is not null) selection.SingleChoices[key] = values[0]!;
                }
            }
            foreach (var group in groups)
            {
                // Ready choices that install at least one component, all of them installed.
                var exact = group.Choices.Where(c => c.IsReady && c.ComponentIds.Count > 0 && c.ComponentIds.All(selected.Contains)).ToList();
                // Multi-select groups always receive every matching choice, possibly none, and
                // this overwrites anything set earlier.
                if (group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase)) selection.MultipleChoices[group.Id] = exact.Select(c => c.Id).ToList();
                else if (exact.Count == 1) selection.SingleChoices[group.Id] = exact[0].Id;
                // A choice whose components all lie within another matching choice's is not an
                // exact match of what was installed, so the widest one is taken.
                else if (exact.Where(c => !exact.Any(o => o.ComponentIds.Count > c.ComponentIds.Count && c.ComponentIds.All(o.ComponentIds.Contains))).ToList() is [var widest]) selection.SingleChoices[group.Id] = widest.Id;
                else if (!selection.SingleChoices.ContainsKey(group.Id) && exact.Count == 0)
                {
                    // With no matching choice, fall back to the only ready
                    // choice that installs no components, if there is one.
                    var empty = group.Choices.Where(c => c.IsReady && c.ComponentIds.Count == 0).ToList();
                    if (empty.Count == 1) selection.SingleChoices[group.Id] = empty[0].Id;
                }
            }
            // The outfit mode is derived from whether any outfit items were recovered, replacing
            // any answer taken from combinations.
            if (groups.Any(g => g.Id == "additional-outfits-mode")) selection.SingleChoices["additional-outfits-mode"] = selection.AdditionalOutfits.Count > 0 ? "additional-outfits" : "vanilla-friendly";
            // An empty gameplay-path answer means {vanilla}.
            if (selection.MultipleChoices.TryGetValue("gameplay-path", out var gameplayAnswers) && gameplayAnswers.Count == 0) gameplayAnswers.Add("vanilla");
            // Computed after every single answer is in place, so enabling reflects the final
            // recovered answers.
            var active = selection.SingleChoices.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Answers for disabled groups are cleared.
            foreach (var group in groups.Where(g => !string.IsNullOrEmpty(g.EnabledWhenChoiceId) && !active.Contains(g.EnabledWhenChoiceId)))
            { selection.SingleChoices.Remove(group.Id); selection.MultipleChoices.Remove(group.Id); }
            // Checks the recovered answers against the selection's own component ids, so answers
            // that cannot reproduce the installed set throw here.
            Validate(ctx, selection);
            return selection;
        }
    }

    /// <summary>
    /// Persisted install record. The flattened answer fields duplicate views of Selection and are
    /// written by InstallSelectionPersistence.Save.
    /// </summary>
    public sealed class InstallState
    {
        public string PackId { get; set; } = "";
        public string PackVersion { get; set; } = "";
        public string BuildId { get; set; } = "";
        public string GameRoot { get; set; } = "";
        public string SkyrimEdition { get; set; } = "";
        public Dictionary<string, string> CbbeConfiguration { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> SkySightConfiguration { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string HeavyArmorMode { get; set; } = "";
        public string AdditionalOutfitsMode { get; set; } = "";
        public List<string> AdditionalOutfits { get; set; } = new();
        public List<UpdateFileDefinition> ReleaseFiles { get; set; } = new();
        public List<UpdateDeleteDefinition> ReleaseDeletes { get; set; } = new();
        public List<string> InstalledUpdates { get; set; } = new();
        public DateTimeOffset InstalledAt { get; set; }
        public bool IsInstalled { get; set; }
        public string PluginPlan { get; set; } = "";
        public List<string> DetectedCreationClubPlugins { get; set; } = new();
        public List<string> MissingCreationClubPlugins { get; set; } = new();
        public List<string> SelectedComponents { get; set; } = new();
        /// <summary>
        /// Null for states written without answers; Restore then falls back to Recover.
        /// </summary>
        public InstallSelection? Selection { get; set; }
        public PluginPlan? ResolvedPluginPlan { get; set; }
        public List<InstalledFileState> Files { get; set; } = new();
        public List<ProfileFileState> ProfileFiles { get; set; } = new();
        public List<string> Log { get; set; } = new();
    }

    public static class JsonSupport
    {
        /// <summary>
        /// Writes camelCase names with indentation, reads names ignoring case, and omits null
        /// properties, so a null Selection is left out and reads back as null.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
