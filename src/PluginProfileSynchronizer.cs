/*
 * Rewrites a profile's plugins.txt and loadorder.txt. Entries from the plugin plan come first, in
 * plan order, followed by the profile's own entries that the plan does not manage, and the written
 * files are then checked. Synchronize gathers the managed names and merges each existing file
 * through MergeEntries. It keeps earlier '#' lines under a fresh header, writes both files through
 * a temporary file, and runs Verify on what is now on disk. ReadEntries, Verify, IsPluginName and
 * NormalizePluginName share one rule for a plugin line: a bare file name ending in .esp, .esm or
 * .esl, ignoring letter case, surrounding spaces and leading '*' marks.
 */
using System.Text;

namespace SolmeDor;

/// <summary>
/// Keeps profile plugin lists aligned with the complete build manifest.
///
/// User/vanilla entries are preserved whenever they do not collide with files managed
/// by the release. Managed entries use the exact order and activation state from the plugin plan.
/// </summary>
internal static class PluginProfileSynchronizer
{
    /// <summary>
    /// Written as the first line of both files; ReadComments drops earlier lines starting with this
    /// prefix, so repeated runs keep a single header.
    /// </summary>
    internal const string Header = "# Управляется Solrotor Extended; порядок плагинов синхронизирован с manifest";

