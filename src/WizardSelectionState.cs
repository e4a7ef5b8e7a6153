/*
 * Tracks the wizard's current picks per option group and turns them into an InstallSelection. The
 * constructor indexes every group from all pages and seeds defaults. SelectSingle and SetMultiple
 * validate a pick, update the single- or multi-choice map and raise Changed. IsGroupActive gates
 * dependent groups on a chosen single choice. Build rejects incomplete or ambiguous state, then
 * keeps only active groups and merges their component ids with those of the matching combination
 * on each page.
 */
namespace SolmeDor;

public sealed class WizardSelectionState
{
    private readonly PackageContext _ctx;
    private readonly Dictionary<string, UserOptionGroup> _groups;
    /// <summary>
    /// Holds at most one choice per single-choice group; groups with no ready choice get no entry.
    /// </summary>
    private readonly Dictionary<string, UserOptionChoice> _single = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<UserOptionChoice>> _multiple = new(StringComparer.OrdinalIgnoreCase);
    public event Action? Changed;

    public WizardSelectionState(PackageContext ctx)
    {
        _ctx = ctx;
        // Group ids must be unique across all pages, ignoring case, or ToDictionary throws.
        _groups = ctx.UserOptions.Pages.SelectMany(page => page.EffectiveGroups()).ToDictionary(group => group.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var group in _groups.Values)
        {
            if (group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase))
            {
                _multiple[group.Id] = OptionalUiDefaults.InitialMultipleChoices(group);
            }
            else
            {
                // The default is the first recommended ready choice, else the first ready one.
                // With none ready, Build later fails for that group if it is active.
                var choice = group.Choices.FirstOrDefault(item => item.Recommended && item.IsReady) ?? group.Choices.FirstOrDefault(item => item.IsReady);
                if (choice is not null) _single[group.Id] = choice;
            }
        }
    }

    public UserOptionChoice? SelectedSingle(string groupId) => _single.TryGetValue(groupId, out var value) ? value : null;
    public IReadOnlyList<UserOptionChoice> SelectedMultiple(string groupId) => _multiple.TryGetValue(groupId, out var value) ? value : Array.Empty<UserOptionChoice>();
    /// <summary>
    /// A group is active with no condition, or when any single-choice group currently has the named
    /// choice selected. Multi-choice picks never activate a group.
    /// </summary>
    public bool IsGroupActive(UserOptionGroup group) => string.IsNullOrWhiteSpace(group.EnabledWhenChoiceId)
        || _single.Values.Any(choice => choice.Id.Equals(group.EnabledWhenChoiceId, StringComparison.OrdinalIgnoreCase));

    public void SelectSingle(string groupId, string choiceId)
    {
        if (!_groups.TryGetValue(groupId, out var group) || group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Неизвестная группа с единственным выбором: " + groupId, nameof(groupId));
        // Only ready choices can be picked, matched by id ignoring case.
        var choice = group.Choices.FirstOrDefault(item => item.Id.Equals(choiceId, StringComparison.OrdinalIgnoreCase) && item.IsReady)
            ?? throw new ArgumentException("Недоступный вариант: " + groupId + "/" + choiceId, nameof(choiceId));
        _single[groupId] = choice;
        // After a change, multi-choice groups that just became inactive are emptied, except the
        // one IsQuickLoot accepts. Inactive single picks are kept but filtered out in Build.
        foreach (var dependentGroup in _groups.Values.Where(item => !string.IsNullOrWhiteSpace(item.EnabledWhenChoiceId) && !IsGroupActive(item)))
        {
            if (!OptionalUiDefaults.IsQuickLoot(dependentGroup) && _multiple.TryGetValue(dependentGroup.Id, out var dependentSelection))
                dependentSelection.Clear();
        }
        Changed?.Invoke();
    }

    public void SetMultiple(string groupId, string choiceId, bool selected)
    {
        if (!_groups.TryGetValue(groupId, out var group) || !group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Неизвестная группа с множественным выбором: " + groupId, nameof(groupId));
        // Deselecting stays allowed in an inactive group, so stale picks can still be removed.
        if (selected && !IsGroupActive(group))
            throw new InvalidOperationException("Этот вариант доступен только вместе с выбранным оформлением интерфейса.");
        var choice = group.Choices.FirstOrDefault(userOptionChoice => userOptionChoice.Id.Equals(choiceId, StringComparison.OrdinalIgnoreCase) && userOptionChoice.IsReady)
            ?? throw new ArgumentException("Недоступный вариант: " + groupId + "/" + choiceId, nameof(choiceId));
        // The indexer cannot miss, because the constructor created a list for every multi-choice
        // group.
        var selection = _multiple[groupId];
        // The gameplay-path group's add/remove rules live entirely in GameplayPathSelection.
        if (groupId == "gameplay-path")
        {
            GameplayPathSelection.Set(group, selection, choiceId, selected);
            Changed?.Invoke(); return;
        }
        if (selected)
        {
            // Choices come from the group's own list, so reference equality keeps the selection
            // free of duplicates.
            if (!selection.Contains(choice)) selection.Add(choice);
        }
        else selection.Remove(choice);
        Changed?.Invoke();
    }

    public InstallSelection Build(string gameRoot)
    {
        // Checks run in order: folder, gameplay path, required single picks, outfit rule, then
        // combinations. The first failure throws.
        if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot)) throw new InvalidOperationException("Выберите существующую папку Skyrim.");
        if (_multiple.TryGetValue("gameplay-path", out var gameplayPath)) GameplayPathSelection.Validate(gameplayPath);
        var activeSingle = _single.Where(pair => IsGroupActive(_groups[pair.Key])).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var group in _groups.Values.Where(group => IsGroupActive(group) && !group.SelectionMode.Equals("multiple", StringComparison.OrdinalIgnoreCase)))
        {
            if (!activeSingle.ContainsKey(group.Id))
                throw new InvalidOperationException("Выберите вариант: " + group.Title);
        }
        // Choosing the additional-outfits mode requires at least one item in the
        // additional-outfits-items group.
        if (activeSingle.TryGetValue("additional-outfits-mode", out var outfitMode)
            && outfitMode.Id.Equals("additional-outfits", StringComparison.OrdinalIgnoreCase))
        {
            if (!_multiple.TryGetValue("additional-outfits-items", out var outfits) || outfits.Count == 0)
                throw new InvalidOperationException("Для Additional Outfits выберите хотя бы один наряд.");
        }
        var combinationIds = new List<string>();
        // On every page that defines combinations, exactly one must match the active single picks.
        // For example, When {a: x, b: y} matches only if group a picked x and group b picked y;
        // zero or two matches throw.
        foreach (var page in _ctx.UserOptions.Pages.Where(page => page.Combinations.Count > 0))
        {
            var matches = page.Combinations.Where(combination => combination.Matches(activeSingle)).ToList();
            if (matches.Count != 1) throw new InvalidOperationException("Не удалось однозначно собрать итоговую конфигурацию: " + page.Title);
            combinationIds.AddRange(matches[0].ComponentIds);
        }
        // The edition is fixed to "AE". Component ids merge active single picks, active multi
        // picks and combination ids, with duplicates removed ignoring case.
        return new InstallSelection
        {
            GameRoot = Path.GetFullPath(gameRoot), SkyrimEdition = "AE",
            SingleChoices = activeSingle.ToDictionary(pair => pair.Key, pair => pair.Value.Id, StringComparer.OrdinalIgnoreCase),
            MultipleChoices = _multiple.Where(pair => IsGroupActive(_groups[pair.Key])).ToDictionary(pair => pair.Key, pair => pair.Value.Select(choice => choice.Id).ToList(), StringComparer.OrdinalIgnoreCase),
            ComponentIds = activeSingle.Values.SelectMany(choice => choice.ComponentIds)
                .Concat(_multiple.Where(pair => IsGroupActive(_groups[pair.Key])).SelectMany(pair => pair.Value).SelectMany(choice => choice.ComponentIds))
                .Concat(combinationIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
    }
}
