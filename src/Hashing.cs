using System.Security.Cryptography;

namespace SolmeDor;

public static class Hashing
{
    /// <summary>SHA-256 of a file as upper-case hex, the form Convert.ToHexString gives.</summary>
    public static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>False for a missing file or a blank expectation; hex compares ignoring case.</summary>
    public static bool Matches(string path, string? expectedSha256) =>
        !string.IsNullOrWhiteSpace(expectedSha256) && File.Exists(path)
        && Sha256(path).Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
}
