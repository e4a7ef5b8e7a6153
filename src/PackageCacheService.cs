namespace SolmeDor;

/// <summary>What a cache move did and what the cache holds afterwards.</summary>
public sealed class PackageCacheSummary
{
    public string CacheRoot { get; set; } = "";
    public int MovedFiles { get; set; }
    public long MovedBytes { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public int UnusedVariantFiles { get; set; }
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// The cache folder beside the client: installed archives move there from payload/ without a copy,
/// sorted into installed-sources and unused-variants, so repair and option changes can unpack
/// them again.
/// </summary>
public sealed class PackageCacheService
{
    private readonly PackageContext _ctx;

    public PackageCacheService(PackageContext ctx) => _ctx = ctx;

    /// <summary>
    /// Moves each archive of the selection into installed-sources and every other archive of the
    /// package into unused-variants. An archive that cannot be moved throws when throwOnFailure is
    /// set; otherwise it becomes a warning and the others still move.
    /// </summary>
    public PackageCacheSummary MoveDisposableArchives(IEnumerable<string> selectedArchiveIds, bool throwOnFailure)
    {
        var selected = selectedArchiveIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var summary = new PackageCacheSummary { CacheRoot = PackageArchiveLocator.CacheRoot(_ctx) };
        foreach (var archive in _ctx.Package.Archives)
        {
            try
            {
                var target = PackageArchiveLocator.CachedPath(_ctx, archive, selected.Contains(archive.Id));
                if (!PackageArchiveLocator.TryResolve(_ctx, archive, out var current, out _))
                {
                    summary.Warnings.Add("Архив не найден ни в пакете, ни в cache: " + archive.File);
                    continue;
                }
                if (Path.GetFullPath(current).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var size = new FileInfo(current).Length;
                if (File.Exists(target)) File.Delete(target);
                File.Move(current, target);
                summary.MovedFiles++;
                summary.MovedBytes += size;
            }
            catch (Exception ex) when (!throwOnFailure && ex is IOException or UnauthorizedAccessException)
            {
                summary.Warnings.Add("Архив не перемещён в cache: " + archive.File + ": " + ex.Message);
            }
        }
        // The summary counts the archives in the two buckets; backups elsewhere in the cache are not archives.
        var used = Files(Path.Combine(summary.CacheRoot, PackageArchiveLocator.UsedArchiveDirectoryName));
        var unused = Files(Path.Combine(summary.CacheRoot, PackageArchiveLocator.UnusedArchiveDirectoryName));
        summary.FileCount = used.Count + unused.Count;
        summary.TotalBytes = used.Concat(unused).Sum(file => file.Length);
        summary.UnusedVariantFiles = unused.Count;
        return summary;
    }

    /// <summary>Every file in the cache folder, archives and backups alike.</summary>
    public (int FileCount, long TotalBytes) GetUsage()
    {
        var files = Files(PackageArchiveLocator.CacheRoot(_ctx));
        return (files.Count, files.Sum(file => file.Length));
    }

    private static List<FileInfo> Files(string folder) => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(path => new FileInfo(path)).ToList()
        : [];

    /// <summary>Deletes the whole cache folder; the installed build itself is not touched.</summary>
    public Task<OperationResult> ClearAsync() => Task.Run(() =>
    {
        var (count, bytes) = GetUsage();
        var root = PackageArchiveLocator.CacheRoot(_ctx);
        if (Directory.Exists(root)) Directory.Delete(root, true);
        return new OperationResult
        {
            Operation = "clear-cache",
            Success = true,
            Messages = [$"Кэш очищен: удалено файлов {count:N0}, {bytes:N0} байт."]
        };
    });
}
