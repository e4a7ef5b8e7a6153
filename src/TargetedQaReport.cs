namespace SolmeDor;

/// <summary>The --targeted-qa report: every check in call order, and whether all passed.</summary>
public sealed class TargetedQaReport
{
    public string ApplicationRoot { get; set; } = "";
    public DateTimeOffset CompletedAt { get; set; }
    public bool Success { get; set; }
    public List<TargetedQaCheck> Checks { get; set; } = new();
}

public sealed class TargetedQaCheck
{
    public string Name { get; set; } = "";
    public bool Passed { get; set; }
    public string Details { get; set; } = "";
}
