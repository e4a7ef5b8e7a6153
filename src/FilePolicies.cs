namespace SolmeDor;

/// <summary>
/// Files that belong to one machine: the game's own INI files in Documents\My Games hold that
/// machine's display, language and archive settings, so a package may never replace them whole.
/// </summary>
public static class MachineSpecificFilePolicy
{
    private static readonly string[] UserIniFiles = ["Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini"];

    /// <summary>Throws InvalidDataException for a whole-file install of a machine-specific file.</summary>
    public static void EnsureAllowed(string targetRoot, string relativePath)
    {
        if (targetRoot.Equals("DocumentsMyGames", StringComparison.OrdinalIgnoreCase)
            && UserIniFiles.Contains(Path.GetFileName(relativePath.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Файл настроек этого компьютера нельзя заменять целиком: " + relativePath + ". Разрешено только точечное слияние ключей.");
    }

    /// <summary>
    /// A merge sets single keys, so it is allowed into Skyrim.ini; SkyrimPrefs.ini and the
    /// [Display] section hold the machine's graphics settings and are refused.
    /// </summary>
    public static void EnsureIniMergeAllowed(IniMergeDefinition merge)
    {
        if (!SafePaths.IsSafeRelative(merge.RelativePath))
            throw new InvalidDataException("Небезопасный путь INI merge: " + merge.RelativePath);
        if (Path.GetFileName(merge.RelativePath.Replace('\\', '/')).Equals("SkyrimPrefs.ini", StringComparison.OrdinalIgnoreCase)
            || merge.Values.Keys.Any(section => section.Equals("Display", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("INI merge меняет графические настройки этого компьютера: " + merge.Id);
    }
}

/// <summary>
/// Official game files may be replaced by the payload only through an approved translation record:
/// the exact target, size, hash and archive listed here.
/// </summary>
public static class ApprovedTranslationPolicy
{
    private static readonly PayloadFileRecord[] Approved = [];

    /// <summary>A game-relative path in one form: backslashes, no leading separator or ".\".</summary>
    public static string Canonical(string path)
    {
        var normalized = path.Replace('/', '\\').Trim();
        while (normalized.StartsWith(".\\", StringComparison.Ordinal)) normalized = normalized[2..];
        return normalized.TrimStart('\\');
    }

    public static bool Allows(PayloadFileRecord file) => Approved.Any(approved =>
        approved.TargetRoot.Equals(file.TargetRoot, StringComparison.OrdinalIgnoreCase)
        && Canonical(approved.RelativePath).Equals(Canonical(file.RelativePath), StringComparison.OrdinalIgnoreCase)
        && approved.Size == file.Size
        && approved.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)
        && approved.ArchiveId.Equals(file.ArchiveId, StringComparison.OrdinalIgnoreCase));
}
