/*
 * Parses the version text read from SkyrimSE.exe, normalises it to four parts and compares it with
 * the single supported version. A match fills in the runtime manifest and SKSE identifiers;
 * anything else returns only a status message.
 */
namespace SolmeDor;

public sealed class SkyrimRuntimeEvaluation
{
    public bool Success { get; set; }
    public string NormalizedRuntime { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string RuntimeManifest { get; set; } = "";
    public string SkseRecipeId { get; set; } = "";
    public string SkseRequirementId { get; set; } = "";
    public string SkseVersion { get; set; } = "";
}

/// <summary>The one supported runtime, Skyrim AE 1.6.1170, and the SKSE build made for it.</summary>
public static class SkyrimRuntimeCompatibility
{
    public static readonly Version Supported = new(1, 6, 1170, 0);

    /// <summary>
    /// Reads the leading version token of a PE file version; missing parts count as zero, so
    /// "1.6.1170" equals "1.6.1170.0".
    /// </summary>
    public static SkyrimRuntimeEvaluation Evaluate(string? peVersion)
    {
        // Only the text before the first space or comma is parsed, so "1.6.1170.0 (build)" yields
        // 1.6.1170.0; null or blank input fails to parse.
        var token = (peVersion ?? "").Trim().Split(' ', ',')[0];
        if (!Version.TryParse(token, out var version))
            return new SkyrimRuntimeEvaluation { StatusText = "Не удалось определить версию SkyrimSE.exe." };
        // Version stores an absent Build or Revision as -1; Max maps that to 0, so the short form
        // "1.6.1170" equals Supported in all four parts.
        var normalized = new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        var result = new SkyrimRuntimeEvaluation { NormalizedRuntime = normalized.ToString() };
        if (normalized != Supported)
        {
            result.StatusText = $"Версия Skyrim {normalized} не поддерживается; требуется {Supported}.";
            return result;
        }
        result.Success = true;
        result.StatusText = "Skyrim AE " + Supported + " поддерживается.";
        result.RuntimeManifest = "skyrim-ae-1.6.1170";
        result.SkseRequirementId = "skse64";
        result.SkseVersion = "2.2.6";
        result.SkseRecipeId = "skse64-2.2.6-ae-1.6.1170";
        return result;
    }
}
