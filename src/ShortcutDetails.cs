namespace SolmeDor;

/// <summary>What a Windows shortcut (.lnk) points at.</summary>
public sealed class ShortcutDetails
{
    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";
}
