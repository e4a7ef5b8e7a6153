/*
 * These unit tests cover four areas: SafePaths checks on relative paths, fallback rules in the
 * user-option model, vanilla handling in gameplay-path selection, and the default managed
 * Skyrim.ini rules. None of the tests touch the package. Only the SafePaths tests use the file
 * system, and only under the temp folder.
 */
using System.Text.Json;
using SolmeDor;
using Xunit;

namespace SolmeDor.Tests;

public class SafePathsTests
{
    /// <summary>
    /// Plain forward or back slashes inside the data tree are accepted, and "Data\\\\textures" in
    /// C# becomes a doubled backslash, which is also accepted. Dot segments, a drive prefix such as
    /// "C:", UNC paths written with either slash, rooted paths, whitespace-only input and embedded
    /// NUL characters are all refused.
    /// </summary>
    [Theory]
    [InlineData("Data/meshes/a.nif", true)]
    [InlineData("Data\\\\textures\\a.dds", true)]
    [InlineData("../outside.txt", false)]
    [InlineData("Data/./a.txt", false)]
    [InlineData("C:evil.txt", false)]
    [InlineData("\\\\server\\share\\a", false)]
    [InlineData("//server/share/a", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("  ", false)]
    [InlineData("a\0b", false)]
    public void IsSafeRelative_refuses_paths_that_leave_or_name_a_root(string path, bool expected)
    {
        Assert.Equal(expected, SafePaths.IsSafeRelative(path));
    }

    [Fact]
    public void UnderRoot_resolves_inside_and_refuses_escape()
    {
        var root = Path.Combine(Path.GetTempPath(), "sd-safe", "Data");
        // Swapping '\\' for the platform separator lets the comparison work on both Windows and
        // Unix.
        Assert.Equal(Path.Combine(Path.GetFullPath(root), "meshes", "a.nif"), SafePaths.UnderRoot(root, "meshes/a.nif").Replace('\\', Path.DirectorySeparatorChar));
        // "../Data2" lands in a sibling folder whose name starts with "Data", so a plain
        // string-prefix check would let it through. UnderRoot must throw InvalidDataException
        // instead.
        Assert.Throws<InvalidDataException>(() => SafePaths.UnderRoot(root, "../Data2/a.txt"));
    }

    [Fact]
    public void RejectReparsePoints_accepts_missing_root_and_plain_files()
    {
        var root = Path.Combine(Path.GetTempPath(), "sd-reparse-" + Guid.NewGuid().ToString("N"));
        // This is called before the root exists, so a missing root must not throw.
        SafePaths.RejectReparsePoints(root);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "a.txt"), "x");
        SafePaths.RejectReparsePoints(root);
        Directory.Delete(root, true);
    }
}

public class UserOptionsTests
{
    [Fact]
    public void Page_without_groups_acts_as_one_group_of_its_own_choices()
    {
        var choice = new UserOptionChoice { Id = "a" };
        var page = new UserOptionPage { Id = "p", Title = "T", Choices = { choice } };
        // A page with no groups yields a single synthetic group that takes the page's Id and holds
        // the same choice instance.
        var group = Assert.Single(page.EffectiveGroups());
        Assert.Equal("p", group.Id);
        Assert.Same(choice, Assert.Single(group.Choices));

        // Once a real group is added, it replaces the synthetic group.
        page.Groups.Add(new UserOptionGroup { Id = "g" });
        Assert.Equal("g", Assert.Single(page.EffectiveGroups()).Id);
    }

    [Fact]
    public void Combination_matches_only_when_every_condition_holds()
    {
        // The selection dictionary ignores case, so the key "body" finds "BODY". The values "CBBE"
        // and "cbbe" also match, so value comparison ignores case as well.
        var combination = new UserOptionCombination { When = { ["body"] = "CBBE", ["hair"] = "Vanilla" } };
        var selected = new Dictionary<string, UserOptionChoice>(StringComparer.OrdinalIgnoreCase)
        {
            ["BODY"] = new() { Id = "cbbe" },
            ["hair"] = new() { Id = "vanilla" }
        };
        Assert.True(combination.Matches(selected));
        selected.Remove("hair");
        Assert.False(combination.Matches(selected));
        // A combination with no conditions matches any selection, including one that is now
        // missing "hair".
        Assert.True(new UserOptionCombination().Matches(selected));
    }

    [Fact]
    public void Choice_images_and_readiness_follow_their_fallbacks()
    {
        // The JSON sets only the singular Image field, so EffectiveImages falls back to it. A
        // status of "ready" counts as ready.
        var choice = JsonSerializer.Deserialize<UserOptionChoice>("{\"Image\":\"a.png\",\"Status\":\"ready\"}")!;
        Assert.Equal(new[] { "a.png" }, choice.EffectiveImages);
        Assert.True(choice.IsReady);
        choice.Images.Add("b.png");
        choice.Status = "BLOCKED";
        // Once Images has an entry, it wins over Image. A status of "BLOCKED" is not ready.
        Assert.Equal(new[] { "b.png" }, choice.EffectiveImages);
        Assert.False(choice.IsReady);
    }
}

public class GameplayPathSelectionTests
{
    [Fact]
    public void Vanilla_stands_alone_and_comes_back_when_the_last_path_is_cleared()
    {
        var group = new UserOptionGroup { Id = "gameplay-path", Choices = { new() { Id = "vanilla" }, new() { Id = "mage" } } };
        var selected = new List<UserOptionChoice>();
        // With vanilla selected, CanSelect reports false for vanilla.
        GameplayPathSelection.Set(group, selected, "vanilla", true);
        Assert.False(GameplayPathSelection.CanSelect(selected, "vanilla"));
        // Selecting mage removes vanilla, leaving only mage.
        GameplayPathSelection.Set(group, selected, "mage", true);
        Assert.Equal(new[] { "mage" }, selected.Select(c => c.Id));
        Assert.True(GameplayPathSelection.CanSelect(selected, "mage"));
        // Clearing the last path puts vanilla back.
        GameplayPathSelection.Set(group, selected, "mage", false);
        Assert.Equal(new[] { "vanilla" }, selected.Select(c => c.Id));
        // Validate throws for the group's full choice list, which includes both vanilla and mage.
        Assert.Throws<InvalidOperationException>(() => GameplayPathSelection.Validate(group.Choices));
    }
}

public class SkyrimManagedSettingsRulesTests
{
    [Fact]
    public void Defaults_pin_russian_localization_fonts_and_archive_lists_in_Skyrim_ini()
    {
        // Every default critical value targets Skyrim.ini and is marked for repair.
        var rules = SkyrimManagedSettingsDefaults.Create();
        Assert.All(rules.CriticalValues, r => Assert.Equal("Skyrim.ini", r.File));
        Assert.All(rules.CriticalValues, r => Assert.True(r.Repair));
        var byKey = rules.CriticalValues.ToDictionary(r => r.Key);
        Assert.Equal("RUSSIAN", byKey["sLanguage"].ExpectedValue);
        Assert.Equal("localization", byKey["sLanguage"].Category);
        Assert.Equal("fonts", byKey["sFontConfigFile"].Category);
        Assert.Contains("Skyrim - Voices_ru0.bsa", byKey["sResourceArchiveList2"].ExpectedValue);
        // The expected value for sResourceDataDirsFinal is an empty string.
        Assert.Equal("", byKey["sResourceDataDirsFinal"].ExpectedValue);
        Assert.Equal(new[] { "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini" }, rules.InspectedFiles);
    }
}
