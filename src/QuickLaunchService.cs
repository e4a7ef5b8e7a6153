/*
 * Registers a verified game installation for one-click launch and later starts the game through
 * the SKSE loader. RegisterVerifiedInstallation checks the install-state JSON against the expected
 * pack and build, records the game root, creates desktop and Start Menu shortcuts to the client,
 * and then writes a registration JSON that points at the state file and both shortcuts. Launch,
 * TryGetRegisteredGameRoot and RemoveCreatedShortcuts all start from that registration file.
 * Shortcuts are read and written through the WScript.Shell COM object, and a shortcut counts as
 * owned only when its target and arguments match this client.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolmeDor;

public static class QuickLaunchService
{
    // Keep this marker inert in the legacy client: an old fast-launch installer may still create this exact argument.
    public const string LegacyClientShortcutArguments = "--launch";
    /// <summary>
    /// Shortcuts created here never carry this argument. It is only accepted as a recognized older
    /// target when deciding whether an existing shortcut may be overwritten.
    /// </summary>
    public const string GameLaunchArguments = "--launch-game";
    private const string ShortcutFileName = "Solrotor Client.lnk";
    /// <summary>
    /// A non-blank value in this environment variable replaces the default registration location.
    /// It is resolved to a full path, so a relative value depends on the current directory.
    /// </summary>
    private const string RegistrationOverrideEnvironment = "SOLROTOR_QUICK_LAUNCH_STATE";

    public static string RegistrationPath
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable(RegistrationOverrideEnvironment);
            if (!string.IsNullOrWhiteSpace(overridePath)) return Path.GetFullPath(overridePath);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrotor Extended", "launcher-state.json");
        }
    }

    /// <summary>
    /// Order matters here. The state file is validated and corrected first, then the shortcuts are
    /// created, and the registration file is written last. A registration file therefore exists
    /// only after both shortcuts have been saved and verified.
    /// </summary>
    public static QuickLaunchRegistration RegisterVerifiedInstallation(
        string installStatePath,
        string gameRoot,
        string expectedPackId,
        string expectedBuildId,
        string installerPath,
        string? desktopDirectory = null,
        string? startMenuDirectory = null,
        string? registrationPath = null)
    {
        var stateFile = Path.GetFullPath(installStatePath);
        var game = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        var exe = Path.GetFullPath(installerPath);
        if (!File.Exists(stateFile)) throw new FileNotFoundException("Не найден install-state установленной сборки.", stateFile);
        if (!File.Exists(exe)) throw new FileNotFoundException("Не найден Solrotor Client.exe.", exe);

        var state = ReadJson<InstallState>(stateFile, "install-state.json некорректен");
        if (!state.PackId.Equals(expectedPackId, StringComparison.OrdinalIgnoreCase)
            || !state.BuildId.Equals(expectedBuildId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Install-state принадлежит другой версии Solrotor Extended.");
        // Both sides are normalized first, so "D:\Games\Skyrim\" and "D:\Games\Skyrim" count as
        // the same root. A blank stored root is accepted here and filled in below.
        if (!string.IsNullOrWhiteSpace(state.GameRoot) && !Path.TrimEndingDirectorySeparator(Path.GetFullPath(state.GameRoot)).Equals(game, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("GameRoot в install-state не совпадает с проверенной установкой.");
        // This compares the raw stored text with the normalized root. The file is rewritten when
        // the root was blank or differed only in form, for example by a trailing separator.
        if (!state.GameRoot.Equals(game, StringComparison.OrdinalIgnoreCase))
        {
            state.GameRoot = game;
            WriteJsonAtomic(stateFile, state);
        }

        var desktop = Path.GetFullPath(desktopDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        var startMenu = Path.GetFullPath(startMenuDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        var desktopShortcut = Path.Combine(desktop, ShortcutFileName);
        var startMenuShortcut = Path.Combine(startMenu, ShortcutFileName);
        var registration = Path.GetFullPath(registrationPath ?? RegistrationPath);
        // This holds only the shortcut files that did not exist before this call, so a rollback
        // never removes a shortcut the user already had.
        var createdNow = new List<string>();
        try
        {
            CreateOwnedShortcut(desktopShortcut, exe, createdNow);
            CreateOwnedShortcut(startMenuShortcut, exe, createdNow);
            var result = new QuickLaunchRegistration
            {
                InstallerPath = exe,
                InstallStatePath = stateFile,
                DesktopShortcutPath = desktopShortcut,
                StartMenuShortcutPath = startMenuShortcut
            };
            WriteJsonAtomic(registration, result);
            return result;
        }
        catch
        {
            // Rollback deletes a created file only if it still points at this client with managed
            // arguments. The original exception is then rethrown unchanged.
            foreach (var path in createdNow)
                if (File.Exists(path) && IsOwnedShortcut(path, exe)) File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// Every outcome, including malformed JSON and I/O errors, is returned as a FastLaunchResult
    /// instead of being thrown. Unlike TryGetRegisteredGameRoot, this does not check IsInstalled or
    /// the pack id before launching.
    /// </summary>
    public static FastLaunchResult Launch(string? registrationPath = null)
    {
        try
        {
            var registration = Path.GetFullPath(registrationPath ?? RegistrationPath);
            if (!File.Exists(registration))
                return Failure("Solrotor Extended ещё не зарегистрирован. Выполните установку и итоговую проверку в основном клиенте.");
            var record = ReadJson<QuickLaunchRegistration>(registration, "Сохранённые данные быстрого запуска повреждены.");
            if (!File.Exists(record.InstallStatePath)) return Failure("Не найден install-state установленной сборки.");
            var state = ReadJson<InstallState>(record.InstallStatePath, "Install-state установленной сборки повреждён.");
            if (string.IsNullOrWhiteSpace(state.GameRoot))
                return Failure("В install-state не сохранён Skyrim GameRoot. Выполните итоговую проверку в основном клиенте.");
            return LaunchGameRoot(state.GameRoot);
        }
        catch (Exception ex)
        {
            return Failure("Быстрый запуск не выполнен: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when the registration and state files both parse, the state is marked
    /// installed for the given pack, and SkyrimSE.exe exists under the stored root. In every other
    /// case, including exceptions, it returns false and leaves gameRoot as an empty string.
    /// </summary>
    public static bool TryGetRegisteredGameRoot(string expectedPackId, out string gameRoot, string? registrationPath = null)
    {
        gameRoot = "";
        try
        {
            var registration = Path.GetFullPath(registrationPath ?? RegistrationPath);
            if (!File.Exists(registration)) return false;
            var record = ReadJson<QuickLaunchRegistration>(registration, "Сохранённые данные быстрого запуска повреждены.");
            if (!File.Exists(record.InstallStatePath)) return false;
            var state = ReadJson<InstallState>(record.InstallStatePath, "Install-state установленной сборки повреждён.");
            if (!state.IsInstalled || !state.PackId.Equals(expectedPackId, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(state.GameRoot)) return false;
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(state.GameRoot));
            if (!File.Exists(Path.Combine(root, "SkyrimSE.exe"))) return false;
            gameRoot = root;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// If the registration JSON cannot be parsed, the exception propagates before anything is
    /// deleted, so the registration file stays in place. Otherwise the registration file is deleted
    /// even when neither shortcut qualified for removal.
    /// </summary>
    public static IReadOnlyList<string> RemoveCreatedShortcuts(string? registrationPath = null)
    {
        var registration = Path.GetFullPath(registrationPath ?? RegistrationPath);
        if (!File.Exists(registration)) return Array.Empty<string>();
        var record = ReadJson<QuickLaunchRegistration>(registration, "Сохранённые данные ярлыков повреждены; автоматическое удаление остановлено.");
        var removed = new List<string>();
        // A recorded shortcut is skipped if it has since been retargeted or given other arguments.
        // Such a file is treated as no longer belonging to this client and is left on disk.
        foreach (var path in new[] { record.DesktopShortcutPath, record.StartMenuShortcutPath })
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && IsOwnedShortcut(path, record.InstallerPath))
            {
                File.Delete(path);
                removed.Add(path);
            }
        File.Delete(registration);
        return removed;
    }

    public static ShortcutDetails InspectShortcut(string path)
    {
        // Calling CreateShortcut on an existing .lnk path loads its current properties, which is
        // what the casts below read back.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("Windows Script Host недоступен.");
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Не удалось создать Windows Script Host.");
            shortcut = shell.CreateShortcut(Path.GetFullPath(path));
            return new ShortcutDetails
            {
                TargetPath = (string)shortcut.TargetPath,
                Arguments = (string)shortcut.Arguments,
                WorkingDirectory = (string)shortcut.WorkingDirectory,
                IconLocation = (string)shortcut.IconLocation
            };
        }
        finally
        {
            // Both COM objects are released in the finally block, so the WScript.Shell instance is
            // freed even when a cast or property read throws.
            if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// The target directory is created first, so a missing Start Menu folder does not stop the
    /// save.
    /// </summary>
    private static void CreateOwnedShortcut(string path, string installerPath, ICollection<string> createdNow)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var existed = File.Exists(path);
        // An existing shortcut is overwritten only when it already points at this client with
        // managed arguments, or matches a recognized older Solrotor target. Any other file with the
        // same name aborts before anything is written.
        if (existed && !IsOwnedShortcut(path, installerPath) && !IsRecognizedLegacySolrotorShortcut(path))
            throw new IOException("Ярлык с таким именем уже существует и не принадлежит Solrotor Extended: " + path);
        Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("Windows Script Host недоступен.");
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Не удалось создать Windows Script Host.");
            shortcut = shell.CreateShortcut(path);
            shortcut.TargetPath = installerPath;
            // Writing an empty argument list clears any legacy "--launch" left on an overwritten
            // shortcut. This lets the strict IsClientShortcut check below pass.
            shortcut.Arguments = "";
            shortcut.WorkingDirectory = Path.GetDirectoryName(installerPath);
            shortcut.Description = "Открыть Solrotor Client";
            // The ",0" suffix selects the first icon resource embedded in the client executable.
            // WindowStyle 1 opens the target in a normal window.
            shortcut.IconLocation = installerPath + ",0";
            shortcut.WindowStyle = 1;
            shortcut.Save();
        }
        finally
        {
            if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
        // The path is recorded before verification, so a caller's rollback can still see a newly
        // created file if the check below throws.
        if (!existed) createdNow.Add(path);
        if (!IsClientShortcut(path, installerPath))
            throw new IOException("Созданный ярлык не прошёл проверку: " + path);
    }

    /// <summary>
    /// The startProcess parameter lets callers substitute how the process is started. When a
    /// substitute is supplied, the launch is not recorded with SkyrimLaunchStateService.
    /// </summary>
    public static FastLaunchResult LaunchGameRoot(string gameRoot, Func<System.Diagnostics.ProcessStartInfo, System.Diagnostics.Process?>? startProcess = null)
    {
        try
        {
            var game = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            var launcher = Path.Combine(game, "SkyrimSE.exe");
            var skse = Path.Combine(game, "skse64_loader.exe");
            if (!File.Exists(launcher)) return Failure("Не найден SkyrimSE.exe. Проверьте папку установленной игры.");
            // SkyrimSE.exe is only checked for existence. The process actually started is the SKSE
            // loader, with the game folder as its working directory.
            if (!File.Exists(skse)) return Failure("Не найден skse64_loader.exe. Проверьте установленную сборку Solrotor Extended.");
            var startInfo = new System.Diagnostics.ProcessStartInfo(skse)
            {
                WorkingDirectory = game,
                UseShellExecute = true
            };
            using var process = (startProcess ?? System.Diagnostics.Process.Start)(startInfo);
            if (process is null) return Failure("Windows не смог запустить skse64_loader.exe.");
            if (startProcess is null)
            {
                // A failure to record the launch is ignored, so the result still reports success
                // with the started process id.
                try { SkyrimLaunchStateService.RecordManagedLaunch(game, process.Id); } catch { }
            }
            return new FastLaunchResult { Success = true, GameRoot = game, StartedProcessId = process.Id };
        }
        catch (Exception ex)
        {
            return Failure("Запуск через SKSE не выполнен: " + ex.Message);
        }
    }

    /// <summary>
    /// Blank arguments, or "--launch" in any case with surrounding spaces, count as managed. For
    /// example, "  --LAUNCH " passes, while "--launch-game" does not.
    /// </summary>
    internal static bool IsManagedShortcutArguments(string? arguments) =>
        string.IsNullOrWhiteSpace(arguments) ||
        arguments.Trim().Equals(LegacyClientShortcutArguments, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is stricter than IsOwnedShortcut because it requires empty arguments. It is used only
    /// to verify a shortcut this class has just written.
    /// </summary>
    private static bool IsClientShortcut(string path, string installerPath)
    {
        try
        {
            var details = InspectShortcut(path);
            return Path.GetFullPath(details.TargetPath).Equals(Path.GetFullPath(installerPath), StringComparison.OrdinalIgnoreCase)
                   && string.IsNullOrWhiteSpace(details.Arguments);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsOwnedShortcut(string path, string installerPath)
    {
        try
        {
            var details = InspectShortcut(path);
            return Path.GetFullPath(details.TargetPath).Equals(Path.GetFullPath(installerPath), StringComparison.OrdinalIgnoreCase)
                && IsManagedShortcutArguments(details.Arguments);
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the target's file name is compared, so a matching executable in any folder qualifies.
    /// Either managed arguments or GameLaunchArguments are accepted.
    /// </summary>
    private static bool IsRecognizedLegacySolrotorShortcut(string path)
    {
        try
        {
            var details = InspectShortcut(path);
            var targetFile = Path.GetFileName(details.TargetPath ?? "");
            var arguments = details.Arguments?.Trim() ?? "";
            return (targetFile.Equals("SolmeDor.exe", StringComparison.OrdinalIgnoreCase)
                    || targetFile.Equals("Solrotor Client.exe", StringComparison.OrdinalIgnoreCase)
                    || targetFile.Equals("Solrotor Client 0.4.9.4.exe", StringComparison.OrdinalIgnoreCase))
                && (IsManagedShortcutArguments(arguments) || arguments.Equals(GameLaunchArguments, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    private static T ReadJson<T>(string path, string error)
    {
        // Malformed JSON surfaces as the serializer's own exception. Only a literal null result is
        // turned into an InvalidDataException carrying the caller's message.
        var result = JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonSupport.Options);
        if (result is null) throw new InvalidDataException(error);
        return result;
    }

    private static void WriteJsonAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits next to the target, so the overwriting move below replaces the
        // file in place. Readers then see either the old contents or the new contents, never a
        // partial write.
        var temp = path + $".{Guid.NewGuid():N}.tmp";
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonSupport.Options), new System.Text.UTF8Encoding(false));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Failure results carry only the message. GameRoot and StartedProcessId keep their default
    /// values.
    /// </summary>
    private static FastLaunchResult Failure(string message) => new() { Success = false, Error = message };
}