    private static readonly HashSet<string> PluginExtensions = new(
        new[] { ".esp", ".esm", ".esl" },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Files are written as UTF-8 without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static PluginProfileSyncResult Synchronize(
        string profileRoot,
        string dataRoot,
        PluginPlan plan,
        IEnumerable<string>? managedPluginNames = null,
        Action<string>? log = null)
    {
        Directory.CreateDirectory(profileRoot);

        var pluginsPath = Path.Combine(profileRoot, "plugins.txt");
        var loadOrderPath = Path.Combine(profileRoot, "loadorder.txt");

        // Managed names combine the caller's extra list with every name in both plan lists. An
        // existing entry with any of these names loses its old position, so a managed plugin
        // absent from one plan list disappears from that file.
        var desiredNames = new List<string>(managedPluginNames ?? Array.Empty<string>());
        desiredNames.AddRange(plan.ExplicitPluginsTxt.Select(NormalizePluginName));
        desiredNames.AddRange(plan.LoadOrderTxt.Select(NormalizePluginName));
        var managedNames = desiredNames
            .Where(IsPluginName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var existingPlugins = ReadEntries(pluginsPath);
        var existingLoadOrder = ReadEntries(loadOrderPath);

        var pluginsEntries = MergeEntries(existingPlugins, plan.ExplicitPluginsTxt, managedNames, explicitList: true);
        var loadOrderEntries = MergeEntries(existingLoadOrder, plan.LoadOrderTxt, managedNames, explicitList: false);

        // Comments must be read before WriteAtomically replaces the files; read afterwards, they
        // would hold only the new header.
        var pluginsComments = ReadComments(pluginsPath);
        var loadOrderComments = ReadComments(loadOrderPath);

        WriteAtomically(pluginsPath, new[] { Header }.Concat(pluginsComments).Concat(pluginsEntries));
        WriteAtomically(loadOrderPath, new[] { Header }.Concat(loadOrderComments).Concat(loadOrderEntries));

        // Verify reads the files back from disk. A failure leaves the new files in place and is
        // raised as an InvalidDataException listing every error.
        var errors = Verify(profileRoot, dataRoot, plan);
        if (errors.Count > 0)
        {
            throw new InvalidDataException("Не удалось синхронизировать плагины Skyrim:\r\n" + string.Join("\r\n", errors));
        }

        log?.Invoke($"plugins.txt синхронизирован: активно {plan.OrderedEnabled.Count}, дублей нет, порядок manifest сохранён.");
        // Errors is always empty here, because any error throws above.
        return new PluginProfileSyncResult
        {
            Plugins = pluginsEntries,
            LoadOrder = loadOrderEntries,
            Errors = errors
        };
    }

    /// <summary>
    /// Builds one file's entry list: desired lines first, in their order, then existing lines that
    /// are neither managed nor already added. Names are compared case-insensitively after
    /// normalizing, and the first spelling wins. Example with explicitList true: existing
    /// ["*A.esp","B.esp","*C.esp"], desired ["*C.esp","D.esm"] and no extra managed names give
    /// ["*C.esp","D.esm","*A.esp","B.esp"].
    /// </summary>
    internal static List<string> MergeEntries(
        IEnumerable<string> existingLines,
        IEnumerable<string> desiredLines,
        IEnumerable<string> managedPluginNames,
        bool explicitList)
    {
        var managed = new HashSet<string>(
            (managedPluginNames ?? Array.Empty<string>()).Select(NormalizePluginName).Where(IsPluginName),
            StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawDesired in desiredLines ?? Array.Empty<string>())
        {
            var name = NormalizePluginName(rawDesired);
            if (!IsPluginName(name) || !seen.Add(name)) continue;

            managed.Add(name);
            // For plugins.txt, activation comes from the desired line itself, so a plan entry
            // without '*' is written inactive even if the user had enabled it; loadorder.txt
            // entries never carry a mark.
            var enabled = !explicitList || rawDesired.TrimStart().StartsWith("*", StringComparison.Ordinal);
            result.Add(explicitList && enabled ? "*" + name : name);
        }

        foreach (var raw in existingLines ?? Array.Empty<string>())
        {
            var name = NormalizePluginName(raw);
            if (!IsPluginName(name) || managed.Contains(name) || !seen.Add(name)) continue;

            var enabled = !explicitList || raw.TrimStart().StartsWith("*", StringComparison.Ordinal);
            result.Add(explicitList && enabled ? "*" + name : name);
        }

        return result;
    }

    /// <summary>
    /// Returns trimmed lines, with '*' marks kept, whose normalized form passes IsPluginName. A
    /// missing file gives an empty list.
    /// </summary>
    internal static List<string> ReadEntries(string path)
    {
        if (!File.Exists(path)) return new List<string>();

        return File.ReadAllLines(path)
            .Select(line => line.Trim())
            .Where(line => IsPluginName(NormalizePluginName(line)))
            .ToList();
    }

    /// <summary>
    /// Collects every mismatch between the files on disk and plan.OrderedEnabled instead of
    /// stopping at the first one. The exception is a missing file, which ends the check at once.
    /// </summary>
    internal static List<string> Verify(string profileRoot, string dataRoot, PluginPlan plan)
    {
        var errors = new List<string>();
        var pluginsPath = Path.Combine(profileRoot, "plugins.txt");
        var loadOrderPath = Path.Combine(profileRoot, "loadorder.txt");

        if (!File.Exists(pluginsPath))
        {
            errors.Add("plugins.txt отсутствует");
            return errors;
        }

        if (!File.Exists(loadOrderPath))
        {
            errors.Add("loadorder.txt отсутствует");
            return errors;
        }

        var pluginsEntries = ReadEntries(pluginsPath);
        var loadOrderEntries = ReadEntries(loadOrderPath);
        AddDuplicateErrors(pluginsEntries, "plugins.txt", errors);
        AddDuplicateErrors(loadOrderEntries, "loadorder.txt", errors);

        foreach (var raw in plan.OrderedEnabled)
        {
            var name = NormalizePluginName(raw);
            if (!File.Exists(Path.Combine(dataRoot, name)))
            {
                errors.Add("Файл активного плагина отсутствует в Data: " + name);
            }

            // Each enabled plugin must appear exactly once in plugins.txt and, when it does, carry
            // '*'. A count of 0 or 2 reports the count rather than the activation state.
            var pluginMatches = pluginsEntries.Where(line => NormalizePluginName(line).Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (pluginMatches.Count != 1)
            {
                errors.Add($"plugins.txt должен содержать ровно одну запись {name}, найдено: {pluginMatches.Count}");
            }
            else if (!pluginMatches[0].TrimStart().StartsWith("*", StringComparison.Ordinal))
            {
                errors.Add("Плагин не активирован в plugins.txt: " + name);
            }

            var loadMatches = loadOrderEntries.Count(line => NormalizePluginName(line).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (loadMatches != 1)
            {
                errors.Add($"loadorder.txt должен содержать ровно одну запись {name}, найдено: {loadMatches}");
            }
        }

        VerifyRelativeOrder(pluginsEntries, plan.OrderedEnabled, "plugins.txt", errors);
        VerifyRelativeOrder(loadOrderEntries, plan.OrderedEnabled, "loadorder.txt", errors);

        return errors;
    }

    /// <summary>
    /// A name must be non-blank, have no directory part (Path.GetFileName must return it unchanged)
    /// and end in .esp, .esm or .esl in any case. "Foo.ESM" passes, while "sub/Foo.esp" and
    /// "Foo.bsa" fail.
    /// </summary>
    internal static bool IsPluginName(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.GetFileName(value).Equals(value, StringComparison.Ordinal))
        {
            return false;
        }

        return PluginExtensions.Contains(Path.GetExtension(value));
    }

    /// <summary>
    /// Strips spaces and every leading '*', so "  **Foo.esp " becomes "Foo.esp"; null becomes an
    /// empty string.
    /// </summary>
    internal static string NormalizePluginName(string? line)
    {
        return (line ?? "").Trim().TrimStart('*').Trim();
    }

    /// <summary>
    /// Keeps existing '#' lines other than old headers, trimmed and with exact repeats removed, in
    /// file order.
    /// </summary>
    private static List<string> ReadComments(string path)
    {
        if (!File.Exists(path)) return new List<string>();
        return File.ReadAllLines(path)
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("#", StringComparison.Ordinal) &&
                           !line.StartsWith("# Управляется Solrotor Extended", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Groups case-insensitively by normalized name, so "*A.esp" and "a.esp" count as two records
    /// of one plugin.
    /// </summary>
    private static void AddDuplicateErrors(IEnumerable<string> lines, string fileName, List<string> errors)
    {
        foreach (var duplicate in lines.GroupBy(NormalizePluginName, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            errors.Add($"Дубликат в {fileName}: {duplicate.Key} ({duplicate.Count()} записей)");
        }
    }

    /// <summary>
    /// Checks only the relative order of expected names, because other lines are filtered out first
    /// and unmanaged plugins may sit between them. Expected [A, B] against lines [X, B, A] leaves
    /// [B, A] and reports an error; [A, X, B] passes.
    /// </summary>
    private static void VerifyRelativeOrder(
        IEnumerable<string> lines,
        IEnumerable<string> expectedOrder,
        string fileName,
        List<string> errors)
    {
        var expected = new HashSet<string>(expectedOrder.Select(NormalizePluginName), StringComparer.OrdinalIgnoreCase);
        var actual = lines.Select(NormalizePluginName).Where(expected.Contains).ToList();
        var desired = expectedOrder.Select(NormalizePluginName).ToList();
        if (!actual.SequenceEqual(desired, StringComparer.OrdinalIgnoreCase))
        {
            errors.Add("Порядок активных плагинов не совпадает с manifest: " + fileName);
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then replaces the target in one
    /// move, so the target never holds a half-written list. If writing or moving fails, the finally
    /// block removes the leftover temporary file.
    /// </summary>
    private static void WriteAtomically(string path, IEnumerable<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".solrotor-sync-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllLines(tempPath, lines, Utf8NoBom);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }
}

/// <summary>
/// Holds the entry lists as Synchronize wrote them, without the header or comment lines.
/// </summary>
internal sealed class PluginProfileSyncResult
{
    internal List<string> Plugins { get; init; } = new();
    internal List<string> LoadOrder { get; init; } = new();
    internal List<string> Errors { get; init; } = new();
}
