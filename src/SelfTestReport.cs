/*
 * Result of one self-test run: its kind, start and end times, overall success and per-test
 * results.
 */
namespace SolmeDor;

public sealed class SelfTestReport
{
    public string Kind { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public bool Success { get; set; }
    public List<TestCaseResult> Tests { get; set; } = [];
}
