/*
 * Mutable record of installer, install-state and shortcut paths; strings default to empty and
 * SchemaVersion to 1.
 */
namespace SolmeDor;

public sealed class QuickLaunchRegistration
{
    public int SchemaVersion { get; set; } = 1;

    public string InstallerPath { get; set; } = "";

    public string InstallStatePath { get; set; } = "";

    public string DesktopShortcutPath { get; set; } = "";

    public string StartMenuShortcutPath { get; set; } = "";
}
