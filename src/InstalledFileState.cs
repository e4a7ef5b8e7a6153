/*
 * Holds mutable, settable data about one installed file: its location, recorded hash and size,
 * source ids, and whether an original existed, with that original's hash and backup path.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolmeDor
{
    public sealed class InstalledFileState
    {
        /// <summary>
        /// Defaults to "Data" when no root is set, while the path and hash below start as empty
        /// strings rather than null.
        /// </summary>
        public string TargetRoot { get; set; } = "Data";
        public string RelativePath { get; set; } = "";
        public string InstalledHash { get; set; } = "";
        public long InstalledSize { get; set; }
        public string? ArchiveId { get; set; }
        public string? ExternalRequirementId { get; set; }
        public bool HadOriginal { get; set; }
        public string? OriginalHash { get; set; }
        public string? BackupRelativePath { get; set; }
        public bool InstalledByPack { get; set; }
    }
}
