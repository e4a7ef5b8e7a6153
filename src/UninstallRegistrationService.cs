/*
 * Writes, and later removes, a per-user entry under the current user's Uninstall registry key, so
 * Windows lists the package among installed apps. Uninstalling from that entry runs the client
 * executable with --uninstall. Display name and version come from the package loaded at
 * packageRoot.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace SolmeDor
{
    public static class UninstallRegistrationService
    {
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Solrotor Extended 3.1";

        public static void Register(string clientPath, string packageRoot)
        {
            string client = Path.GetFullPath(clientPath);
            string root = Path.GetFullPath(packageRoot);
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, true) ?? throw new InvalidOperationException("Не удалось создать запись удаления Solrotor Extended 3.1.");
            // The package is loaded once for each of these two values. Both read from the same
            // root, which is already turned into a full path.
            key.SetValue("DisplayName", PackageContext.Load(root).Package.DisplayName, RegistryValueKind.String);
            key.SetValue("DisplayVersion", PackageContext.Load(root).Package.PackVersion, RegistryValueKind.String);
            key.SetValue("Publisher", "SOLROTOR", RegistryValueKind.String);
            key.SetValue("DisplayIcon", client, RegistryValueKind.String);
            key.SetValue("InstallLocation", root, RegistryValueKind.String);
            // The client path is quoted so that a path with spaces still parses as one executable.
            key.SetValue("UninstallString", "\"" + client + "\" --uninstall", RegistryValueKind.String);
            // Setting both DWORD values to 1 hides the Modify and Repair actions for this entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Passing false means removing an entry that does not exist is a no-op rather than an
        /// error.
        /// </summary>
        public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
    }
}
