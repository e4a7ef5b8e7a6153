/*
 * Builds a diagnostic zip. It gathers system facts, the compatibility check result and DLL hashes
 * from the game's Data plugin folder into diagnostic.json. It adds the install state file and, on
 * request, the three newest crash logs. It then zips the staging folder to the requested path. The
 * current user name is masked as <USER> in the game root, the GPU string and crash log text, and
 * the staging folder is deleted whether zipping succeeds or throws.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolmeDor;

public static class DiagnosticService {
    public static string Create(PackageContext ctx, string gameRoot, string outputZip, bool includeCrashLogs, IEnumerable<string> selected) {
        // A fresh GUID per call keeps concurrent runs out of each other's staging folder.
        var staging = Path.Combine(Path.GetTempPath(), "solrotor-diagnostic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try {
            var compatibility = CompatibilityService.Check(ctx, gameRoot);
            using var processorKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Falls back from the registry processor name to the environment identifier, then to
            // "unknown".
            var cpu = processorKey?.GetValue("ProcessorNameString")?.ToString() ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "unknown";
            var report = new {
                packVersion = ctx.Package.PackVersion,
                buildId = ctx.Package.BuildId,
                os = Environment.OSVersion.VersionString,
                cpu,
                ramBytes = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory,
                gpu = DetectGpu(),
                selectedGameRoot = Mask(gameRoot),
                detectedVersion = compatibility.DetectedVersion,
                detectedHash = compatibility.DetectedHash,
                selectedComponents = selected,
                checker = compatibility,
                skseVersions = Directory.Exists(Path.Combine(gameRoot, "Data", "SKSE", "Plugins")) ? Directory.EnumerateFiles(Path.Combine(gameRoot, "Data", "SKSE", "Plugins"), "*.dll").Select(p => (object)new { file = Path.GetFileName(p), sha256 = Hashing.Sha256(p) }).ToArray() : Array.Empty<object>(),
                generatedAtUtc = DateTimeOffset.UtcNow
            };
            File.WriteAllText(Path.Combine(staging, "diagnostic.json"), JsonSerializer.Serialize(report, JsonSupport.Options), new UTF8Encoding(false));
            var state = Path.Combine(gameRoot, ".solrotor-client", "state", "install-state.json");
            if (File.Exists(state)) File.Copy(state, Path.Combine(staging, "install-state.json"));
            if (includeCrashLogs) {
                var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "Skyrim Special Edition", "SKSE");
                if (Directory.Exists(logs)) {
                    // Takes the three newest by last write time; each is read whole and masked
                    // before it is written.
                    foreach (var log in Directory.EnumerateFiles(logs, "crash-*.log").OrderByDescending(File.GetLastWriteTimeUtc).Take(3))
                        File.WriteAllText(Path.Combine(staging, Path.GetFileName(log)), Mask(File.ReadAllText(log)), new UTF8Encoding(false));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outputZip)!);
            // ZipFile.CreateFromDirectory throws when the destination exists, so an old zip goes
            // first; false keeps the staging folder name out of entry paths.
            if (File.Exists(outputZip)) File.Delete(outputZip);
            ZipFile.CreateFromDirectory(staging, outputZip, CompressionLevel.Optimal, false);
            return outputZip;
        } finally {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
    /// <summary>
    /// Escaping makes the user name match literally, and matching ignores case.
    /// </summary>
    private static string Mask(string value) => Regex.Replace(value, Regex.Escape(Environment.UserName), "<USER>", RegexOptions.IgnoreCase);
    private static string DetectGpu() {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\VIDEO");
        var first = key?.GetValue(@"\Device\Video0")?.ToString();
        return first != null ? Mask(first) : "unknown";
    }
}
