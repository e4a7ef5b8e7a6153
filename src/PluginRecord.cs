/*
 * Holds a plugin's name, its master list and the OfficialOrCc flag.
 */
namespace SolmeDor;

public sealed class PluginRecord
{
    public bool OfficialOrCc { get; set; }
    public string Name { get; set; } = "";
    public List<string> Masters { get; set; } = new();
}
