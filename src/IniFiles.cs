using System.Text;

namespace SolmeDor;

internal static class IniFiles
{
    /// <summary>The value of a key in a section, or null when the file, section or key is missing. The last occurrence wins.</summary>
    internal static string? Read(string path, string section, string key) =>
        File.Exists(path) ? CleanInstallSelfTestRunner.ReadIni(File.ReadAllText(path), section, key) : null;

    /// <summary>
    /// Sets the given keys in place: an existing key keeps its line position, a missing key is
    /// added at the end of its section and a missing section at the end of the file. Every other
    /// line stays as it was. A missing file is created.
    /// </summary>
    internal static void Merge(string path, IReadOnlyDictionary<string, Dictionary<string, string>> values)
    {
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        var newline = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        foreach (var section in values)
        {
            var pending = new Dictionary<string, string>(section.Value, StringComparer.OrdinalIgnoreCase);
            int start = -1, end = lines.Count;
            for (var i = 0; i < lines.Count; i++)
            {
                var trimmed = lines[i].Trim();
                if (!trimmed.StartsWith("[") || !trimmed.EndsWith("]")) continue;
                if (start >= 0) { end = i; break; }
                if (trimmed[1..^1].Trim().Equals(section.Key, StringComparison.OrdinalIgnoreCase)) start = i;
            }
            if (start < 0)
            {
                if (pending.Count == 0) continue;
                lines.Add("[" + section.Key + "]");
                start = lines.Count - 1; end = lines.Count;
            }
            for (var i = start + 1; i < end; i++)
            {
                var separator = lines[i].IndexOf('=');
                if (separator <= 0 || lines[i].TrimStart().StartsWith(";")) continue;
                var key = lines[i][..separator].Trim();
                if (pending.TryGetValue(key, out var value)) { lines[i] = key + "=" + value; pending.Remove(key); }
            }
            // New keys go after the section's last non-blank line.
            var insert = end;
            while (insert > start + 1 && lines[insert - 1].Trim().Length == 0) insert--;
            lines.InsertRange(insert, pending.Select(pair => pair.Key + "=" + pair.Value));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, string.Join(newline, lines) + newline, new UTF8Encoding(false));
    }
}
