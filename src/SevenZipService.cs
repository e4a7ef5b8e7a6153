/*
 * Runs the 7-Zip executable once per operation, building its command line from quoted arguments.
 * Operations that name entries first write them to a temporary list file through WithList, pass it
 * with the @ switch and delete it afterwards. Run owns the process: it reads standard error in the
 * background, hands standard output to a stream consumer or the progress parser, and drains
 * whatever is left. ListEntryDetails parses the technical listing into SevenZipEntry records, and
 * ListEntries filters those down to file paths.
 */
using System.Diagnostics;
using System.Text;

namespace SolmeDor;

/// <summary>One entry of an archive listing.</summary>
public sealed record SevenZipEntry(string Path, long Size, bool IsDirectory);

/// <summary>
/// Drives the 7-Zip command-line program as a process. Entry lists travel in a UTF-8 list file,
/// with recursion off, so a name matches only that exact path.
/// </summary>
public sealed class SevenZipService
{
    private readonly string _sevenZipPath;

    public SevenZipService(string sevenZipPath) => _sevenZipPath = sevenZipPath;

    /// <summary>Packs the listed files, relative to sourceRoot, into a new archive.</summary>
    public void Create(string archivePath, string sourceRoot, params string[] entries)
    {
        archivePath = Path.GetFullPath(archivePath);
        // The a command adds to an archive that already exists, so deleting it first leaves only
        // the listed entries in the result.
        if (File.Exists(archivePath)) File.Delete(archivePath);
        Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
        // sourceRoot is the working directory, so the relative names in the list resolve against
        // it.
        WithList(entries, list => Run(["a", archivePath, "-scsUTF-8", "-r-", "@" + list], sourceRoot));
    }

    /// <summary>Extracts the listed entries, or all when none are given, keeping their paths.</summary>
    public void Extract(string archivePath, string outputRoot, IEnumerable<string>? entries = null,
        bool overwrite = true, Action<int>? percent = null)
    {
        Directory.CreateDirectory(outputRoot);
        var names = entries?.ToList();
        // An empty list returns without starting the program, while a null list extracts
        // everything.
        if (names is { Count: 0 }) return;
        List<string> args = ["x", Path.GetFullPath(archivePath), "-o" + Path.GetFullPath(outputRoot), "-y", overwrite ? "-aoa" : "-aos", "-scsUTF-8"];
        // -bsp1 sends progress to standard output and -bso0 silences ordinary messages, so that
        // stream carries only the percentages ReadPercent parses.
        if (percent != null) args.AddRange(["-bsp1", "-bso0"]);
        if (names == null) { Run(args, null, percent: percent); return; }
        WithList(names, list => Run([.. args, "-r-", "@" + list], null, percent: percent));
    }

