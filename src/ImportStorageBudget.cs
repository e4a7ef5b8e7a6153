namespace SolmeDor;

/// <summary>Checks, before a user-mod import writes anything, that each drive has room for what it will need.</summary>
internal static class ImportStorageBudget
{
    internal sealed record Allocation(string Path, long Bytes, string Purpose);

    /// <summary>Allocations on one drive are added up; a drive without room throws IOException.</summary>
    internal static void Require(IEnumerable<Allocation> allocations)
    {
        foreach (var drive in allocations.GroupBy(a => System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(a.Path)) ?? "", StringComparer.OrdinalIgnoreCase))
        {
            long needed;
            try { needed = drive.Aggregate(0L, (sum, a) => checked(sum + Math.Max(0, a.Bytes))); }
            catch (OverflowException) { needed = long.MaxValue; }
            var available = new DriveInfo(drive.Key).AvailableFreeSpace;
            if (available < needed)
                throw new IOException($"Недостаточно места на диске {drive.Key}: нужно {needed:N0} байт ({string.Join(", ", drive.Select(a => a.Purpose))}), доступно {available:N0}.");
        }
    }
}
