namespace SolmeDor;

/// <summary>What the generated ApplicationConfiguration does, for .NET Framework 4.8.</summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
