/*
 * Keeps a small JSON record of how the game was last launched, so later diagnostics can tell a
 * launch through this client from one outside it and compare current settings with a snapshot.
 * Read returns a fresh default state when the file is missing or unreadable. Each Record or Mark
 * call reads the state, changes its own fields and writes the whole record back through a
 * temporary file. A managed launch or a settings restore captures a new settings snapshot and
 * clears the outside-launch flag, while an outside launch sets it and leaves the snapshot alone.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SolmeDor
{
    /// <summary>
    /// Fields that a call does not set keep the values read from the previous file, so timestamps
    /// such as LastExternalLaunchUtc remain as history after the flag is cleared.
    /// </summary>
    public sealed class SkyrimLaunchState
    {
        public int SchemaVersion { get; set; } = 1;
        public string GameRoot { get; set; } = "";
        public string ClientVersion { get; set; } = "";
        public string RuntimeVersion { get; set; } = "";
        public string LastManagedLaunchId { get; set; } = "";
        public DateTimeOffset? LastManagedLaunchUtc { get; set; }
        public int? LastManagedProcessId { get; set; }
        public string ManagedSettingsFingerprint { get; set; } = "";
        public Dictionary<string, string> ManagedSettingsSnapshot { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public bool ExternalLaunchDetected { get; set; }
        public DateTimeOffset? LastExternalLaunchUtc { get; set; }
        public int? LastExternalProcessId { get; set; }
        public DateTimeOffset? SettingsRestoredUtc { get; set; }
    }

    public static class SkyrimLaunchStateService
    {
        /// <summary>
        /// A non-blank value in this variable replaces the default location; a relative value is
        /// resolved against the current directory.
        /// </summary>
        private const string StateOverrideEnvironment = "SOLROTOR_LAUNCH_STATE_PATH";

        public static string StatePath
        {
            get
            {
                string overridePath = Environment.GetEnvironmentVariable(StateOverrideEnvironment);
                if (!string.IsNullOrWhiteSpace(overridePath))
                {
                    return Path.GetFullPath(overridePath);
                }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SolrotorExtended",
                    "state",
                    "launch-state.json");
            }
        }

        /// <summary>
        /// Any failure returns defaults, so after a corrupt file the next write replaces it with a
        /// fresh state plus only the fields that write sets.
        /// </summary>
        public static SkyrimLaunchState Read(string statePath = null)
        {
            try
            {
                string path = Path.GetFullPath(statePath ?? StatePath);
                if (!File.Exists(path)) return new SkyrimLaunchState();
                return JsonSerializer.Deserialize<SkyrimLaunchState>(File.ReadAllText(path), JsonSupport.Options)
                    ?? new SkyrimLaunchState();
            }
            catch
            {
                return new SkyrimLaunchState();
            }
        }

        /// <summary>
        /// Captures the settings snapshot first, using the built-in rules when none are given and
        /// resolving the documents folder from the rules and the optional override. It then records
        /// a new launch id and time, and clears the outside-launch flag and process id. Write
        /// errors are not caught.
        /// </summary>
        public static void RecordManagedLaunch(
            string gameRoot,
            int? processId = null,
            string documentsRoot = null,
            SkyrimManagedSettingsRules rules = null,
            string statePath = null)
        {
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            var effectiveRules = rules ?? SkyrimManagedSettingsDefaults.Create();
            var snapshot = SkyrimSettingsDiagnosticsService.CaptureSnapshot(
                SkyrimSettingsDiagnosticsService.ResolveDocumentsRoot(effectiveRules, documentsRoot),
                effectiveRules);
            var state = Read(statePath);
            state.GameRoot = root;
            // Null assembly versions become "unknown".
            state.ClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            state.RuntimeVersion = ReadRuntimeVersion(root);
            state.LastManagedLaunchId = Guid.NewGuid().ToString("N");
            state.LastManagedLaunchUtc = DateTimeOffset.UtcNow;
            state.LastManagedProcessId = processId;
            state.ManagedSettingsSnapshot = snapshot;
            state.ManagedSettingsFingerprint = SkyrimSettingsDiagnosticsService.ComputeSnapshotFingerprint(snapshot);
            state.ExternalLaunchDetected = false;
            state.LastExternalProcessId = null;
            Write(state, statePath);
        }

        /// <summary>
        /// Leaves the settings snapshot and fingerprint as they were, so diagnostics can still
        /// compare against the last managed launch or restore.
        /// </summary>
        public static void RecordExternalLaunch(string gameRoot, int processId, string statePath = null)
        {
            var state = Read(statePath);
            state.GameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            state.ExternalLaunchDetected = true;
            state.LastExternalLaunchUtc = DateTimeOffset.UtcNow;
            state.LastExternalProcessId = processId;
            Write(state, statePath);
        }

        /// <summary>
        /// Unlike RecordManagedLaunch, documentsRoot goes to CaptureSnapshot as given, without
        /// ResolveDocumentsRoot, and rules has no default.
        /// </summary>
        public static void MarkSettingsRestored(
            string gameRoot,
            string documentsRoot,
            SkyrimManagedSettingsRules rules,
            string statePath = null)
        {
            var state = Read(statePath);
            state.GameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            state.ManagedSettingsSnapshot = SkyrimSettingsDiagnosticsService.CaptureSnapshot(documentsRoot, rules);
            state.ManagedSettingsFingerprint = SkyrimSettingsDiagnosticsService.ComputeSnapshotFingerprint(state.ManagedSettingsSnapshot);
            state.ExternalLaunchDetected = false;
            state.LastExternalProcessId = null;
            state.SettingsRestoredUtc = DateTimeOffset.UtcNow;
            Write(state, statePath);
        }

        /// <summary>
        /// Writing to a uniquely named temporary file beside the target and then moving it over
        /// means the state file is replaced by a fully written file rather than being written in
        /// place. The directory is created first, and exceptions reach the caller.
        /// </summary>
        private static void Write(SkyrimLaunchState state, string statePath)
        {
            string path = Path.GetFullPath(statePath ?? StatePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state, JsonSupport.Options), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }

        /// <summary>
        /// Looks for the executable by a fixed file name under the root and returns "" when it is
        /// missing, has no version or cannot be read.
        /// </summary>
        private static string ReadRuntimeVersion(string gameRoot)
        {
            try
            {
                string exe = Path.Combine(gameRoot, "SkyrimSE.exe");
                return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "" : "";
            }
            catch
            {
                return "";
            }
        }
    }
}
