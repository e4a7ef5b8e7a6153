/*
 * Checks a folder before an uninstall deletes it and throws InvalidDataException at the first
 * failed rule. The folder must not be a drive root, must match the game root recorded in the
 * install state, must belong to the same pack and be marked installed. It must not be, or contain,
 * any listed system or user folder, and neither it nor any existing ancestor nor its Data
 * subfolder may be a reparse point. Callers are expected to delete only after this returns.
 */
using System;
using System.IO;

namespace SolmeDor;

internal static class UninstallTargetPolicy
{
    internal static void Validate(string root, InstallState state, string packId)
    {
        // Trailing separators are trimmed so that a root given with a trailing backslash compares
        // equal to the stored path without one. A drive root keeps its separator, so it still
        // equals pathRoot and is rejected.
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string pathRoot = Path.TrimEndingDirectorySeparator(Path.GetPathRoot(fullRoot)!);
        if (fullRoot.Equals(pathRoot, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(state.GameRoot)
            || !fullRoot.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(state.GameRoot)), StringComparison.OrdinalIgnoreCase)
            || !state.PackId.Equals(packId, StringComparison.OrdinalIgnoreCase)
            || !state.IsInstalled)
        {
            throw new InvalidDataException("Папка не подтверждена состоянием установленной сборки; удаление остановлено.");
        }

        // A root equal to a protected folder, or an ancestor of one, is refused. For example,
        // C:\Users is refused because it contains the user profile. A folder nested inside
        // Documents is not caught by this loop.
        foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.DesktopDirectory })
        {
            string protectedPath = Environment.GetFolderPath(special);
            // Special folders that are not defined on this machine come back empty and are
            // skipped.
            if (string.IsNullOrWhiteSpace(protectedPath)) continue;
            protectedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(protectedPath));
            if (fullRoot.Equals(protectedPath, StringComparison.OrdinalIgnoreCase)
                || protectedPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Удаление защищённого каталога запрещено: " + fullRoot);
            }
        }

        // Walks from the root up to the drive root. Levels that do not exist are skipped, and any
        // existing level that is a link or junction stops the uninstall.
        for (DirectoryInfo? current = new(fullRoot); current is not null; current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Папка установки проходит через ссылку: " + current.FullName);
        }
        var data = Path.Combine(fullRoot, "Data");
        if (Directory.Exists(data) && (File.GetAttributes(data) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Data является ссылкой; удаление остановлено.");
    }
}
