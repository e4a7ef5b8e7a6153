/*
 * Picks one startup mode from the command-line arguments and then either runs a headless check or
 * opens the main window; a headless check writes its JSON report and sets a process exit code.
 * Arguments are normalized first. An optional three-argument installer-cleanup prefix is consumed
 * next, and then the first remaining argument is matched against the switches in order, where the
 * first match returns. Only when no test switch matches do the marker files beside the executable,
 * the preview and uninstall switches, and finally the ordinary window get a turn. Any exception
 * thrown during dispatch is logged to the startup log and ends with exit code 1.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SolmeDor;

internal static class Program
{
    /// <summary>
    /// Windows Forms windows and message boxes need a single-threaded apartment, so the attribute
    /// stays on Main even though many modes only run headless checks.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Normalization runs before any branch, so a leading --launch becomes an empty list and
        // then behaves like a plain start. That includes the marker-file checks and the error
        // dialog, which both need zero arguments.
        args = NormalizeStartupArguments(args);
        // Full path with no trailing separator, so every later Path.Combine and every path handed
        // to a runner share one form of the executable directory.
        string appRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        // The log path is fixed before the try block so the catch handler can still write to it
        // and name it in the error dialog.
        string startupLog = Path.Combine(appRoot, "logs", "startup.log");
        try
        {
            // Logged before any mode runs, so even a crash during argument handling leaves a
            // record of which directory was in use.
            StartupLog.Write(startupLog, $"Запуск; EXE-каталог: {appRoot}");
            // Prefix form: --cleanup-installer, old path, process id, then the rest. The three
            // arguments are dropped afterwards and dispatch continues with the rest. For example,
            // --cleanup-installer C:\old.exe 4120 --launch-game goes on into fast launch.
            if (args.Length >= 3 &&
                args[0].Equals("--cleanup-installer", StringComparison.OrdinalIgnoreCase))
            {
                // The parse result is discarded, so a non-numeric id is passed on as 0.
                _ = int.TryParse(args[2], out int processId);
                // A cleanup failure is only logged and does not stop startup. The current
                // executable path goes along, falling back to the installed client path when the
                // application path is null.
                if (!ClientLifecycleService.TryDeleteFormerInstaller(
                        args[1],
                        Application.ExecutablePath ?? ClientLifecycleService.InstalledClientPath(appRoot),
                        processId,
                        out string cleanupError))
                    StartupLog.Write(startupLog, $"Не удалось удалить старый SolmeDor.exe: {cleanupError}");
                args = args.Skip(3).ToArray();
            }
            // Fast launch initializes Windows Forms first because this branch may show a message
            // box. The exit code is 0 when the game started and 8 on failure, whether or not the
            // user chooses to open the main client.
            if (args.Length >= 1 &&
                args[0].Equals("--launch-game", StringComparison.OrdinalIgnoreCase))
            {
                ApplicationConfiguration.Initialize();
                FastLaunchResult result = QuickLaunchService.Launch(null);
                if (result.Success)
                {
                    StartupLog.Write(startupLog, $"FAST_LAUNCH READY; GameRoot: {result.GameRoot}; PID: {result.StartedProcessId}");
                    Environment.ExitCode = 0;
                    return;
                }

                StartupLog.Write(startupLog, $"FAST_LAUNCH ERROR; {result.Error}");
                // Answering Yes starts a second instance with no arguments, which reaches the
                // ordinary window path; this instance still exits with 8.
                if (MessageBox.Show(
                        result.Error + "\r\n\r\nЗапустить основной Solrotor Client?",
                        "Solrotor Client — быстрый запуск",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error) == DialogResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath ?? Path.Combine(appRoot, "Solrotor Client.exe")) { WorkingDirectory = appRoot, UseShellExecute = true });
                    }
                    catch (Exception exception)
                    {
                        // A failure to start the client is shown here but leaves the exit code
                        // below unchanged.
                        MessageBox.Show("Не удалось открыть основной клиент.\r\n\r\n" + exception.Message,
                            "Solrotor Extended", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                Environment.ExitCode = 8;
                return;
            }

            // The async runners here and below are blocked on with GetAwaiter().GetResult()
            // because Main is synchronous. This rethrows the runner's own exception into the catch
            // below rather than an AggregateException.
            if (args.Length >= 2 && args[0].Equals("--self-test", StringComparison.OrdinalIgnoreCase))
            {
                SelfTestReport report = SelfTestRunner
                    .RunMiniAsync(appRoot, args[1]).GetAwaiter().GetResult();
                Environment.ExitCode = report.Success ? 0 : 2;
                return;
            }

            // This switch, like the next two, needs an exact argument count. With extra arguments
            // no check matches, and startup falls through to the ordinary window.
            if (args.Length == 2 &&
                args[0].Equals("--selection-persistence-test", StringComparison.OrdinalIgnoreCase))
            {
                // The runner gets no output path; the report is serialized here as UTF-8 without a
                // byte-order mark after its directory is created, as in every report-writing
                // branch.
                SelfTestReport report = PreReleaseSelectionSelfTestRunner.Run(appRoot);
                string path = Path.GetFullPath(args[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(
                    path,
                    JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 20;
                return;
            }

            if (args.Length == 2 &&
                args[0].Equals("--verified-stream-test", StringComparison.OrdinalIgnoreCase))
            {
                // The runner returns only pass or fail, so no report is written here; failure
                // yields 21.
                Environment.ExitCode = VerifiedStreamSelfTestRunner
                    .Run(appRoot, args[1]) ? 0 : 21;
                return;
            }

            if (args.Length == 4 &&
                args[0].Equals("--clean-install-test", StringComparison.OrdinalIgnoreCase))
            {
                // The three arguments are passed as given, not resolved with GetFullPath as in
                // most other branches; failure yields 19.
                bool passed = CleanInstallSelfTestRunner.RunAsync(
                    args[1],
                    args[2],
                    args[3]).GetAwaiter().GetResult();
                Environment.ExitCode = passed ? 0 : 19;
                return;
            }

            if (args.Length >= 2 &&
                args[0].Equals("--option-switch-test", StringComparison.OrdinalIgnoreCase))
            {
                SelfTestReport report = SelfTestRunner
                    .RunOptionLayerSwitchAsync(appRoot, args[1]).GetAwaiter().GetResult();
                Environment.ExitCode = report.Success ? 0 : 6;
                return;
            }

            // Runs against the executable directory with args[1] and args[2] passed as given.
            if (args.Length >= 3 && args[0].Equals("--full-sandbox-test", StringComparison.OrdinalIgnoreCase))
            {
                SelfTestReport report = SelfTestRunner
                    .RunFullAsync(appRoot, args[1], args[2]).GetAwaiter().GetResult();
                Environment.ExitCode = report.Success ? 0 : 3;
                return;
            }

            // Same runner and exit code as --full-sandbox-test, but the full path of args[1]
            // replaces the executable directory as the root.
            if (args.Length >= 4 && args[0].Equals("--audit-full-sandbox-test", StringComparison.OrdinalIgnoreCase))
            {
                SelfTestReport report = SelfTestRunner
                    .RunFullAsync(Path.GetFullPath(args[1]), args[2], args[3]).GetAwaiter().GetResult();
                Environment.ExitCode = report.Success ? 0 : 3;
                return;
            }

            // Replays a captured installation. args[4] is an install-state JSON whose
            // SelectedComponents are reused, and args[5] is a text file read line by line. The
            // archive is fixed inside the sandbox's updates folder, and repair tests and package
            // archive checks are switched off.
            if (args.Length >= 6 &&
                args[0].Equals("--audit-full-sandbox-test-state", StringComparison.OrdinalIgnoreCase))
            {
                string sandboxPath = Path.GetFullPath(args[1]);
                // A JSON literal null deserializes to null and is turned into
                // InvalidDataException, which reaches the catch and exit code 1.
                InstallState selectedState = JsonSerializer.Deserialize<InstallState>(
                    File.ReadAllText(Path.GetFullPath(args[4])), JsonSupport.Options) ??
                    throw new InvalidDataException("Captured install-state could not be read.");
                // Blank lines are dropped and the rest trimmed: the lines "  alpha ", "" and
                // "beta" give alpha and beta.
                IReadOnlyCollection<string> capturedCustomSelection = File.ReadAllLines(Path.GetFullPath(args[5]))
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line => line.Trim())
                    .ToList();
                string capturedArchive = Path.Combine(
                    sandboxPath,
                    "updates",
                    "Solrotor Updates.zip");
                SelfTestReport report = SelfTestRunner
                    .RunFullAsync(
                        sandboxPath,
                        args[2],
                        args[3],
                        selectedState.SelectedComponents,
                        capturedCustomSelection,
                        capturedArchive,
                        runRepairTests: false,
                        verifyPackageArchives: false)
                    .GetAwaiter().GetResult();
                Environment.ExitCode = report.Success ? 0 : 3;
                return;
            }

            // Differs from the captured-state audit in where its inputs come from. args[4] is a
            // plain JSON string array used as the ordinary selection, no archive is passed, and
            // failure yields 14 instead of 3.
            if (args.Length >= 6 &&
                args[0].Equals("--release-full-sandbox-test", StringComparison.OrdinalIgnoreCase))
            {
                string sandboxPath = Path.GetFullPath(args[1]);
                IReadOnlyCollection<string> ordinarySelection = JsonSerializer.Deserialize<List<string>>(
                    File.ReadAllText(Path.GetFullPath(args[4])), JsonSupport.Options) ??
                    throw new InvalidDataException("Release sandbox component selection could not be read.");
                IReadOnlyCollection<string> customSelection = File.ReadAllLines(Path.GetFullPath(args[5]))
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line => line.Trim())
                    .ToList();
                SelfTestReport report = SelfTestRunner
                    .RunFullAsync(
                        sandboxPath,
                        args[2],
                        args[3],
                        ordinarySelection,
                        customSelection,
                        null,
                        runRepairTests: false,
                        verifyPackageArchives: false)
                    .GetAwaiter().GetResult();
                Environment.ExitCode = report.Success ? 0 : 14;
                return;
            }

            if (args.Length >= 5 &&
                args[0].Equals("--audit-installed-state-update", StringComparison.OrdinalIgnoreCase))
            {
                // The three path arguments are resolved to full paths while args[2] is passed as
                // given; failure yields 13.
                SelfTestReport report = SelfTestRunner.RunInstalledUpdateAuditAsync(
                    Path.GetFullPath(args[1]), args[2], Path.GetFullPath(args[3]),
                    Path.GetFullPath(args[4])).GetAwaiter().GetResult();
                Environment.ExitCode = report.Success ? 0 : 13;
                return;
            }

            if (args.Length >= 2 && args[0].Equals("--verify-package", StringComparison.OrdinalIgnoreCase))
            {
                // The two verify modes differ only in includeArchiveHashes and exit code: 4 means the
                // package including its archive failed, 5 means the manifests alone failed.
                OperationResult result = InstallEngine.VerifyPackage(PackageContext.Load(appRoot), includeArchiveHashes: true);
                // The directory comes from the full path, while the file is written through
                // args[1] as given. Both resolve against the same current directory, so a relative
                // report path still lands in the created folder.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
                File.WriteAllText(args[1], JsonSerializer.Serialize(result, JsonSupport.Options), new UTF8Encoding(false));
                Environment.ExitCode = result.Success ? 0 : 4;
                return;
            }

            if (args.Length >= 2 && args[0].Equals("--verify-manifests", StringComparison.OrdinalIgnoreCase))
            {
                OperationResult result = InstallEngine.VerifyPackage(PackageContext.Load(appRoot), includeArchiveHashes: false);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
                File.WriteAllText(args[1], JsonSerializer.Serialize(result, JsonSupport.Options), new UTF8Encoding(false));
                Environment.ExitCode = result.Success ? 0 : 5;
                return;
            }

            if (args.Length >= 2 &&
                args[0].Equals("--targeted-qa", StringComparison.OrdinalIgnoreCase))
            {
                // Windows Forms is initialized before the QA runner, as in the window-opening
                // modes; failure yields 7.
                ApplicationConfiguration.Initialize();
                TargetedQaReport report = TargetedQaRunner.Run(appRoot);
                string qaPath = Path.GetFullPath(args[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(qaPath)!);
                File.WriteAllText(
                    qaPath,
                    JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 7;
                return;
            }

            if (args.Length >= 3 &&
                args[0].Equals("--ui-snapshot", StringComparison.OrdinalIgnoreCase))
            {
                ApplicationConfiguration.Initialize();
                UiSnapshotRunner.Capture(appRoot, args[1], args[2]);
                // The exit code is 0 whenever Capture returns; only an exception, through the
                // catch below, gives a nonzero code.
                Environment.ExitCode = 0;
                return;
            }

            if (args.Length >= 2 &&
                args[0].Equals("--architecture-flow-test", StringComparison.OrdinalIgnoreCase))
            {
                // The run directory sits beside the report: a report at C:\qa\flow.json puts runs
                // under C:\qa\architecture-flow-runs. That path is computed before the report
                // directory is created; failure yields 10.
                string path = Path.GetFullPath(args[1]);
                SelfTestReport report = ArchitectureFlowSelfTestRunner.Run(
                    appRoot,
                    Path.Combine(Path.GetDirectoryName(path)!, "architecture-flow-runs"));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(
                    path,
                    JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 10;
                return;
            }

            if (args.Length >= 3 && args[0].Equals("--cc-self-test", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike its neighbours, this runner is given args[1] instead of the executable
                // directory, and the report goes to args[2]; failure yields 9.
                SelfTestReport report = CreationClubSelfTestRunner.Run(args[1]);
                string path = Path.GetFullPath(args[2]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(report, JsonSupport.Options), new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 9;
                return;
            }

            if (args.Length >= 2 &&
                args[0].Equals("--adaptive-amulet-test", StringComparison.OrdinalIgnoreCase))
            {
                SelfTestReport report = AdaptiveAmuletSelfTestRunner.Run(appRoot);
                string path = Path.GetFullPath(args[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(
                    path,
                    JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 11;
                return;
            }

            if (args.Length >= 3 &&
                args[0].Equals("--update-package-test", StringComparison.OrdinalIgnoreCase))
            {
                string packagePath = Path.GetFullPath(args[1]);
                string path = Path.GetFullPath(args[2]);
                // Runs for the package in args[1] go to update-package-runs beside the report;
                // failure yields 12.
                SelfTestReport report = UpdatePackageSelfTestRunner.Run(
                    appRoot,
                    packagePath,
                    Path.Combine(Path.GetDirectoryName(path)!, "update-package-runs"));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(
                    path,
                    JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 12;
                return;
            }

            if (args.Length >= 2 &&
                args[0].Equals("--skyrim-integrity-self-test",
                    StringComparison.OrdinalIgnoreCase))
            {
                // The report path is args[1]; failure yields 17.
                SelfTestReport report = SkyrimIntegritySelfTestRunner.Run(appRoot);
                string path = Path.GetFullPath(args[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(
                    path,
                    JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 17;
                return;
            }

            if (args.Length >= 3 &&
                args[0].Equals("--skyrim-integrity-check", StringComparison.OrdinalIgnoreCase))
            {
                // Checks the directory in args[1] using the package loaded from the executable
                // directory and writes the result to args[2].
                SkyrimIntegrityResult result = new SkyrimIntegrityService(
                    PackageContext.Load(appRoot)).Check(Path.GetFullPath(args[1]), true);
                string path = Path.GetFullPath(args[2]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(
                    path,
                    JsonSerializer.Serialize(result, JsonSupport.Options),
                    new UTF8Encoding(false));
                // Only a Red status yields 18; every other status exits with 0.
                Environment.ExitCode = result.Status == SkyrimIntegrityStatus.Red ? 18 : 0;
                return;
            }

            if (args.Length >= 3 &&
                args[0].Equals("--delete-update-test", StringComparison.OrdinalIgnoreCase))
            {
                string packagePath = Path.GetFullPath(args[1]);
                string path = Path.GetFullPath(args[2]);
                // Same layout as the update-package test, with delete-update-runs beside the
                // report; failure yields 15.
                SelfTestReport report = UpdateDeleteSelfTestRunner.Run(
                    appRoot,
                    packagePath,
                    Path.Combine(Path.GetDirectoryName(path)!, "delete-update-runs"));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(
                    path,
                    JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 15;
                return;
            }

            if (args.Length >= 2 &&
                args[0].Equals("--plugin-profile-test", StringComparison.OrdinalIgnoreCase))
            {
                string path = Path.GetFullPath(args[1]);
                // Runs go to plugin-profile-runs beside the report; failure yields 16.
                SelfTestReport report = PluginProfileSelfTestRunner.Run(
                    appRoot, Path.Combine(Path.GetDirectoryName(path)!, "plugin-profile-runs"));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(report, JsonSupport.Options),
                    new UTF8Encoding(false));
                Environment.ExitCode = report.Success ? 0 : 16;
                return;
            }

            // A marker file beside the executable turns a plain start into a mod-sandbox start,
            // with its trimmed contents as the sandbox argument. Only an empty argument list is
            // affected, so explicit switches still take precedence.
            if (args.Length == 0 &&
                File.Exists(Path.Combine(appRoot, ".solrotor-mod-sandbox-run")))
                args = ["--mod-sandbox", File.ReadAllText(Path.Combine(appRoot, ".solrotor-mod-sandbox-run")).Trim()];

            // This switch and --preview-options are compared case-sensitively with ==, unlike the
            // other switches.
            if (args.Length >= 2 && args[0] == "--mod-sandbox")
            {
                // The test windows pass false as the form's second argument, while the ordinary
                // start below passes true.
                ApplicationConfiguration.Initialize();
                using MainForm sandboxForm = new(PackageContext.Load(appRoot), false);
                sandboxForm.ConfigureModSandbox(args[1]);
                Application.Run(sandboxForm);
                return;
            }

            string visualQaMarker = Path.Combine(appRoot, ".solrotor-client-visual-qa");
            // Checked after the sandbox marker, so when both marker files exist the mod sandbox is
            // opened instead.
            if (args.Length == 0 && File.Exists(visualQaMarker))
            {
                PackageContext qaPackage = PackageContext.Load(appRoot);
                ApplicationConfiguration.Initialize();
                using MainForm qaForm = new(qaPackage, false);
                qaForm.ShowInstalledActionsForTest();
                Application.Run(qaForm);
                return;
            }

            if (args.Length >= 1 && args[0] == "--preview-options")
            {
                ApplicationConfiguration.Initialize();
                using MainForm previewForm = new(PackageContext.Load(appRoot), false);
                // The gameplay view is opened from Shown rather than before Run, so the switch
                // happens after the form is first displayed.
                previewForm.Shown += (_, _) => previewForm.ShowGameplayForTest();
                Application.Run(previewForm);
                return;
            }

            // Any list that reaches here without a recognised switch, including unknown switches,
            // opens the ordinary window; only --uninstall adds behaviour.
            bool uninstallMode = args.Length >= 1 &&
                                 args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase);

            // The package is loaded before the window exists; a load failure goes to the catch
            // and, on a plain start, to the error dialog.
            PackageContext context = PackageContext.Load(appRoot);
            ApplicationConfiguration.Initialize();

            using MainForm form = new MainForm(context, true);
            if (uninstallMode)
                form.Shown += async (_, _) => await form.RunRegisteredUninstall();
            // Written before Run, which blocks until the window closes, so READY marks a
            // successful start rather than a clean exit.
            StartupLog.Write(startupLog, "Startup READY; manifests загружены; главное окно создано");
            Application.Run(form);
        }
        catch (Exception exception)
        {
            StartupLog.Write(startupLog, $"ОШИБКА ЗАПУСКА\r\n{exception}");
            // The dialog depends on args as it stands when the failure occurs, so it appears for
            // interactive plain starts, including a normalized --launch. Other modes report only
            // through the log and exit code 1.
            if (Environment.UserInteractive && args.Length == 0)
            {
                MessageBox.Show(
                    "Не удалось запустить Solrotor Extended.\r\n\r\n" + exception.Message +
                    "\r\n\r\nПолный отчёт записан в:\r\n" + startupLog,
                    "Solrotor Extended — ошибка запуска",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Only a leading --launch, in any letter case, is recognised, and it discards every argument
    /// after it, so ["--launch", "x"] becomes an empty array. Any other list is returned as the
    /// same array.
    /// </summary>
    internal static string[] NormalizeStartupArguments(string[] args)
    {
        if (args.Length >= 1 &&
            args[0].Equals("--launch", StringComparison.OrdinalIgnoreCase))
            return [];
        return args;
    }
}
