/*
 * Decides whether the game folder holds a supported Skyrim executable. CheckRuntimeIdentity
 * resolves the executable under the game root, reads its PE file version and hashes it. It passes
 * the version to SkyrimRuntimeCompatibility.Evaluate and copies the runtime and SKSE fields into a
 * CompatibilityResult. Check is an alias for it. RunningBlockers lists which of a fixed set of
 * process names are running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolmeDor;

/// <summary>Clients must not modify Skyrim until its real running version matches exactly.</summary>
public sealed class CompatibilityResult
{
    public bool Success { get; set; }
    public string DetectedVersion { get; set; } = "";
    public string DetectedPeVersion { get; set; } = "";
    public string DetectedHash { get; set; } = "";
    public string DetectedLanguage { get; set; } = "";
    public string NormalizedRuntime { get; set; } = "";
    public string RuntimeStatus { get; set; } = "";
    public string RuntimeManifest { get; set; } = "";
    public string SkseRecipeId { get; set; } = "";
    public string SkseRequirementId { get; set; } = "";
    public string SkseVersion { get; set; } = "";
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
public static class CompatibilityService
{
    /// <summary>
    /// Checks the game executable's PE version against the supported runtime.
    /// </summary>
    public static CompatibilityResult CheckRuntimeIdentity(PackageContext ctx, string gameRoot)
    {
        var res = new CompatibilityResult();
        try
        {
            string exe = SafePaths.UnderRoot(gameRoot, ctx.Package.Game.ExeRelativePath);
            if (File.Exists(exe))
            {
                // A missing FileVersion becomes "", which is then passed to Evaluate.
                res.DetectedPeVersion = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
                res.DetectedVersion = res.DetectedPeVersion;
                /* Hashing is informative only: a differing SHA-256 produces a
                   warning, the gate is the PE version. */
                res.DetectedHash = Hashing.Sha256(exe);
                var runtime = SkyrimRuntimeCompatibility.Evaluate(res.DetectedPeVersion);
                res.NormalizedRuntime = runtime.NormalizedRuntime;
                res.RuntimeStatus = runtime.StatusText;
                res.RuntimeManifest = runtime.RuntimeManifest;
                res.SkseRecipeId = runtime.SkseRecipeId;
                res.SkseRequirementId = runtime.SkseRequirementId;
                res.SkseVersion = runtime.SkseVersion;
                if (runtime.Success)
                {
                    string? expected = ctx.Package.Game.ExpectedSha256?.Trim();
                    // The hash is compared only when the trimmed expected value has 64 characters,
                    // and a mismatch adds a warning without failing the check.
                    if (expected?.Length == 64 && !res.DetectedHash.Equals(expected, StringComparison.OrdinalIgnoreCase))
                        res.Warnings.Add($"SkyrimSE.exe имеет поддерживаемую версию, но другой SHA-256. Проверьте магазин/вариант игры и происхождение runtime. Ожидался {expected}, найден {res.DetectedHash}.");
                    res.Success = true;
                    return res;
                }
            }
        }
        catch (Exception ex) { res.Errors.Add("Не удалось прочитать SkyrimSE.exe: " + ex.Message); }
        // Reached when the executable is missing, the version is unsupported or an exception
        // occurred; an exception leaves two errors. Fields filled before the failure are kept.
        res.Errors.Add("Требуется Skyrim версии 1.6.1170.");
        res.RuntimeStatus = "Требуется Skyrim версии 1.6.1170.";
        res.Success = false;
        return res;
    }
    public static CompatibilityResult Check(PackageContext ctx, string gameRoot)=>CheckRuntimeIdentity(ctx,gameRoot);

    public static List<string> RunningBlockers()
    {
        // Names are given without ".exe", as GetProcessesByName expects.
        var names = new[] { "SkyrimSE", "skse64_loader", "Vortex", "ModOrganizer", "ModOrganizer2" };
        return names.Where(n => Process.GetProcessesByName(n).Length > 0).ToList();
    }
}
