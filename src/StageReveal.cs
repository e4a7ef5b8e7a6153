namespace SolmeDor;

/// <summary>
/// A stage's animated reveal overlay. MainForm reports, for targeted QA, whether any is among its
/// controls.
/// </summary>
internal sealed class StageReveal : Control
{
}
