using System.Security.Cryptography;
using System.Text;

namespace SolmeDor;

public sealed class SkyrimSettingsDiagnosticsResult
{
    public string DocumentsRoot { get; set; } = "";
    public bool SettingsCorrect { get; set; } = true;
    public bool LocalizationCorrect { get; set; } = true;
    public bool FontConfigurationCorrect { get; set; } = true;
    public bool ResourceLoadingCorrect { get; set; } = true;
    public bool ExternalLaunchDetected { get; set; }
    public bool SuspectedExternalLaunch { get; set; }
    public DateTimeOffset? LastExternalLaunchUtc { get; set; }
    public bool RepairAvailable { get; set; }
    public List<string> Evidence { get; set; } = new();
    public List<SkyrimManagedSettingCheck> Checks { get; set; } = new();
    /// <summary>Each inspected INI file and what was found: its SHA-256, or that it is missing.</summary>
    public Dictionary<string, string> InspectedFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Changes whenever an inspected file or the launch record changes.</summary>
    public string SourceFingerprint { get; set; } = "";
}

/// <summary>
/// Checks the game's managed INI values under Documents\My Games, repairs them in place, and tells
/// a launch that bypassed the client: recorded by the launch watcher, or suspected when several
/// managed values drifted since the last managed launch.
/// </summary>
public sealed class SkyrimSettingsDiagnosticsService
{
    /// <summary>A single drifted value is a setting problem; this many suggest the game ran without the client.</summary>
    private const int SuspectedDriftCount = 2;
    private readonly SkyrimManagedSettingsRules _rules;
    private readonly string _documentsRoot;
    private readonly string? _statePath;

    public SkyrimSettingsDiagnosticsService(SkyrimManagedSettingsRules rules, string? documentsRoot, string? statePath)
    {
        _rules = rules;
        _documentsRoot = ResolveDocumentsRoot(rules, documentsRoot);
        _statePath = statePath;
    }

    public static string ResolveDocumentsRoot(SkyrimManagedSettingsRules rules, string? documentsRoot) =>
        Path.GetFullPath(documentsRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            rules.DocumentsRelativePath.Replace('\\', Path.DirectorySeparatorChar)));

    /// <summary>Every managed value as "file|section|key" → value; a missing key is left out.</summary>
    public static Dictionary<string, string> CaptureSnapshot(string documentsRoot, SkyrimManagedSettingsRules rules)
    {
        var snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules.CriticalValues)
        {
            var value = IniFiles.Read(Path.Combine(documentsRoot, rule.File), rule.Section, rule.Key);
            if (value != null) snapshot[SnapshotKey(rule)] = value;
        }
        return snapshot;
    }

    public static string ComputeSnapshotFingerprint(IReadOnlyDictionary<string, string> snapshot) =>
        Sha256Text(string.Concat(snapshot.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key.ToLowerInvariant() + "=" + p.Value + "\n")));

    public SkyrimSettingsDiagnosticsResult Check(string gameRoot)
    {
        var result = new SkyrimSettingsDiagnosticsResult { DocumentsRoot = _documentsRoot };
        foreach (var file in _rules.InspectedFiles)
        {
            var path = Path.Combine(_documentsRoot, file);
            result.InspectedFiles[file] = File.Exists(path) ? "SHA-256 " + Hashing.Sha256(path) : "отсутствует";
        }
        foreach (var rule in _rules.CriticalValues)
        {
            var actual = IniFiles.Read(Path.Combine(_documentsRoot, rule.File), rule.Section, rule.Key);
            var check = new SkyrimManagedSettingCheck
            {
                File = rule.File, Section = rule.Section, Key = rule.Key, Category = rule.Category,
                ExpectedValue = rule.ExpectedValue, Exists = actual != null, ActualValue = actual ?? "",
                Matches = actual != null && actual.Trim().Equals(rule.ExpectedValue.Trim(), StringComparison.OrdinalIgnoreCase)
            };
            result.Checks.Add(check);
            if (check.Matches) continue;
            result.SettingsCorrect = false;
            if (rule.Category == "localization") result.LocalizationCorrect = false;
            else if (rule.Category == "fonts") result.FontConfigurationCorrect = false;
            else result.ResourceLoadingCorrect = false;
            if (rule.Repair) result.RepairAvailable = true;
        }

        var state = SkyrimLaunchStateService.Read(_statePath);
        var sameGame = state.GameRoot.Length > 0
            && Path.TrimEndingDirectorySeparator(Path.GetFullPath(state.GameRoot)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)), StringComparison.OrdinalIgnoreCase);
        if (sameGame && state.ExternalLaunchDetected)
        {
            result.ExternalLaunchDetected = true;
            result.LastExternalLaunchUtc = state.LastExternalLaunchUtc;
            result.Evidence.Add("Клиент зарегистрировал процесс SkyrimSE.exe, который не был запущен Solrotor Client.");
        }
        else if (sameGame && state.ManagedSettingsSnapshot.Count > 0)
        {
            // Only values that matched at the managed launch and no longer do count as drift.
            var drifted = result.Checks.Where(c => !c.Matches
                && state.ManagedSettingsSnapshot.TryGetValue(c.File + "|" + c.Section + "|" + c.Key, out var before)
                && before.Trim().Equals(c.ExpectedValue.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (drifted.Count >= SuspectedDriftCount)
            {
                result.SuspectedExternalLaunch = true;
                result.Evidence.AddRange(drifted.Select(c => $"После последнего запуска через клиент изменено {c.File} [{c.Section}] {c.Key}."));
            }
        }
        if (result.ExternalLaunchDetected || result.SuspectedExternalLaunch) result.RepairAvailable = true;
        result.SourceFingerprint = Sha256Text(string.Join("\n", result.InspectedFiles.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value))
            + "\nexternal=" + state.ExternalLaunchDetected + "\nmanaged=" + state.ManagedSettingsFingerprint);
        return result;
    }

    /// <summary>
    /// Writes the expected value of every repairable rule in place, with no backup copy, and makes
    /// the repaired values the new baseline. Returns "" when all managed values now match, else
    /// what is still wrong.
    /// </summary>
    public string Repair(string gameRoot)
    {
        foreach (var file in _rules.CriticalValues.Where(r => r.Repair).GroupBy(r => r.File, StringComparer.OrdinalIgnoreCase))
        {
            var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in file)
            {
                if (!values.TryGetValue(rule.Section, out var section)) values[rule.Section] = section = new(StringComparer.OrdinalIgnoreCase);
                section[rule.Key] = rule.ExpectedValue;
            }
            IniFiles.Merge(Path.Combine(_documentsRoot, file.Key), values);
        }
        SkyrimLaunchStateService.MarkSettingsRestored(gameRoot, _documentsRoot, _rules, _statePath);
        var remaining = Check(gameRoot).Checks.Where(c => !c.Matches).Select(c => $"{c.File} [{c.Section}] {c.Key}").ToList();
        return remaining.Count == 0 ? "" : "Не восстановлены значения: " + string.Join(", ", remaining);
    }

    private static string SnapshotKey(SkyrimManagedIniRule rule) => rule.File + "|" + rule.Section + "|" + rule.Key;

    private static string Sha256Text(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
