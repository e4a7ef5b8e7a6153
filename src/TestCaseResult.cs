/*
 * A plain data holder: Name and Detail default to empty strings and Passed defaults to false.
 */
namespace SolmeDor;

/// <summary>One diagnostic test case.</summary>
public sealed class TestCaseResult
{
    public string Name { get; set; } = "";
    public bool Passed { get; set; }
    public string Detail { get; set; } = "";
}
