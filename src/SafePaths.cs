/*
 * Checks that keep relative paths inside a root folder. IsSafeRelative rejects rooted,
 * drive-prefixed, UNC-style and dot-segment paths. UnderRoot calls it first, then resolves the
 * full path and tests its prefix. RejectReparsePoints walks a whole tree for links.
 */
using System.Text.RegularExpressions;

namespace SolmeDor;

public static class SafePaths
{
    public static bool IsSafeRelative(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0') || Path.IsPathRooted(path)) return false;
        // Forward slashes become backslashes so both separators are split alike; for example
        // "a/../b" yields the segment ".." and is rejected.
        var normalized = path.Replace('/', '\\');
        if (Regex.IsMatch(normalized, @"^[A-Za-z]:") || normalized.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        return normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries).All(p => p != "." && p != "..");
    }

    public static string UnderRoot(string root, string relative)
    {
        if (!IsSafeRelative(relative)) throw new InvalidDataException($"Небезопасный относительный путь: {relative}");
        // The trailing separator stops a sibling such as C:\DataX\f from passing the prefix test
        // for root C:\Data.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
        if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Путь выходит за пределы целевой папки: {relative}");
        return full;
    }

    public static void RejectReparsePoints(string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (var item in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
        {
            var attr = File.GetAttributes(item);
            if ((attr & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException($"Отклонена ссылка/reparse point: {item}");
        }
    }
}
