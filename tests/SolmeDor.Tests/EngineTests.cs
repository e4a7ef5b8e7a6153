/*
 * Shared xUnit helpers plus two engine tests in the mini collection. AppRoot gives the test base
 * folder and Sandbox gives a new temp path per call. Sha hashes text the way update manifests list
 * it. AssertReport writes every self-test entry to the test output, then fails with the names and
 * details of the failed entries.
 */
using SolmeDor;
using Xunit;
using Xunit.Abstractions;

namespace SolmeDor.Tests;

[Collection("mini")]
public class EngineTests
{
    private readonly ITestOutputHelper output;
    private readonly MiniPackage package;
    public EngineTests(ITestOutputHelper output, MiniPackage package) { this.output = output; this.package = package; }

    internal static string AppRoot => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The GUID suffix makes each call return a new path; the folder itself is not created here.
    /// </summary>
    internal static string Sandbox(string name) =>
        Path.Combine(Path.GetTempPath(), "solmedor-self-test", name + "-" + Guid.NewGuid().ToString("N"));

    /// <summary>The SHA-256 of a text's UTF-8 bytes, as update manifests list it.</summary>
    internal static string Sha(string text) => BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");

    private void AssertReport(SelfTestReport report)
    {
        foreach (var test in report.Tests) output.WriteLine($"{(test.Passed ? "PASS" : "FAIL")} {test.Name} {test.Detail}");
        Assert.True(report.Success, string.Join("; ", report.Tests.Where(t => !t.Passed).Select(t => t.Name + ": " + t.Detail)));
    }

    [Fact]
    public void Mini_package_installs_verifies_repairs_and_uninstalls_through_7z()
    {
        AssertReport(package.Report);
    }

    [Fact]
    public async Task Option_switch_moves_layers_between_cache_buckets_and_keeps_user_winner()
    {
        AssertReport(await SelfTestRunner.RunOptionLayerSwitchAsync(AppRoot, Sandbox("option-switch")));
    }
}
