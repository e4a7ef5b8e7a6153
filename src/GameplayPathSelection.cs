namespace SolmeDor;

/// <summary>
/// Rules of the gameplay-path group: "vanilla" stands alone, any other path replaces it, and at
/// least one path is always chosen.
/// </summary>
public static class GameplayPathSelection
{
    public const string Vanilla = "vanilla";

    /// <summary>
    /// Every path can be picked or cleared, except vanilla while it is the only one chosen: clearing
    /// the last other path brings vanilla back instead.
    /// </summary>
    public static bool CanSelect(IReadOnlyCollection<UserOptionChoice> selected, string choiceId) =>
        !(choiceId.Equals(Vanilla, StringComparison.OrdinalIgnoreCase) && selected.Count == 1
          && selected.First().Id.Equals(Vanilla, StringComparison.OrdinalIgnoreCase));

    public static void Set(UserOptionGroup group, List<UserOptionChoice> selected, string choiceId, bool enabled)
    {
        var choice = group.Choices.FirstOrDefault(c => c.IsReady && c.Id.Equals(choiceId, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Недоступный путь: " + choiceId, nameof(choiceId));
        if (enabled)
        {
            if (choice.Id.Equals(Vanilla, StringComparison.OrdinalIgnoreCase)) selected.Clear();
            else selected.RemoveAll(c => c.Id.Equals(Vanilla, StringComparison.OrdinalIgnoreCase));
            if (!selected.Contains(choice)) selected.Add(choice);
            return;
        }
        selected.RemoveAll(c => c.Id.Equals(choice.Id, StringComparison.OrdinalIgnoreCase));
        // Clearing the last path falls back to vanilla.
        var vanilla = group.Choices.FirstOrDefault(c => c.Id.Equals(Vanilla, StringComparison.OrdinalIgnoreCase));
        if (selected.Count == 0 && vanilla != null) selected.Add(vanilla);
    }

    public static void Validate(IReadOnlyCollection<UserOptionChoice> selected)
    {
        if (selected.Count == 0) throw new InvalidOperationException("Выберите хотя бы один путь прохождения.");
        if (selected.Select(c => c.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != selected.Count)
            throw new InvalidOperationException("Путь прохождения выбран дважды.");
        if (selected.Count > 1 && selected.Any(c => c.Id.Equals(Vanilla, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Ванильный путь нельзя совмещать с другими путями.");
        if (selected.Any(c => !c.IsReady)) throw new InvalidOperationException("Выбран недоступный путь прохождения.");
    }
}
