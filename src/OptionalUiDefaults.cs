/*
 * Picks the initially selected choices of a multi-choice group. The QuickLoot group preselects
 * only a ready "quickloot" choice unless a saved selection set "ui-presentation" to "ui-modern".
 * Other groups restore their saved ids without case and start empty when nothing is saved.
 */
namespace SolmeDor;

internal static class OptionalUiDefaults
{
    internal static bool IsQuickLoot(UserOptionGroup group) => group.Id.Equals("ui-quickloot-options", StringComparison.OrdinalIgnoreCase);

    internal static List<UserOptionChoice> InitialMultipleChoices(UserOptionGroup group, InstallSelection? saved = null)
    {
        if (IsQuickLoot(group) &&
            (saved == null || !string.Equals(saved.SingleChoices.GetValueOrDefault("ui-presentation"), "ui-modern", StringComparison.OrdinalIgnoreCase)))
            return group.Choices.Where(c => c.IsReady && c.Id.Equals("quickloot", StringComparison.OrdinalIgnoreCase)).ToList();
        return group.Choices.Where(c => saved?.MultipleChoices.GetValueOrDefault(group.Id)?.Contains(c.Id, StringComparer.OrdinalIgnoreCase) == true).ToList();
    }
}