    public void ExtractEntryToFile(string archivePath, string entry, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write);
        StreamEntries(archivePath, [entry], stream => stream.CopyTo(output));
    }

    public string ReadTextEntry(string archivePath, string entry)
    {
        using var buffer = new MemoryStream();
        StreamEntries(archivePath, [entry], stream => stream.CopyTo(buffer));
        return new UTF8Encoding(false).GetString(buffer.ToArray()).TrimStart('\uFEFF');
    }

    /// <summary>
    /// Hands the consumer one stream holding the listed entries' bytes back to back, in archive
    /// order.
    /// </summary>
    public void StreamEntries(string archivePath, IReadOnlyList<string> entries, Action<Stream> consumer)
    {
        WithList(entries, list => Run(["x", Path.GetFullPath(archivePath), "-so", "-scsUTF-8", "-r-", "@" + list], null, consumer));
    }

    /// <summary>Paths of the archive's files, directories left out.</summary>
    public IReadOnlyList<string> ListEntries(string archivePath) =>
        ListEntryDetails(archivePath).Where(e => !e.IsDirectory).Select(e => e.Path).ToList();

    public IReadOnlyList<SevenZipEntry> ListEntryDetails(string archivePath)
    {
        var entries = new List<SevenZipEntry>();
        var text = new StringBuilder();
        Run(["l", "-slt", Path.GetFullPath(archivePath)], null, stream =>
        {
            using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            text.Append(reader.ReadToEnd());
        });
        // Entries follow the "----------" line as blocks of "Key = Value" lines split by blank lines.
        var body = text.ToString().Replace("\r\n", "\n");
        // The marker is 12 characters (newline, ten dashes, newline), so start + 12 is the first
        // character of the first entry block; a listing without it yields an empty list.
        var start = body.IndexOf("\n----------\n", StringComparison.Ordinal);
        if (start < 0) return entries;
        foreach (var block in body[(start + 12)..].Split(["\n\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps a value containing " = " whole; lines without
            // the separator are dropped, and a repeated key keeps its first value.
            var fields = block.Split('\n').Select(line => line.Split([" = "], 2, StringSplitOptions.None))
                .Where(pair => pair.Length == 2).GroupBy(pair => pair[0]).ToDictionary(g => g.Key, g => g.First()[1]);
            if (!fields.TryGetValue("Path", out var path)) continue;
            var directory = fields.GetValueOrDefault("Folder") == "+" || fields.GetValueOrDefault("Attributes", "").StartsWith("D", StringComparison.Ordinal);
            // A missing or unparsable size becomes 0 for a directory and -1 for a file, so an
            // unknown file size differs from an empty file.
            var size = long.TryParse(fields.GetValueOrDefault("Size"), out var parsed) ? parsed : directory ? 0 : -1;
            entries.Add(new SevenZipEntry(path, size, directory));
        }
        return entries;
    }

    /// <summary>Tests every entry's checksum; a damaged archive throws.</summary>
    public void ValidateArchive(string archivePath) => Run(["t", Path.GetFullPath(archivePath), "-bso0", "-bsp0"], null);

    private static void WithList(IEnumerable<string> entries, Action<string> action)
    {
        var list = Path.Combine(Path.GetTempPath(), "solrotor-7z-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            File.WriteAllLines(list, entries.Select(e => e.Replace('\\', Path.DirectorySeparatorChar)), new UTF8Encoding(false));
            action(list);
        }
        finally { File.Delete(list); }
    }

    private void Run(IReadOnlyList<string> args, string? workingDirectory, Action<Stream>? output = null, Action<int>? percent = null)
    {
        if (!File.Exists(_sevenZipPath)) throw new FileNotFoundException("Не найден 7-Zip: " + _sevenZipPath, _sevenZipPath);
        var info = new ProcessStartInfo(_sevenZipPath)
        {
            Arguments = string.Join(" ", args.Select(Quote)),
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить 7-Zip.");
        // With standard input closed, a prompt from the program reads end of input instead of
        // waiting.
        process.StandardInput.Close();
        // Reading standard error in the background stops the program from stalling on a full error
        // pipe while standard output is read.
        var errors = process.StandardError.ReadToEndAsync();
        try
        {
            if (output != null) output(process.StandardOutput.BaseStream);
            else if (percent != null) ReadPercent(process.StandardOutput, percent);
            // Output the consumer or parser left unread is drained so the program can finish
            // writing and exit; otherwise WaitForExit could wait on a blocked pipe.
            process.StandardOutput.BaseStream.CopyTo(Stream.Null);
        }
        catch
        {
            // A consumer that fails or cancels stops the program too, so no extraction goes on.
            try { if (!process.HasExited) process.Kill(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            throw;
        }
        process.WaitForExit();
        // ValidateArchive relies on this exception as its only failure signal.
        if (process.ExitCode != 0)
            throw new InvalidDataException($"7-Zip завершился с кодом {process.ExitCode}: {errors.Result.Trim()}");
    }

    /// <summary>Progress comes as "NN%" fragments separated by backspaces; each new value is reported once.</summary>
    private static void ReadPercent(StreamReader reader, Action<int> percent)
    {
        var digits = new StringBuilder();
        var last = -1;
        int c;
        while ((c = reader.Read()) >= 0)
        {
            // Digits accumulate until a non-digit arrives. A percent sign turns them into a value,
            // and any other character discards them. For example "7%", a backspace, then "12%"
            // reports 7 and then 12, and a repeated "12%" is ignored.
            if (char.IsDigit((char)c)) { digits.Append((char)c); continue; }
            if (c == '%' && int.TryParse(digits.ToString(), out var value) && value != last) { last = value; percent(value); }
            digits.Clear();
        }
        // Reports 100 once the stream ends if it was never printed, so a caller always sees
        // completion.
        if (last != 100) percent(100);
    }

    /// <summary>
    /// Empty arguments and those containing a space, tab or double quote are wrapped in double
    /// quotes, with inner quotes escaped by a backslash; for example -oC:\My Out becomes "-oC:\My
    /// Out".
    /// </summary>
    private static string Quote(string argument) =>
        argument.Length > 0 && argument.IndexOfAny([' ', '"', '\t']) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
