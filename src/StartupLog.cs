using System.Text;

namespace SolmeDor;

internal static class StartupLog
{
    /// <summary>Appends one timestamped entry, creating the log folder when it is missing.</summary>
    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.AppendAllText(path, $"{DateTimeOffset.Now:O} {text}{Environment.NewLine}", new UTF8Encoding(false));
    }
}
