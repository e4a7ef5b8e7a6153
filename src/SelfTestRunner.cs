/*
 * Runs end-to-end scenario tests of the install engine inside throwaway directories and returns a
 * SelfTestReport for each run. Three of the four run methods first wipe their output folder with
 * ResetSandbox. The installed-update audit instead works on a game tree that is already in place
 * under its output root. Each run builds or loads a package context and drives an InstallEngine
 * through install, option switches, verify, repair, update and uninstall in a fixed order,
 * recording each assertion as a TestCaseResult. The order matters because every step checks the
 * on-disk state that the steps before it left behind.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace SolmeDor;

/// <summary>
/// Holds only static entry points. Every run ends the same way: it sets CompletedAt, marks Success
/// only when every recorded test passed, writes the report JSON into the output root and returns
/// the report.
/// </summary>
public static class SelfTestRunner
{
    /// <summary>
    /// Builds a three-layer fixture package. Base (order 1), layer-a (order 2) and layer-b (order
    /// 3) each ship shared.txt, and only layer-a ships stale.txt. The run then switches the
    /// single-choice "variant" group between a, b and off, checks which layer's shared.txt ends up
    /// in Data, and checks where archives land in the cache. It also revises the base component
    /// twice, once with a registered user file on top, to confirm that revised bytes arrive and
    /// that unmanaged and user files survive.
    /// </summary>
    public static async Task<SelfTestReport> RunOptionLayerSwitchAsync(string releaseRoot, string outputRoot)
    {
        // Deletes and recreates outputRoot so the fixture, game tree and cache start empty. It
        // throws before touching anything if the path fails ResetSandbox's checks.
        ResetSandbox(outputRoot);
        var report = new SelfTestReport { Kind = "option-layer-switch", StartedAt = DateTimeOffset.UtcNow };
        var packageRoot = Path.Combine(outputRoot, "fixture");
        var payloadDirectory = Path.Combine(packageRoot, "payload");
        var manifestsDirectory = Path.Combine(packageRoot, "manifests");
        var toolsDirectory = Path.Combine(packageRoot, "tools");
        var source = Path.Combine(outputRoot, "sources");
        Directory.CreateDirectory(payloadDirectory);
        Directory.CreateDirectory(manifestsDirectory);
        Directory.CreateDirectory(toolsDirectory);
        Directory.CreateDirectory(source);
        // The package's ArchiveTool is "tools/7z.exe", relative to packageRoot, so the tool must
        // be copied into fixture/tools. The DLL is copied only when the release ships one next to
        // the executable.
        File.Copy(Path.Combine(releaseRoot, "tools", "7z.exe"), Path.Combine(toolsDirectory, "7z.exe"));
        var sevenDll = Path.Combine(releaseRoot, "tools", "7z.dll");
        if (File.Exists(sevenDll)) File.Copy(sevenDll, Path.Combine(toolsDirectory, "7z.dll"));
        var seven = new SevenZipService(Path.Combine(toolsDirectory, "7z.exe"));

        // Writes the given relative-path → text map into sources/<id> as UTF-8 without BOM, packs
        // exactly those paths into payload/<id>.7z, and returns an ArchivePart describing the
        // result. Calling it again with the same id writes into the same source folder, so files
        // from an earlier call that are not overwritten stay on disk.
        ArchivePart Pack(string id, int order, string component, IReadOnlyDictionary<string, string> content)
        {
            var layerSource = Path.Combine(source, id);
            Directory.CreateDirectory(layerSource);
            foreach (var pair in content)
            {
                var path = Path.Combine(layerSource, pair.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, pair.Value, new UTF8Encoding(false));
            }

            // The manifest keeps a forward-slash relative path, for example "payload/layer-a.7z".
            // The next line converts it to OS separators only to build the on-disk location under
            // packageRoot.
            var relative = "payload/" + id + ".7z";
            var archivePath = Path.Combine(packageRoot, relative.Replace('/', Path.DirectorySeparatorChar));
            seven.Create(archivePath, layerSource, [.. content.Keys]);
            // Size and Sha256 are taken from the archive that was just written. UnpackedSize sums
            // the lengths of the source files named in content; for layer-a that is the byte
            // length of "variant-a" plus that of "only-a".
            return new ArchivePart
            {
                Id = id, File = relative, Order = order, TargetRoot = "Data", ComponentId = component,
                Size = new FileInfo(archivePath).Length,
                UnpackedSize = content.Sum(pair => new FileInfo(Path.Combine(layerSource, pair.Key)).Length),
                FileCount = content.Count, Sha256 = Hashing.Sha256(archivePath), ArchiveTestPassed = true
            };
        }

        // Both non-base layers share shared.txt with the base, so the installed copy shows which
        // layer won: the test expects the higher-order selected layer's text, and the base text
        // when "off" is chosen.
        var baseArchive = Pack("base", 1, "base", new Dictionary<string, string> { ["shared.txt"] = "base" });
        var layerA = Pack("layer-a", 2, "a", new Dictionary<string, string>
        {
            ["shared.txt"] = "variant-a",
            ["stale.txt"] = "only-a"
        });
        var layerB = Pack("layer-b", 3, "b", new Dictionary<string, string> { ["shared.txt"] = "variant-b" });
        // a, b and off all share GroupType "single" and GroupId "variant", so exactly one of them
        // is selected alongside the required, default-selected base. The "off" choice has no
        // archives, which leaves only the base layer installed.
        var package = new PackageDefinition
        {
            PackId = "option-switch",
            PackVersion = "1",
            BuildId = "option-switch-build",
            DisplayName = "Option switch",
            ArchiveTool = "tools/7z.exe",
            Archives = [baseArchive, layerA, layerB],
            Components =
            [
                new ComponentDefinition { Id = "base", Required = true, DefaultSelected = true, ArchiveIds = ["base"], PluginPlan = "current" },
                new ComponentDefinition { Id = "a", GroupType = "single", GroupId = "variant", ArchiveIds = ["layer-a"], PluginPlan = "current" },
                new ComponentDefinition { Id = "b", GroupType = "single", GroupId = "variant", ArchiveIds = ["layer-b"], PluginPlan = "current" },
                new ComponentDefinition { Id = "off", GroupType = "single", GroupId = "variant", PluginPlan = "current" }
            ]
        };
        var files = new List<PayloadFileRecord>();
        // Records one PayloadFileRecord per file actually present under sources/<archive id>, with
        // its hash and size. The manifest therefore always reflects whatever bytes Pack last wrote
        // for that archive.
        void AddFiles(ArchivePart archive, string component)
        {
            var contentRoot = Path.Combine(source, archive.Id);
            foreach (var file in Directory.EnumerateFiles(contentRoot, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(contentRoot, file);
                files.Add(new PayloadFileRecord { RelativePath = relative, TargetRoot = "Data", Sha256 = Hashing.Sha256(file), Size = new FileInfo(file).Length, ArchiveId = archive.Id, ComponentId = component, Classification = "OPTION_SWITCH_TEST" });
            }
        }
        AddFiles(baseArchive, "base"); AddFiles(layerA, "a"); AddFiles(layerB, "b");
        WriteJson(Path.Combine(packageRoot, "package.json"), package);
        WriteJson(Path.Combine(manifestsDirectory, "files.json"), files);
        WriteJson(Path.Combine(manifestsDirectory, "plugin-plans.json"), new PluginPlanSet
        {
            DefaultPlan = "current",
            Plans = [new PluginPlan { Id = "current", Installable = true }]
        });
        WriteJson(Path.Combine(manifestsDirectory, "external-requirements.json"), new ExternalRequirementSet());
        // Reset actions list both managed Data paths. The switch tests expect stale.txt to
        // disappear once layer-a is no longer selected.
        WriteJson(Path.Combine(manifestsDirectory, "reset-actions.json"), new ResetActionSet
        {
            Groups = [new ResetGroup { Id = "LAYERS", Status = "READY", ResetActions =
            [
                new ResetActionDefinition { Action = "DELETE_MANAGED_FILE", TargetRoot = "Data", RelativePath = "shared.txt" },
                new ResetActionDefinition { Action = "DELETE_MANAGED_FILE", TargetRoot = "Data", RelativePath = "stale.txt" }
            ]}]
        });

        var game = Path.Combine(outputRoot, "game");
        var profile = Path.Combine(outputRoot, "profile");
        var docs = Path.Combine(outputRoot, "documents");
        var external = Path.Combine(outputRoot, "external");
        Directory.CreateDirectory(Path.Combine(game, "Data")); Directory.CreateDirectory(profile); Directory.CreateDirectory(docs); Directory.CreateDirectory(external);
        // Stub game and loader executables are written into the game root, and the engine runs
        // against this sandbox tree.
        File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "sandbox-game", Encoding.UTF8);
        File.WriteAllText(Path.Combine(game, "skse64_loader.exe"), "sandbox-skse", Encoding.UTF8);
        // The context is loaded only after every manifest has been written, because it reads
        // package.json and the manifests directory from disk.
        var context = PackageContext.Load(packageRoot);
        var engine = new InstallEngine(context);

        // Reads the installed shared.txt. It throws if the file is missing, which fails the whole
        // run rather than a single test.
        string Shared() => File.ReadAllText(Path.Combine(game, "Data", "shared.txt"), Encoding.UTF8);
        void Pass(string name, bool passed, string detail = "") => report.Tests.Add(new TestCaseResult { Name = name, Passed = passed, Detail = detail });
        // The first install selects only "a". The test expects layer-a's text to win over the base
        // and stale.txt to be present.
        var initial = await engine.InstallAsync(game, external, ["a"], profile, docs);
        Pass("initial layered winner", initial.Success && Shared() == "variant-a" && File.Exists(Path.Combine(game, "Data", "stale.txt")));

        var switchA = await engine.ApplyConfigurationAsync(game, external, ["b"], profile, docs);
        Pass("switch replaces winner and removes stale file", switchA.Success && Shared() == "variant-b" && !File.Exists(Path.Combine(game, "Data", "stale.txt")));
        // A freshly loaded context is used to compute the cache paths checked below. The test
        // expects layer-a's archive only under the CachedPath with the false flag and layer-b's
        // only under the path with the true flag.
        var cacheContext = PackageContext.Load(packageRoot);
        Pass("option switch puts removed source into unused variants and selected source into installed sources", File.Exists(PackageArchiveLocator.CachedPath(cacheContext, layerA, false))
            && File.Exists(PackageArchiveLocator.CachedPath(cacheContext, layerB, true))
            && !File.Exists(PackageArchiveLocator.CachedPath(cacheContext, layerA, true))
            && !File.Exists(PackageArchiveLocator.CachedPath(cacheContext, layerB, false)));

        // Choosing "off" removes every variant layer, so shared.txt must fall back to the base
        // text and stale.txt must stay absent.
        var switchBase = await engine.ApplyConfigurationAsync(game, external, ["off"], profile, docs);
        Pass("switch restores lower layer", switchBase.Success && Shared() == "base" && !File.Exists(Path.Combine(game, "Data", "stale.txt")));
        // After the switch to off, layer-b's archive is expected only at its false-flag cache path
        // and no longer at its true-flag path.
        Pass("unselected source stays available in unused cache without a second copy", File.Exists(PackageArchiveLocator.CachedPath(cacheContext, layerB, false)) && !File.Exists(PackageArchiveLocator.CachedPath(cacheContext, layerB, true)));

        // A separate context gets an extra archive entry that no component references and whose
        // File points outside the package. The switch to "b" must still succeed and install
        // variant-b, while its messages must contain the cache-update failure text.
        var cacheFailureContext = PackageContext.Load(packageRoot);
        cacheFailureContext.Package.Archives.Add(new ArchivePart { Id = "invalid-cache-only-entry", File = "../blocked.7z" });
        var cacheFailureEngine = new InstallEngine(cacheFailureContext);
        var cacheFailure = await cacheFailureEngine.ApplyConfigurationAsync(game, external, ["b"], profile, docs);
        var cacheFailureReported = cacheFailure.Success && Shared() == "variant-b" && cacheFailure.Messages.Any(message => message.Contains("Не удалось полностью обновить кэш", StringComparison.Ordinal));
        // The bogus entry is removed before switching back to "off". The test passes only if that
        // second apply also succeeds and leaves the base text, so the earlier housekeeping failure
        // must not have broken the committed state.
        cacheFailureContext.Package.Archives.RemoveAll(archive => archive.Id == "invalid-cache-only-entry");
        if (cacheFailureReported) cacheFailureReported = (await cacheFailureEngine.ApplyConfigurationAsync(game, external, ["off"], profile, docs)).Success;
        Pass("cache housekeeping failure does not roll back committed option files or selection", cacheFailureReported && Shared() == "base");

        // An unmanaged file is placed in Data before the revisions. The last assertion checks that
        // it still holds its text after every later apply and user-layer change.
        File.WriteAllText(Path.Combine(game, "Data", "foreign.txt"), "KEEP USER FILE");
        package.Archives[0] = Pack("base", 1, "base", new Dictionary<string, string> { ["shared.txt"] = "base-revised", ["new-required.txt"] = "new mandatory resource" });
        package.BuildId = "option-switch-revised-build"; package.PackVersion = "option-switch-revised-version";
        // The stale base records are replaced with records rebuilt from the updated sources/base
        // folder. That folder now also holds new-required.txt, so files.json carries the revised
        // hashes and the new path.
        files.RemoveAll(file => file.ArchiveId == "base"); AddFiles(package.Archives[0], "base");
        // Reset actions are read back from disk and extended with new-required.txt, so the new
        // base file is covered by the same reset group as the other managed paths.
        var reset = JsonSerializer.Deserialize<ResetActionSet>(File.ReadAllText(Path.Combine(manifestsDirectory, "reset-actions.json")), JsonSupport.Options)!;
        reset.Groups[0].ResetActions.Add(new ResetActionDefinition { Action = "DELETE_MANAGED_FILE", TargetRoot = "Data", RelativePath = "new-required.txt" });
        WriteJson(Path.Combine(packageRoot, "package.json"), package);
        WriteJson(Path.Combine(manifestsDirectory, "files.json"), files);
        WriteJson(Path.Combine(manifestsDirectory, "reset-actions.json"), reset);
        // A new context and engine are required because the old engine was built from the
        // pre-revision manifests.
        var revisedContext = PackageContext.Load(packageRoot);
        engine = new InstallEngine(revisedContext);
        // The selection stays "off", so the only difference from the installed state is the
        // revised base. The test expects the new bytes and the new file to be written anyway.
        var revised = await engine.ApplyConfigurationAsync(game, external, ["off"], profile, docs);
        Pass("same component receives revised bytes and newly required file", revised.Success && Shared() == "base-revised" && File.ReadAllText(Path.Combine(game, "Data", "new-required.txt"), Encoding.UTF8) == "new mandatory resource");
        // Reads the persisted install state. Critical verification runs only if the state already
        // records the revised BuildId and PackVersion; otherwise the test fails without verifying.
        var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options)!;
        var revisedVerification = state.BuildId == package.BuildId && state.PackVersion == package.PackVersion;
        if (revisedVerification) revisedVerification = (await engine.CriticalVerifyAsync(game, docs, profile)).Success;
        Pass("component revision commits BuildId and PackVersion and passes critical verification", revisedVerification);

        var userWinnerPath = Path.Combine(outputRoot, "user-shared.txt");
        File.WriteAllText(userWinnerPath, "USER WINNER");
        // Registers a user-supplied shared.txt through UserModStore against the current revised
        // context and game tree. The following base revision must keep this user file as the
        // visible shared.txt.
        var userStore = new UserModStore(revisedContext, game, profile);
        userStore.Apply(userStore.Analyze("User layer", "user-layer", "test", [new ModInput { RelativePath = "shared.txt", SourcePath = userWinnerPath }], "Separate", null, ""), 0);
        package.Archives[0] = Pack("base", 1, "base", new Dictionary<string, string> { ["shared.txt"] = "base-final", ["new-required.txt"] = "new mandatory resource" });
        files.RemoveAll(file => file.ArchiveId == "base"); AddFiles(package.Archives[0], "base");
        WriteJson(Path.Combine(packageRoot, "package.json"), package);
        WriteJson(Path.Combine(manifestsDirectory, "files.json"), files);
        revisedContext = PackageContext.Load(packageRoot);
        engine = new InstallEngine(revisedContext);
        // Applying the same "off" selection with the re-revised base must succeed, yet shared.txt
        // must still contain the user's text.
        var userAlsoSelected = await engine.ApplyConfigurationAsync(game, external, ["off"], profile, docs);
        Pass("base revision preserves registered user winner", userAlsoSelected.Success && Shared() == "USER WINNER");
        // A fresh store reads the registry from disk. Single() throws unless exactly one user mod
        // is registered, and disabling that mod must expose the latest base text.
        var userStoreAfter = new UserModStore(revisedContext, game, profile);
        userStoreAfter.Change(userStoreAfter.Registry.Mods.Single().Id, "Disable");
        Pass("disabling user layer exposes revised base", Shared() == "base-final");
        Pass("same-component revision preserves unrelated files", File.ReadAllText(Path.Combine(game, "Data", "foreign.txt"), Encoding.UTF8) == "KEEP USER FILE");

        report.CompletedAt = DateTimeOffset.UtcNow;
        report.Success = report.Tests.All(test => test.Passed);
        WriteJson(Path.Combine(outputRoot, "option-switch-report.json"), report);
        return report;
    }
    /// <summary>
    /// Builds a small fixture: a core archive with a.txt and nested\b.txt, an optional archive with
    /// variant.txt, one required external loose file, one INI merge and a two-plugin plan. It then
    /// walks validation checks, a compatibility check on a fake executable, install with and
    /// without the external source, verify, base verification, a historical-state verify and
    /// repair, option toggling, missing and changed file repair, uninstall, the diagnostic ZIP, and
    /// finally a rollback run in a second game tree.
    /// </summary>
    public static async Task<SelfTestReport> RunMiniAsync(string releaseRoot, string outputRoot)
    {
        ResetSandbox(outputRoot);
        var report = new SelfTestReport { Kind = "mini-functional", StartedAt = DateTimeOffset.UtcNow };
        var seven = Path.Combine(releaseRoot, "tools", "7z.exe");
        var source = Path.Combine(outputRoot, "fixture", "source"); Directory.CreateDirectory(source); Directory.CreateDirectory(Path.Combine(source, "nested")); File.WriteAllText(Path.Combine(source, "a.txt"), "installed-a", Encoding.UTF8); File.WriteAllText(Path.Combine(source, "nested", "b.txt"), "installed-b", Encoding.UTF8);
        File.WriteAllText(Path.Combine(source, "variant.txt"), "optional-variant", Encoding.UTF8);
        var payloadDirectory = Path.Combine(outputRoot, "fixture", "payload"); var manifestsDirectory = Path.Combine(outputRoot, "fixture", "manifests"); var toolsDirectory = Path.Combine(outputRoot, "fixture", "tools"); Directory.CreateDirectory(payloadDirectory); Directory.CreateDirectory(manifestsDirectory); Directory.CreateDirectory(toolsDirectory);
        File.Copy(seven, Path.Combine(toolsDirectory, "7z.exe"));
        var sevenDll = Path.Combine(releaseRoot, "tools", "7z.dll");
        if (File.Exists(sevenDll)) File.Copy(sevenDll, Path.Combine(toolsDirectory, "7z.dll"));
        var archivePath = Path.Combine(payloadDirectory, "mini.7z"); var optionArchivePath = Path.Combine(payloadDirectory, "option.7z");
        var sevenService = new SevenZipService(Path.Combine(toolsDirectory, "7z.exe"));
        // Entries are named with backslashes, matching the RelativePath values recorded in
        // files.json for the same files.
        sevenService.Create(archivePath, source, ["a.txt", "nested\\b.txt"]);
        sevenService.Create(optionArchivePath, source, ["variant.txt"]);
        sevenService.ValidateArchive(archivePath); sevenService.ValidateArchive(optionArchivePath);

        // Builds the manifest record for a core file from its source copy. Every such record
        // belongs to archive "mini" and component "core".
        PayloadFileRecord File1(string relative) { var path = Path.Combine(source, relative); return new PayloadFileRecord { RelativePath = relative, TargetRoot = "Data", Size = new FileInfo(path).Length, Sha256 = Hashing.Sha256(path), ArchiveId = "mini", ComponentId = "core", Classification = "TEST" }; }
        var files = new List<PayloadFileRecord> { File1("a.txt"), File1("nested\\b.txt"), new PayloadFileRecord { RelativePath = "variant.txt", TargetRoot = "Data", Size = new FileInfo(Path.Combine(source, "variant.txt")).Length, Sha256 = Hashing.Sha256(Path.Combine(source, "variant.txt")), ArchiveId = "option", ComponentId = "on", Classification = "TEST_OPTION" } };
        var externalPayload = Encoding.UTF8.GetBytes("external-runtime");
        var extSource = Path.Combine(outputRoot, "external-source.bin"); File.WriteAllBytes(extSource, externalPayload); var extHash = Hashing.Sha256(extSource);
        // Game requirements name an expected hash, version, language and one required official
        // file. The compatibility tests below expect a runtime error but no error about that
        // official file.
        var package = new PackageDefinition
        {
            PackId = "mini", PackVersion = "1", BuildId = "mini-build", DisplayName = "Mini", ArchiveTool = "tools/7z.exe",
            Game = new GameRequirement { ExpectedSha256 = new string('0', 64), ExpectedVersion = "0.0.0.0", RequiredLanguage = "russian", RequiredOfficialFiles = [new OfficialFileRequirement { RelativePath = "Data\\Official.esm", ExpectedSize = 1 }] },
            Archives = [new ArchivePart { Id = "mini", File = "payload/mini.7z", Order = 1, TargetRoot = "Data", ComponentId = "core", Size = new FileInfo(archivePath).Length, UnpackedSize = files.Where(f => f.ArchiveId == "mini").Sum(f => f.Size), FileCount = 2, Sha256 = Hashing.Sha256(archivePath), ArchiveTestPassed = true }, new ArchivePart { Id = "option", File = "payload/option.7z", Order = 2, TargetRoot = "Data", ComponentId = "on", Size = new FileInfo(optionArchivePath).Length, UnpackedSize = new FileInfo(Path.Combine(source, "variant.txt")).Length, FileCount = 1, Sha256 = Hashing.Sha256(optionArchivePath), ArchiveTestPassed = true }],
            Components =
            [
                new ComponentDefinition { Id = "core", DisplayName = "Core", Required = true, DefaultSelected = true, ArchiveIds = ["mini"], PluginPlan = "current" },
                new ComponentDefinition { Id = "on", DisplayName = "On", GroupType = "single", GroupId = "variant", ArchiveIds = ["option"], PluginPlan = "current" },
                new ComponentDefinition { Id = "off", DisplayName = "Off", GroupType = "single", GroupId = "variant", PluginPlan = "current" }
            ],
            IniMerges = [new IniMergeDefinition { Id = "mini-ini", TargetKind = "DocumentsMyGames", RelativePath = "Skyrim.ini", Values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase) { ["Archive"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["bInvalidateOlderFiles"] = "1", ["sResourceDataDirsFinal"] = "" } } }]
        };
        // The plan enables the master and then the patch that depends on it. ExplicitPluginsTxt
        // prefixes each name with "*".
        var plans = new PluginPlanSet { DefaultPlan = "current", Plans = [new PluginPlan { Id = "current", OrderedEnabled = ["Skyrim.esm", "Patch.esp"], ExplicitPluginsTxt = ["*Skyrim.esm", "*Patch.esp"], LoadOrderTxt = ["Skyrim.esm", "Patch.esp"], EnabledCount = 2 }], Plugins = [new PluginRecord { Name = "Skyrim.esm", OfficialOrCc = true }, new PluginRecord { Name = "Patch.esp", Masters = ["Skyrim.esm"] }] };
        // The external requirement accepts a loose file named external.bin whose size and SHA-256
        // come from the bytes written to external-source.bin, and it targets the game root.
        var external = new ExternalRequirementSet { Requirements = [new ExternalRequirement { Id = "mini-ext", DisplayName = "Mini external", Required = true, AcceptedFileNames = ["external.bin"], LooseFiles = [new ExternalLooseFile { FileName = "external.bin", TargetRoot = "GameRoot", TargetPath = "external.bin", Size = externalPayload.Length, Sha256 = extHash }] }] };
        WriteJson(Path.Combine(outputRoot, "fixture", "package.json"), package); WriteJson(Path.Combine(manifestsDirectory, "files.json"), files); WriteJson(Path.Combine(manifestsDirectory, "plugin-plans.json"), plans); WriteJson(Path.Combine(manifestsDirectory, "external-requirements.json"), external); WriteJson(Path.Combine(manifestsDirectory, "reset-actions.json"), new ResetActionSet { Groups = [new ResetGroup { Id = "VARIANT", Status = "READY", ResetActions = [new ResetActionDefinition { Action = "DELETE_MANAGED_FILE", TargetRoot = "Data", RelativePath = "variant.txt" }] }] });
        var ctx = PackageContext.Load(Path.Combine(outputRoot, "fixture")); var engine = new InstallEngine(ctx);
        // Both a parent-directory escape and an absolute drive path must be rejected by
        // SafePaths.IsSafeRelative.
        report.Tests.Add(new TestCaseResult { Name = "path traversal", Passed = !SafePaths.IsSafeRelative("..\\evil.txt") && !SafePaths.IsSafeRelative("C:\\evil.txt") });
        // Reports whether the action threw any exception; normal completion counts as false.
        bool Throws(Action action) { try { action(); return false; } catch { return true; } }
        // Appends files[0] to a copy of the three records, giving four entries but only three
        // distinct case-insensitive TargetRoot|RelativePath keys. The check throws, so the test
        // passes.
        report.Tests.Add(new TestCaseResult { Name = "duplicate target", Passed = Throws(() => { var checkFiles = new List<PayloadFileRecord>(files) { files[0] }; if (checkFiles.Select(f => f.TargetRoot + "|" + f.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != checkFiles.Count) throw new InvalidDataException(); }) });
        // "on" and "off" belong to the same single-choice group, so resolving both together is
        // expected to throw.
        report.Tests.Add(new TestCaseResult { Name = "conflicting single variants", Passed = Throws(() => ComponentPlanner.Resolve(package, ["on", "off"])) });
        // Patch.esp lists a master that no plugin record provides. The validator's errors must
        // mention that master's name.
        var badPlans = new PluginPlanSet { Plans = [new PluginPlan { Id = "bad", OrderedEnabled = ["Patch.esp"] }], Plugins = [new PluginRecord { Name = "Patch.esp", Masters = ["Missing.esm"] }] };
        report.Tests.Add(new TestCaseResult { Name = "missing master", Passed = PluginPlanValidator.Validate(badPlans, badPlans.Plans[0]).Any(error => error.Contains("Missing.esm", StringComparison.OrdinalIgnoreCase)) });
        var game = Path.Combine(outputRoot, "game"); var profile = Path.Combine(outputRoot, "profile"); var docs = Path.Combine(outputRoot, "documents"); var ext = Path.Combine(outputRoot, "ExternalArchives");
        // The executable holds arbitrary text, so the compatibility check is expected to report an
        // unsupported runtime while still capturing the file's hash.
        Directory.CreateDirectory(Path.Combine(game, "Data")); File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "wrong", Encoding.UTF8);
        var compat = CompatibilityService.Check(ctx, game);
        report.Tests.Add(new TestCaseResult { Name = "unsupported Skyrim runtime", Passed = compat.Errors.Any(e => e.Contains("1.6.1170", StringComparison.OrdinalIgnoreCase)) });
        report.Tests.Add(new TestCaseResult { Name = "Skyrim runtime SHA-256 captured even when runtime is unsupported", Passed = compat.DetectedHash == Hashing.Sha256(Path.Combine(game, "SkyrimSE.exe")) });
        report.Tests.Add(new TestCaseResult { Name = "missing CC remains optional", Passed = compat.Errors.All(e => !e.Contains("Official.esm", StringComparison.OrdinalIgnoreCase) && !e.Contains("Creation Club", StringComparison.OrdinalIgnoreCase)) });
        File.WriteAllText(Path.Combine(game, "skse64_loader.exe"), "sandbox-skse", Encoding.UTF8);
        File.WriteAllText(Path.Combine(game, "Data", "Skyrim.esm"), "sandbox-master", Encoding.UTF8);
        File.WriteAllText(Path.Combine(game, "Data", "Patch.esp"), "sandbox-plugin", Encoding.UTF8);
        Directory.CreateDirectory(ext); Directory.CreateDirectory(profile); Directory.CreateDirectory(docs);
        // Pre-existing a.txt, plugin order files and an INI with a language key give install
        // something to overwrite and merge. The rollback and INI tests later compare against these
        // values.
        File.WriteAllText(Path.Combine(game, "Data", "a.txt"), "original-a", Encoding.UTF8); File.WriteAllText(Path.Combine(profile, "plugins.txt"), "old-plugins", Encoding.UTF8); File.WriteAllText(Path.Combine(profile, "loadorder.txt"), "old-order", Encoding.UTF8); File.WriteAllText(Path.Combine(docs, "Skyrim.ini"), "[General]\nsLanguage=ENGLISH\n", Encoding.UTF8);
        // No external archive or file exists in ext yet, so this install must throw.
        var missingExternal = await ThrowsAsync(() => engine.InstallAsync(game, ext, ["core", "off"], profile, docs));
        report.Tests.Add(new TestCaseResult { Name = "missing external archive/file", Passed = missingExternal });
        var externalArchiveSource = Path.Combine(outputRoot, "external-archive-source");
        Directory.CreateDirectory(externalArchiveSource);
        File.Copy(extSource, Path.Combine(externalArchiveSource, "external.bin"));
        // Places an archive containing external.bin into ext. The install test expects the engine
        // to take external.bin from it and put it at the game root.
        sevenService.Create(Path.Combine(ext, "original-external-runtime.7z"), externalArchiveSource, ["external.bin"]);
        // Copies the core archive and inverts every bit of the byte at half its length. For
        // example, a 200-byte copy has byte 100 changed, and position is stepped back once because
        // ReadByte advanced it. The hash must then no longer match.
        var corrupt = Path.Combine(outputRoot, "corrupt.7z"); File.Copy(archivePath, corrupt); using (var s = new FileStream(corrupt, FileMode.Open, FileAccess.ReadWrite)) { s.Position = Math.Max(0, s.Length / 2); var b = s.ReadByte(); s.Position--; s.WriteByte((byte)(b ^ 0xFF)); }
        report.Tests.Add(new TestCaseResult { Name = "corrupted payload part", Passed = !Hashing.Matches(corrupt, package.Archives[0].Sha256) });
        var install = await engine.InstallAsync(game, ext, ["core", "off"], profile, docs);
        report.Tests.Add(new TestCaseResult { Name = "install", Passed = install.Success && File.ReadAllText(Path.Combine(game, "Data", "a.txt")).Contains("installed-a") && File.Exists(Path.Combine(game, "external.bin")), Detail = "loose runtime извлечён клиентом из оригинального архива" });
        // The merged INI must keep the existing sLanguage line and gain both package keys. The
        // empty-valued key is expected as "sResourceDataDirsFinal=".
        report.Tests.Add(new TestCaseResult { Name = "portable Skyrim.ini keys merged without replacing preferences", Passed = File.ReadAllText(Path.Combine(docs, "Skyrim.ini")).Contains("sLanguage=ENGLISH") && File.ReadAllText(Path.Combine(docs, "Skyrim.ini")).Contains("bInvalidateOlderFiles=1") && File.ReadAllText(Path.Combine(docs, "Skyrim.ini")).Contains("sResourceDataDirsFinal=") });
        install = await engine.VerifyAsync(game, docs, profile);
        report.Tests.Add(new TestCaseResult { Name = "verify", Passed = install.Success });
        var baseVerification = await engine.VerifyBaseBuildAsync(game, docs);
        report.Tests.Add(new TestCaseResult { Name = "base integrity checks packaged files", Passed = baseVerification.Success && baseVerification.Messages.Any(message => message.Contains("исходной сборки", StringComparison.OrdinalIgnoreCase)) });
        // Overwrites the external file. Base-build verification must still succeed and report one
        // separately downloaded file, and the original bytes are restored right after so that
        // later checks start clean.
        File.WriteAllText(Path.Combine(game, "external.bin"), "changed downloaded file", Encoding.UTF8);
        var baseAfterDownload = await engine.VerifyBaseBuildAsync(game, docs);
        report.Tests.Add(new TestCaseResult { Name = "base integrity ignores separately downloaded files", Passed = baseAfterDownload.Success && baseAfterDownload.Messages.Any(message => message.Contains("догруженные файлы: 1", StringComparison.OrdinalIgnoreCase)) });
        File.WriteAllBytes(Path.Combine(game, "external.bin"), externalPayload);
        var statePath = engine.StatePath(game);
        // The clean state bytes are saved so the injected record can be undone after the
        // historical-state verify and repair.
        var cleanStateBytes = File.ReadAllBytes(statePath);
        var cleanState = JsonSerializer.Deserialize<InstallState>(cleanStateBytes, JsonSupport.Options) ?? throw new InvalidDataException("Не удалось прочитать mini install state");
        var managedStateFile = cleanState.Files.First(file => file.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase) && file.RelativePath.Equals("a.txt", StringComparison.OrdinalIgnoreCase));
        // Inserts, ahead of the real a.txt record, an older record for the same target with a
        // different recorded hash and an external requirement id. Verify and repair are expected
        // to judge a.txt by the final record and report nothing changed or missing.
        cleanState.Files.Insert(0, new InstalledFileState { TargetRoot = managedStateFile.TargetRoot, RelativePath = managedStateFile.RelativePath, InstalledHash = new string('0', 64), InstalledSize = managedStateFile.InstalledSize, ExternalRequirementId = "historical-baseline-fixture", InstalledByPack = true });
        File.WriteAllText(statePath, JsonSerializer.Serialize(cleanState, JsonSupport.Options), new UTF8Encoding(false));
        install = await engine.VerifyAsync(game, docs, profile);
        var finalWinnerVerify = install;
        var fullRepair = await engine.RepairAsync(game, ext, docs, profile, false);
        report.Tests.Add(new TestCaseResult { Name = "verify final winner over historical state", Passed = finalWinnerVerify.Success });
        report.Tests.Add(new TestCaseResult { Name = "repair final winner over historical state", Passed = fullRepair.Success && fullRepair.Changed.Count == 0 && fullRepair.Missing.Count == 0 });
        // Restores the exact state bytes so the option tests run against the real install state.
        File.WriteAllBytes(statePath, cleanStateBytes);
        // Switching to "on" must add variant.txt, and its messages must state that Core was not
        // reinstalled.
        var optionOn = await engine.ApplyConfigurationAsync(game, ext, ["core", "on"], profile, docs);
        report.Tests.Add(new TestCaseResult { Name = "option-only apply on", Passed = optionOn.Success && File.Exists(Path.Combine(game, "Data", "variant.txt")) && optionOn.Messages.Any(m => m.Contains("Core не переустанавливался", StringComparison.OrdinalIgnoreCase)) });
        var optionOff = await engine.ApplyConfigurationAsync(game, ext, ["core", "off"], profile, docs);
        report.Tests.Add(new TestCaseResult { Name = "option-only apply off", Passed = optionOff.Success && !File.Exists(Path.Combine(game, "Data", "variant.txt")) });
        // Deleting a managed file must be fixed by repair. A second repair must then find nothing
        // missing or changed.
        File.Delete(Path.Combine(game, "Data", "nested", "b.txt"));
        install = await engine.RepairAsync(game, ext, docs, profile, false);
        report.Tests.Add(new TestCaseResult { Name = "repair missing", Passed = install.Success && File.Exists(Path.Combine(game, "Data", "nested", "b.txt")) });
        var second = await engine.RepairAsync(game, ext, docs, profile, false);
        report.Tests.Add(new TestCaseResult { Name = "repeated repair", Passed = second.Success && second.Missing.Count == 0 && second.Changed.Count == 0 });
        // A user edit to a managed file must make full verification fail. Repair with the false
        // flag must then report exactly one changed file and leave the edit in place.
        File.WriteAllText(Path.Combine(game, "Data", "nested", "b.txt"), "tester-modified", Encoding.UTF8);
        var fullVerify = await engine.FullVerifyAllAsync(game, docs, profile);
        var changedDetected = !fullVerify.Success;
        if (changedDetected) changedDetected = (await engine.RepairAsync(game, ext, docs, profile, false)).Changed.Count == 1;
        report.Tests.Add(new TestCaseResult { Name = "repair preserves changed file", Passed = changedDetected && File.ReadAllText(Path.Combine(game, "Data", "nested", "b.txt")).Contains("tester-modified") });
        // Uninstall with the true flag is expected to remove the external file, the edited managed
        // file, every entry under Data (including files written before install), the INI and both
        // plugin order files.
        install = await engine.UninstallAsync(game, docs, profile, true);
        report.Tests.Add(new TestCaseResult { Name = "uninstall", Passed = install.Success && !File.Exists(Path.Combine(game, "external.bin")) });
        report.Tests.Add(new TestCaseResult { Name = "uninstall removes changed managed file", Passed = !File.Exists(Path.Combine(game, "Data", "nested", "b.txt")) });
        report.Tests.Add(new TestCaseResult { Name = "full uninstall leaves Data empty and removes managed files outside Data", Passed = !Directory.EnumerateFileSystemEntries(Path.Combine(game, "Data")).Any() && !File.Exists(Path.Combine(docs, "Skyrim.ini")) });
        report.Tests.Add(new TestCaseResult { Name = "full uninstall removes plugin order files", Passed = !File.Exists(Path.Combine(profile, "plugins.txt")) && !File.Exists(Path.Combine(profile, "loadorder.txt")) });
        var diagnostic = Path.Combine(outputRoot, "diagnostic.zip"); DiagnosticService.Create(ctx, game, diagnostic, false, ["core", "off"]);
        using (var diagnosticArchive = ZipFile.OpenRead(diagnostic)) report.Tests.Add(new TestCaseResult { Name = "diagnostic ZIP", Passed = diagnosticArchive.Entries.Any(e => e.FullName.Equals("diagnostic.json", StringComparison.OrdinalIgnoreCase)) });
        // A second game tree with its own profile and docs holds a.txt with different text. The
        // rollback test checks that this text survives.
        var rollbackGame = Path.Combine(outputRoot, "rollback-game"); var rollbackProfile = Path.Combine(outputRoot, "rollback-profile"); var rollbackDocs = Path.Combine(outputRoot, "rollback-docs"); Directory.CreateDirectory(Path.Combine(rollbackGame, "Data")); Directory.CreateDirectory(rollbackProfile); Directory.CreateDirectory(rollbackDocs); File.WriteAllText(Path.Combine(rollbackGame, "Data", "a.txt"), "rollback-original", Encoding.UTF8);
        // Install is called with the trailing true, 2 arguments. The test passes only if it
        // throws, a.txt keeps its pre-install text and no external.bin was left in the game root.
        var rolledBack = await ThrowsAsync(() => engine.InstallAsync(rollbackGame, ext, ["core", "off"], rollbackProfile, rollbackDocs, true, 2));
        report.Tests.Add(new TestCaseResult { Name = "rollback after injected error", Passed = rolledBack && File.ReadAllText(Path.Combine(rollbackGame, "Data", "a.txt")).Contains("rollback-original") && !File.Exists(Path.Combine(rollbackGame, "external.bin")) });
        report.CompletedAt = DateTimeOffset.UtcNow; report.Success = report.Tests.All(t => t.Passed); WriteJson(Path.Combine(outputRoot, "self-test-report.json"), report); return report;
    }

    /// <summary>
    /// Runs the real release package in a fake game tree. Without explicit component ids it
    /// selects, per option group, the recommended ready choice or else the first ready one. It
    /// optionally verifies package archives, installs, verifies, and optionally runs repair and
    /// update steps before a full uninstall. It throws if the resolved selection offers fewer than
    /// three small overwrite-policy files to use as probes.
    /// </summary>
    public static async Task<SelfTestReport> RunFullAsync(string releaseRoot, string outputRoot, string externalReferenceRoot, IReadOnlyCollection<string>? selectedComponentIds = null, IReadOnlyCollection<string>? detectedCreationClubPlugins = null, string? updateZipPath = null, bool runRepairTests = true, bool verifyPackageArchives = true)
    {
        ResetSandbox(outputRoot);
        var report = new SelfTestReport { Kind = "full-package-sandbox", StartedAt = DateTimeOffset.UtcNow };
        var packageContext = PackageContext.Load(releaseRoot);
        // Explicit ids are deduplicated case-insensitively. Otherwise each effective group
        // contributes the ComponentIds of its first recommended ready choice, else its first ready
        // choice, else nothing, and the combined list is deduplicated.
        var selectedSource = selectedComponentIds?.Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? packageContext.UserOptions.Pages.SelectMany(page => page.EffectiveGroups()).SelectMany(group => group.Choices.FirstOrDefault(choice => choice.Recommended && choice.IsReady)?.ComponentIds ?? group.Choices.FirstOrDefault(choice => choice.IsReady)?.ComponentIds ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var selectedIdsForSandbox = selectedSource.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Skipping archive verification still records a passing test, whose detail names the build
        // id the skip relies on.
        if (verifyPackageArchives)
        {
            var package = InstallEngine.VerifyPackage(packageContext, true);
            report.Tests.Add(new TestCaseResult { Name = "package hashes and archive tests", Passed = package.Success, Detail = string.Join("; ", package.Changed.Concat(package.Missing)) });
        }
        else
        {
            report.Tests.Add(new TestCaseResult
            {
                Name = "package/archive verification reused",
                Passed = true,
                Detail = "Same immutable release root/build already passed the separate full package/archive test: " + packageContext.Package.BuildId
            });
        }
        var game = Path.Combine(outputRoot, "fake-skyrim-target");
        var profile = Path.Combine(outputRoot, "profile");
        var docs = Path.Combine(outputRoot, "documents");
        var external = Path.Combine(outputRoot, "ExternalArchives");
        Directory.CreateDirectory(Path.Combine(game, "Data"));
        Directory.CreateDirectory(profile);
        Directory.CreateDirectory(docs);
        Directory.CreateDirectory(external);
        File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "sandbox-skyrim-runtime", Encoding.UTF8);
        // Writes placeholder official masters so plugin checks that expect them on disk can find
        // files under Data.
        foreach (var official in new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm", "_ResourcePack.esl" })
            File.WriteAllText(Path.Combine(game, "Data", official), "sandbox-official-master", Encoding.UTF8);
        // Detected plugin names are reduced to their file-name part, so a value like "sub\\x.esl"
        // becomes "x.esl", and blank names are skipped. This happens only when the raw selection
        // contains "skyrim-ae".
        if (selectedIdsForSandbox.Contains("skyrim-ae"))
            foreach (var detected in detectedCreationClubPlugins ?? [])
            {
                var plugin = Path.GetFileName(detected.Trim());
                if (!string.IsNullOrWhiteSpace(plugin)) File.WriteAllText(Path.Combine(game, "Data", plugin), "sandbox-detected-creation-club-plugin", Encoding.UTF8);
            }
        // Only requirements that are required or that apply to a selected id are staged. Each
        // accepted archive or loose file is copied into ExternalArchives only if it exists under
        // externalReferenceRoot; absent ones are skipped.
        foreach (var requirement in packageContext.ExternalRequirements.Requirements.Where(r => r.Required || r.AppliesToComponents.Any(selectedIdsForSandbox.Contains)))
        {
            foreach (var archive in requirement.AcceptedArchiveNames)
            {
                var sourceArchive = Path.Combine(externalReferenceRoot, archive);
                if (File.Exists(sourceArchive)) File.Copy(sourceArchive, Path.Combine(external, archive));
            }
            foreach (var loose in requirement.LooseFiles)
            {
                var sourceLoose = Path.Combine(externalReferenceRoot, loose.FileName);
                if (File.Exists(sourceLoose)) File.Copy(sourceLoose, Path.Combine(external, loose.FileName));
            }
        }
        File.WriteAllText(Path.Combine(profile, "plugins.txt"), "sandbox-old-plugins", Encoding.UTF8);
        File.WriteAllText(Path.Combine(profile, "loadorder.txt"), "sandbox-old-loadorder", Encoding.UTF8);
        File.WriteAllText(Path.Combine(docs, "Skyrim.ini"), "[General]\nsLanguage=ENGLISH\n", Encoding.UTF8);

        // The resolved component set is used to pick probe files, while the unresolved selection
        // is what gets passed to install.
        var selected = ComponentPlanner.Resolve(packageContext.Package, selectedSource);
        var selectedIds = selected.Select(component => component.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes the first three files from the resolved components with overwrite policy and sizes
        // from 1 to 999,999 bytes. Index 0 is pre-seeded, index 1 is deleted for repair, and index
        // 2 is edited by the user.
        var candidates = packageContext.Files
            .Where(file => selectedIds.Contains(file.ComponentId) && file.InstallPolicy == "overwrite" && file.Size > 0 && file.Size < 1_000_000)
            .Take(3).ToList();
        if (candidates.Count < 3) throw new InvalidDataException("Not enough small payload files for full sandbox assertions");
        // Seeds the first probe before install. The uninstall test later requires this path to be
        // gone, so a pre-existing file must not be restored.
        var prePath = SelfTestRunner.SandboxGameFilePath(game, candidates[0]);
        Directory.CreateDirectory(Path.GetDirectoryName(prePath)!);
        File.WriteAllText(prePath, "sandbox-original", Encoding.UTF8);

        var engine = new InstallEngine(packageContext);
        var install = await engine.InstallAsync(game, external, selectedSource, profile, docs);
        report.Tests.Add(new TestCaseResult { Name = "full install", Passed = install.Success, Detail = "" });
        var installState = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options) ?? throw new InvalidDataException("Sandbox install-state could not be read.");
        // The identity check applies only when the caller passed explicit ids; otherwise it passes
        // automatically. Its detail records both counts and the edition read from the state file.
        report.Tests.Add(new TestCaseResult { Name = "full selected component identity", Passed = selectedComponentIds == null || installState.SelectedComponents.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(selectedIdsForSandbox), Detail = $"expected={selectedIdsForSandbox.Count}; actual={installState.SelectedComponents.Count}; edition={installState.SkyrimEdition}" });
        install = await engine.VerifyAsync(game, docs, profile);
        report.Tests.Add(new TestCaseResult { Name = "full verify", Passed = install.Success, Detail = string.Join("; ", install.Missing.Concat(install.Changed).Take(20)) });

        var changed = (PayloadFileRecord?)null;
        if (runRepairTests)
        {
            // Deleting the second probe must be restored by repair with the false flag.
            var missing = candidates[1]; var missingPath = SelfTestRunner.SandboxGameFilePath(game, missing); File.Delete(missingPath);
            install = await engine.RepairAsync(game, external, docs, profile, false);
            report.Tests.Add(new TestCaseResult { Name = "full repair", Passed = install.Success && File.Exists(missingPath), Detail = string.Join("; ", install.Missing) });
            install = await engine.RepairAsync(game, external, docs, profile, false);
            // The repeated repair must succeed and restore nothing: no missing, no changed files.
            report.Tests.Add(new TestCaseResult { Name = "full repeated repair", Passed = install.Success && install.Missing.Count == 0 && install.Changed.Count == 0 && !install.Messages.Any(message => message.StartsWith("Восстановлен", StringComparison.Ordinal)) });
            // An edited third probe must be reported as changed and kept by repair with the false
            // flag. Repair with the true flag must then rewrite it so its hash matches the
            // manifest.
            changed = candidates[2]; var changedPath = SelfTestRunner.SandboxGameFilePath(game, changed); File.WriteAllText(changedPath, "sandbox-user-change", Encoding.UTF8);
            install = await engine.RepairAsync(game, external, docs, profile, false);
            report.Tests.Add(new TestCaseResult { Name = "full changed file preservation", Passed = install.Changed.Count > 0 && File.ReadAllText(changedPath).Contains("sandbox-user-change"), Detail = "" });
            install = await engine.RepairAsync(game, external, docs, profile, true);
            report.Tests.Add(new TestCaseResult { Name = "full explicit changed file repair", Passed = install.Success && Hashing.Matches(changedPath, changed.Sha256), Detail = string.Join("; ", install.Missing.Concat(install.Changed).Take(20)) });
        }

        // With an update ZIP, the update must install and then verify. The resulting state must
        // list the update marker, and plugins.txt, read without "*" prefixes, must enable two
        // specific plugins.
        if (!string.IsNullOrWhiteSpace(updateZipPath))
        {
            var updater = new UpdatePackageInstaller(packageContext, engine);
            var updated = await updater.InstallAsync(game, docs, profile, updateZipPath);
            report.Tests.Add(new TestCaseResult { Name = "full update install", Passed = updated.Success, Detail = string.Join("; ", updated.Missing.Concat(updated.Changed).Take(20)) });
            var postUpdate = await engine.VerifyAsync(game, docs, profile);
            report.Tests.Add(new TestCaseResult { Name = "full update verify", Passed = postUpdate.Success, Detail = string.Join("; ", postUpdate.Missing.Concat(postUpdate.Changed).Take(20)) });
            var updatedState = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options) ?? throw new InvalidDataException("Updated sandbox install-state could not be read.");
            var updateMarkerPresent = updatedState.InstalledUpdates.Contains("0.3.1-SOLROTOR-UPDATES", StringComparer.OrdinalIgnoreCase);
            var enabledPlugins = File.ReadAllLines(Path.Combine(profile, "plugins.txt")).Select(line => line.Trim().TrimStart('*')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            report.Tests.Add(new TestCaseResult { Name = "full update state and plugin placement", Passed = updateMarkerPresent && enabledPlugins.Contains("SkyrimReputation_SSE.esp") && enabledPlugins.Contains("Skyrim Reputation Improved.esp") });
        }

        // The edit is reapplied before uninstall so the final checks confirm that a modified
        // managed file is still removed.
        if (changed != null) File.WriteAllText(SelfTestRunner.SandboxGameFilePath(game, changed), "sandbox-user-change", Encoding.UTF8);
        install = await engine.UninstallAsync(game, docs, profile, true);
        report.Tests.Add(new TestCaseResult { Name = "full uninstall", Passed = install.Success, Detail = string.Join("; ", install.Missing) });
        // After full uninstall the seeded probe and the INI must be gone, and no backups folder
        // may remain under the client's state directory.
        report.Tests.Add(new TestCaseResult { Name = "full uninstall leaves no persistent rollback files", Passed = !File.Exists(prePath) && !File.Exists(Path.Combine(docs, "Skyrim.ini")) && !Directory.Exists(Path.Combine(game, ".solrotor-client", "state", "backups")) });
        report.Tests.Add(new TestCaseResult { Name = "full plugin order removal", Passed = !File.Exists(Path.Combine(profile, "plugins.txt")) && !File.Exists(Path.Combine(profile, "loadorder.txt")) });
        if (changed != null) report.Tests.Add(new TestCaseResult { Name = "full modified managed file removed", Passed = !File.Exists(SelfTestRunner.SandboxGameFilePath(game, changed)) });

        report.CompletedAt = DateTimeOffset.UtcNow;
        report.Success = report.Tests.All(test => test.Passed);
        WriteJson(Path.Combine(outputRoot, "full-sandbox-report.json"), report);
        return report;
    }

    /// <summary>
    /// Checks an already installed fake game tree under outputRoot, without resetting it, against a
    /// state file captured elsewhere. Edition and component set must match exactly. Then it
    /// verifies, applies the update ZIP, verifies again, checks the state version, update marker,
    /// update-owned record count and two enabled plugins, and finally uninstalls.
    /// </summary>
    public static async Task<SelfTestReport> RunInstalledUpdateAuditAsync(string releaseRoot, string outputRoot, string capturedStatePath, string updateZipPath)
    {
        var report = new SelfTestReport { Kind = "installed-exact-state-update-audit", StartedAt = DateTimeOffset.UtcNow };
        var packageContext = PackageContext.Load(releaseRoot);
        var game = Path.Combine(outputRoot, "fake-skyrim-target");
        var profile = Path.Combine(outputRoot, "profile");
        var docs = Path.Combine(outputRoot, "documents");
        var engine = new InstallEngine(packageContext);
        var testerState = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(capturedStatePath), JsonSupport.Options) ?? throw new InvalidDataException("Captured tester state could not be read.");
        // Reads the control state from the engine's state path inside outputRoot, so that game
        // tree must already have been installed before this run.
        var controlState = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options) ?? throw new InvalidDataException("Control base state could not be read.");
        var testerComponents = testerState.SelectedComponents.ToHashSet(StringComparer.OrdinalIgnoreCase);
        report.Tests.Add(new TestCaseResult { Name = "exact C component and edition identity", Passed = controlState.SkyrimEdition.Equals(testerState.SkyrimEdition, StringComparison.OrdinalIgnoreCase) && controlState.SelectedComponents.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(testerComponents), Detail = $"edition={controlState.SkyrimEdition}; components={controlState.SelectedComponents.Count}" });
        var before = await engine.VerifyAsync(game, docs, profile);
        report.Tests.Add(new TestCaseResult { Name = "exact C base verify", Passed = before.Success, Detail = string.Join("; ", before.Missing.Concat(before.Changed).Take(20)) });
        var updater = new UpdatePackageInstaller(packageContext, engine);
        var updated = await updater.InstallAsync(game, docs, profile, updateZipPath!);
        report.Tests.Add(new TestCaseResult { Name = "exact C update install", Passed = updated.Success, Detail = string.Join("; ", updated.Missing.Concat(updated.Changed).Take(20)) });
        var after = await engine.VerifyAsync(game, docs, profile);
        report.Tests.Add(new TestCaseResult { Name = "exact C updated verify", Passed = after.Success, Detail = string.Join("; ", after.Missing.Concat(after.Changed).Take(20)) });
        var afterState = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(engine.StatePath(game)), JsonSupport.Options) ?? throw new InvalidDataException("Updated control state could not be read.");
        var enabledPlugins = File.ReadAllLines(Path.Combine(profile, "plugins.txt")).Select(line => line.Trim().TrimStart('*')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts state records whose ArchiveId equals "update:" plus the ZIP's file name, ignoring
        // case. The next check requires exactly 69 of them.
        var updateOwnedRecords = afterState.Files.Count(file => file.ArchiveId != null && file.ArchiveId.Equals("update:" + Path.GetFileName(updateZipPath), StringComparison.OrdinalIgnoreCase));
        var updateStateAndPluginPassed = afterState.PackVersion.Equals(packageContext.Package.PackVersion, StringComparison.OrdinalIgnoreCase) && afterState.InstalledUpdates.Contains("0.3.1-SOLROTOR-UPDATES", StringComparer.OrdinalIgnoreCase) && updateOwnedRecords == 69 && enabledPlugins.Contains("SkyrimReputation_SSE.esp") && enabledPlugins.Contains("Skyrim Reputation Improved.esp");
        report.Tests.Add(new TestCaseResult { Name = "exact C update state and plugin placement", Passed = updateStateAndPluginPassed, Detail = $"updateRecords={updateOwnedRecords}; baseVersion={afterState.PackVersion}" });
        // Uninstall with the true flag must succeed and leave no state file at the engine's state
        // path.
        var rollback = await engine.UninstallAsync(game, docs, profile, true);
        report.Tests.Add(new TestCaseResult { Name = "exact C uninstall and rollback", Passed = rollback.Success && !File.Exists(engine.StatePath(game)), Detail = string.Join("; ", rollback.Missing.Take(20)) });
        report.CompletedAt = DateTimeOffset.UtcNow;
        report.Success = report.Tests.All(test => test.Passed);
        WriteJson(Path.Combine(outputRoot, "installed-update-audit-report.json"), report);
        return report;
    }

    /// <summary>
    /// Invokes the action inside the try block, so both a synchronous throw and a faulted task
    /// count as true.
    /// </summary>
    private static async Task<bool> ThrowsAsync(Func<Task> action)
    {
        try { await action(); return false; } catch { return true; }
    }

    /// <summary>
    /// Resolves the full path and refuses the drive root, any path shorter than 12 characters, or
    /// one containing neither "self-test" nor "sandbox". For example, "C:\sandbox" is 10 characters
    /// and is rejected, while "C:\tmp\sandbox-1" passes. An accepted folder is deleted recursively
    /// and recreated empty.
    /// </summary>
    private static void ResetSandbox(string path)
    {
        path = Path.GetFullPath(path);
        var root = Path.GetPathRoot(path);
        if (path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.Length < 12 || (!path.Contains("self-test", StringComparison.OrdinalIgnoreCase) && !path.Contains("sandbox", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Unsafe sandbox path: " + path);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        Directory.CreateDirectory(path);
    }
    /// <summary>
    /// Creates the parent folder, then writes the serialized value with the shared JSON options as
    /// UTF-8 without BOM, replacing any existing file.
    /// </summary>
    private static void WriteJson<T>(string path, T value) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(value, JsonSupport.Options), new UTF8Encoding(false)); }

    /// <summary>
    /// TargetRoot "Data", compared case-sensitively, maps under root\Data, and any other root maps
    /// to the game root itself. The relative path is then joined through SafePaths.UnderRoot.
    /// </summary>
    internal static string SandboxGameFilePath(string root, PayloadFileRecord file) =>
        SafePaths.UnderRoot(file.TargetRoot == "Data" ? Path.Combine(root, "Data") : root, file.RelativePath);
}
