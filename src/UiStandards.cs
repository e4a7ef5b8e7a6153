namespace SolmeDor;

/// <summary>Timings shared by every animated control.</summary>
internal static class UiStandards
{
    internal const int HoverMilliseconds = 140;
}
