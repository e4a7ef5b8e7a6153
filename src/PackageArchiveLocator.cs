/*
 * Finds an archive's file by checking, in order: the package root, the cache's installed-sources
 * and unused-variants folders, then a cache installer folder. It also reports whether the file
 * came from the cache. Every candidate path is built with SafePaths.UnderRoot from archive.File.
 * Resolve wraps TryResolve and throws FileNotFoundException when no candidate exists.
 */
using System.Collections.Generic;
using System.IO;

namespace SolmeDor;

internal static class PackageArchiveLocator
{
    internal const string CacheDirectoryName = "cache";
    internal const string UsedArchiveDirectoryName = "installed-sources";
    internal const string UnusedArchiveDirectoryName = "unused-variants";

    internal static string CacheRoot(PackageContext context) => Path.Combine(context.Root, CacheDirectoryName);

    /// <summary>
    /// The bucket depends on the flag: true selects cache/installed-sources, and false selects
    /// cache/unused-variants.
    /// </summary>
    internal static string CachedPath(PackageContext context, ArchivePart archive, bool usedForInstallation)
    {
        string bucket = usedForInstallation ? UsedArchiveDirectoryName : UnusedArchiveDirectoryName;
        return SafePaths.UnderRoot(Path.Combine(CacheRoot(context), bucket), archive.File);
    }

    internal static bool TryResolve(PackageContext context, ArchivePart archive, out string path, out bool cached)
    {
        foreach ((string candidate, bool isCached) in Candidates(context, archive))
        {
            if (File.Exists(candidate))
            {
                path = candidate;
                cached = isCached;
                return true;
            }
        }

        // On a miss, the out path is still the root location, so Resolve can report it as the
        // expected file.
        path = SafePaths.UnderRoot(context.Root, archive.File);
        cached = false;
        return false;
    }

    internal static string Resolve(PackageContext context, ArchivePart archive)
    {
        if (TryResolve(context, archive, out string path, out _))
            return path;

        throw new FileNotFoundException(
            "Не найден установочный архив " + archive.File +
            ". Он отсутствует и в исходной папке, и в cache. Если cache был очищен, " +
            "заново распакуйте оригинальный пакет Solrotor Extended.",
            path
        );
    }

    /// <summary>
    /// Candidates are yielded lazily in priority order; TryResolve stops at the first existing
    /// file, so later paths are not even built.
    /// </summary>
    private static IEnumerable<(string Path, bool Cached)> Candidates(PackageContext context, ArchivePart archive)
    {
        yield return (SafePaths.UnderRoot(context.Root, archive.File), false);
        yield return (CachedPath(context, archive, true), true);
        yield return (CachedPath(context, archive, false), true);

        yield return (SafePaths.UnderRoot(Path.Combine(CacheRoot(context), "installer"), archive.File), true);
    }
}
