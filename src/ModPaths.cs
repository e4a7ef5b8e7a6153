using System.Xml.Linq;

namespace SolmeDor;

/// <summary>Paths inside mod archives and Data: '/'-separated, relative, never leaving their root.</summary>
internal static class ModPaths
{
    /// <summary>
    /// Unifies separators to '/', drops empty segments and refuses rooted, "." and ".." paths. An
    /// empty result is refused unless allowRoot is set.
    /// </summary>
    internal static string Clean(string? path, bool allowRoot = false)
    {
        var parts = (path ?? "").Replace('\\', '/').Trim().Split('/', StringSplitOptions.RemoveEmptyEntries);
        var clean = string.Join("/", parts);
        if (clean.Length == 0)
        {
            if (allowRoot) return "";
            throw new InvalidDataException("Пустой путь в архиве мода.");
        }
        if (!SafePaths.IsSafeRelative(clean)) throw new InvalidDataException("Небезопасный путь в архиве мода: " + path);
        return clean;
    }

    /// <summary>The case-insensitive identity of a path, for dictionaries and comparisons.</summary>
    internal static string Key(string path) => Clean(path).ToLowerInvariant();

    internal static string Under(string root, string relative) =>
        SafePaths.UnderRoot(root, Clean(relative).Replace('/', Path.DirectorySeparatorChar));

    internal static bool Plugin(string path) =>
        new[] { ".esp", ".esm", ".esl" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    internal static XDocument Xml(string path) => XDocument.Load(path);
}
