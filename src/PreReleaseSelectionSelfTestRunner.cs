/*
 * Checks the installer's answer handling for the package at root and collects pass/fail results in
 * a SelfTestReport. The main loop walks every CBBE combination against three heavy-armour choices
 * and two UI choices. For each one it answers the wizard, saves the selection into an
 * InstallState, round-trips it through JSON and restores it. Later blocks test the
 * approved-translation policy by changing one field at a time. A final block steps a single wizard
 * through QuickLoot toggles whose expected results depend on the steps before.
 */
using System.Text.Json;

namespace SolmeDor;

/// <summary>Non-destructive self-tests for the pre-release installation answers.</summary>
public static class PreReleaseSelectionSelfTestRunner
{
    public static SelfTestReport Run(string root)
    {
        // Counts only InvalidDataException as a rejection. Any other exception escapes to the
        // caller, and inside the loop that records the whole combination as failed.
        bool Rejects(Action action){ try { action(); return false; } catch (InvalidDataException) { return true; } }

        var ctx = PackageContext.Load(root);
        var report = new SelfTestReport
        {
            Kind = "selection-persistence",
            StartedAt = DateTimeOffset.UtcNow
        };
        void Add(string name, bool passed) => report.Tests.Add(new TestCaseResult { Name=name, Passed=passed });

        var cbbe = ctx.UserOptions.Pages.Single(p=>p.Id=="cbbe");
        // With 36 combinations the loop below runs 216 times, adding four results each time.
        Add("The release still exposes 36 CBBE combinations", cbbe.Combinations.Count==36);
        // ToDictionary throws if two pages share a group ID.
        var groups = ctx.UserOptions.Pages.SelectMany(p=>p.EffectiveGroups()).ToDictionary(g=>g.Id);
        // Only ready outfit choices are ticked, and the persistence checks expect the same count
        // back.
        var outfitChoices = groups["additional-outfits-items"].Choices.Where(c=>c.IsReady).ToList();

        foreach (var combo in cbbe.Combinations)
        foreach (var heavy in new[]{"vanilla-heavy-armors","girls-heavy-armors","solrotor-orcish-only"})
        foreach (var uiChoice in new[]{"ui-classic","ui-modern"})
        {
            var label = $"{combo.Id}/{heavy}/{uiChoice}";
            // An exception anywhere in one combination is recorded as a single failure under its
            // label, and the loop continues.
            try
            {
                var wizard = new WizardSelectionState(ctx);
                wizard.SetMultiple("gameplay-path","vanilla",true);
                foreach (var pair in combo.When) wizard.SelectSingle(pair.Key,pair.Value);
                wizard.SelectSingle("girls-heavy",heavy);
                wizard.SelectSingle("ui-presentation",uiChoice);
                wizard.SelectSingle("additional-outfits-mode","additional-outfits");
                foreach (var outfit in outfitChoices) wizard.SetMultiple("additional-outfits-items",outfit.Id,true);
                var selection = wizard.Build(root);
                // SelectedComponents holds the resolved component IDs, which later serve as the
                // reference set for recovery.
                var firstState = new InstallState { GameRoot=root, SelectedComponents=ComponentPlanner.Resolve(ctx.Package,selection.ComponentIds).Select(c=>c.Id).ToList() };
                InstallSelectionPersistence.Save(firstState,selection);
                // The JSON round trip makes Restore work on a fresh copy rather than on firstState
                // itself.
                var restored = JsonSerializer.Deserialize<InstallState>(JsonSerializer.Serialize(firstState,JsonSupport.Options),JsonSupport.Options)!;
                var restoredSelection = InstallSelectionPersistence.Restore(ctx,restored);
                Add(label + " persists complete answers", SameAnswers(selection,restoredSelection) && restored.AdditionalOutfits.Count==outfitChoices.Count && restored.AdditionalOutfitsMode=="additional-outfits" && restored.HeavyArmorMode==heavy);
                // With Selection cleared, Restore must rebuild the answers from the rest of the
                // state. The check compares the resolved components with the first set, ignoring
                // case and order.
                restored.Selection=null;
                var recovered=InstallSelectionPersistence.Restore(ctx,restored);
                Add(label + " recovers legacy components without relying on stale outfit fields",ComponentPlanner.Resolve(ctx.Package,recovered.ComponentIds).Select(c=>c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(firstState.SelectedComponents) && recovered.AdditionalOutfits.Count==outfitChoices.Count && recovered.HeavyArmorMode==heavy);
                // Reuses the same wizard, so only the outfit mode differs from the answers above;
                // no outfit- component may remain and the heavy choice must survive.
                wizard.SelectSingle("additional-outfits-mode","vanilla-friendly");
                var vanillaOutfit = wizard.Build(root);
                Add(label + " vanilla outfits keeps heavy armour",vanillaOutfit.HeavyArmorMode==heavy && vanillaOutfit.AdditionalOutfits.Count==0 && !vanillaOutfit.ComponentIds.Any(id=>id.StartsWith("outfit-",StringComparison.OrdinalIgnoreCase)));
                // A copy whose component list is emptied no longer matches its answers, and
                // Validate is expected to throw InvalidDataException.
                var damaged = InstallSelectionPersistence.Copy(selection); damaged.ComponentIds.Clear();
                Add(label + " inconsistent answer/component snapshot rejected", Rejects(()=>InstallSelectionPersistence.Validate(ctx,damaged,null)));
            }
            catch(Exception exception) { report.Tests.Add(new TestCaseResult{Name=label,Passed=false,Detail=exception.Message}); }
        }

        // For each file the policy allows, a copy changes one field at a time: hash, then size,
        // then archive ID. The previous field is restored first, so each rejection comes from a
        // single change.
        foreach (var file in ctx.Files.Where(ApprovedTranslationPolicy.Allows))
        {
            Add(file.RelativePath + " approved exact record",ApprovedTranslationPolicy.Allows(file));
            var changedHash = new PayloadFileRecord{ TargetRoot=file.TargetRoot, RelativePath=file.RelativePath, ComponentId=file.ComponentId, ArchiveId=file.ArchiveId, Size=file.Size, Sha256=new string('0',64)};
            Add(file.RelativePath + " changed hash rejected",!ApprovedTranslationPolicy.Allows(changedHash));
            changedHash.Sha256=file.Sha256; changedHash.Size++;
            Add(file.RelativePath + " changed size rejected",!ApprovedTranslationPolicy.Allows(changedHash));
            changedHash.Size=file.Size; changedHash.ArchiveId="unapproved";
            Add(file.RelativePath + " other source rejected",!ApprovedTranslationPolicy.Allows(changedHash));
        }
        Add("Exactly two approved translation records exist",ctx.Files.Count(ApprovedTranslationPolicy.Allows)==2);

        // Order-dependent block: each check sees the wizard state left by the steps before it.
        var ui = new WizardSelectionState(ctx);
        ui.SetMultiple("gameplay-path","vanilla",true);
        Add("Classic default excludes QuickLoot from installation",!ui.Build(root).ComponentIds.Contains("ui-quickloot"));
        ui.SelectSingle("ui-presentation","ui-modern");
        Add("Modern UI initially selects QuickLoot",ui.Build(root).ComponentIds.Contains("ui-quickloot"));
        ui.SetMultiple("ui-quickloot-options","quickloot",false);
        Add("Unchecking QuickLoot removes the install component",!ui.Build(root).ComponentIds.Contains("ui-quickloot"));
        // Switching to classic and back checks that an explicit QuickLoot off survives the round
        // trip.
        ui.SelectSingle("ui-presentation","ui-classic");
        ui.SelectSingle("ui-presentation","ui-modern");
        Add("Returning to Modern preserves explicit QuickLoot off",!ui.Build(root).ComponentIds.Contains("ui-quickloot"));
        var turnedOffSnapshot=ui.Build(root);
        var quickLootGroup=groups["ui-quickloot-options"];
        Add("Restoring Modern without QuickLoot preserves off",OptionalUiDefaults.InitialMultipleChoices(quickLootGroup,turnedOffSnapshot).Count==0);
        // Upper-casing the stored choice checks that InitialMultipleChoices matches the UI ID
        // without regard to case.
        turnedOffSnapshot.SingleChoices["ui-presentation"]="UI-MODERN";
        Add("Legacy choice ID casing does not reset QuickLoot off",OptionalUiDefaults.InitialMultipleChoices(quickLootGroup,turnedOffSnapshot).Count==0);
        ui.SetMultiple("ui-quickloot-options","quickloot",true);
        Add("Explicit QuickLoot on installs the component",ui.Build(root).ComponentIds.Contains("ui-quickloot"));
        Add("Restoring Modern with QuickLoot preserves on",OptionalUiDefaults.InitialMultipleChoices(quickLootGroup,ui.Build(root)).Any(c=>c.Id=="quickloot"));
        ui.SelectSingle("ui-presentation","ui-classic");
        Add("Classic excludes QuickLoot even when its hidden preference is on",!ui.Build(root).ComponentIds.Contains("ui-quickloot"));

        // An empty test list counts as a failure.
        report.Success = report.Tests.Count>0 && report.Tests.All(t=>t.Passed);
        report.CompletedAt = DateTimeOffset.UtcNow;
        return report;
    }

    /// <summary>
    /// Single choices must match by key with ordinal string equality. Multiple choices are compared
    /// as case-insensitive sets, so the order and letter case of items do not matter.
    /// </summary>
    private static bool SameAnswers(InstallSelection a, InstallSelection b)
    {
        return a.SingleChoices.Count==b.SingleChoices.Count &&
               a.SingleChoices.All(pair=>b.SingleChoices.TryGetValue(pair.Key,out var value) && value==pair.Value) &&
               a.MultipleChoices.Count==b.MultipleChoices.Count &&
               a.MultipleChoices.All(pair=>b.MultipleChoices.TryGetValue(pair.Key,out var value) && pair.Value.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(value));
    }
}
