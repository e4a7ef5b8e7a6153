/*
 * Holds a launch outcome: success flag, game root, optional process id and error text.
 */
namespace SolmeDor;

public sealed class FastLaunchResult {
    public bool Success { get; set; }
    public string GameRoot { get; set; } = "";
    public int? StartedProcessId { get; set; }
    public string Error { get; set; } = "";
}
