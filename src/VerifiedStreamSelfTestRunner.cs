/*
 * Runs an end-to-end self-test of verified streamed archive import inside a new folder. It writes
 * a small payload and a SHA-256 manifest, packs them with 7-Zip, then drives ModArchive and
 * UserModStore through preparation, install, disable/enable, an injected rollback, a bad-hash
 * archive, the async installer's busy callbacks and a disk-space preflight. Each named check is
 * recorded and the first failure stops the run. The results go to verified-stream-result.json, and
 * the method returns whether all checks passed.
 */
using System.Text.Json;

namespace SolmeDor;

internal static class VerifiedStreamSelfTestRunner
{
    internal static bool Run(string releaseRoot, string root)
    {
        root = Path.GetFullPath(root);
        // Refuses unless the full path contains "self-test" and does not exist yet, so every run
        // starts from a tree it creates itself.
        if (!root.Contains("self-test", StringComparison.OrdinalIgnoreCase) || Directory.Exists(root))
            throw new InvalidDataException("Нужна новая папка self-test.");
        Directory.CreateDirectory(root);
        var ctx = PackageContext.Load(releaseRoot);
        var seven = new SevenZipService(ctx.SevenZipPath);
        var testInstalled = Path.Combine(root, "game");
        var testProfile = Path.Combine(root, "profile");
        var source = Path.Combine(root, "source");
        Directory.CreateDirectory(Path.Combine(testInstalled, "Data/textures")); Directory.CreateDirectory(testProfile); Directory.CreateDirectory(source);
        // okAll becomes true only after the last check passes.
        var tests = new List<object>(); bool okAll = false; string? failure = null;
        // Records the result, then throws on failure; the outer catch turns that into the failure
        // text and skips the remaining checks.
        void check(bool passed, string name) { tests.Add(new { name, passed }); if (!passed) throw new IOException(name); }
        try
        {
            // Covers a non-ASCII file name, a 10,000-byte file whose bytes cycle 0..255 through
            // the byte cast, a zero-length file and a UTF-8 text file.
            var payload = new Dictionary<string, byte[]> { ["textures/а.dds"] = [1, 2, 3, 4], ["textures/z.dds"] = Enumerable.Range(0, 10_000).Select(n => (byte)n).ToArray(), ["textures/empty.dds"] = [], ["interface/translations/example_russian.txt"] = "$Key\tПроверка\n"u8.ToArray() };
            foreach (var item in payload) { var path = Path.Combine(source, "Data", item.Key); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path, item.Value); }
            // Each entry carries the "Data/"-prefixed path, byte length and SHA-256 of the file
            // just written, so the manifest matches the packed content.
            var manifest = new { version = 1, entries = payload.Select(r => new { relativePath = "Data/" + r.Key, size = r.Value.Length, sha256 = Hashing.Sha256(Path.Combine(source, "Data", r.Key)) }).ToList() };
            var manifestPath = Path.Combine(source, "SOLROTOR-FLORA-1.1-MANIFEST.json");
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest));
            var validArchive = Path.Combine(root, "valid.7z"); seven.Create(validArchive, source, "Data", "SOLROTOR-FLORA-1.1-MANIFEST.json");

            var lower = Path.Combine(testInstalled, "Data/textures/z.dds");
            // Puts a different file at a payload path, so the install must overlay an existing
            // lower layer. Its hash is kept for the restore checks.
            File.WriteAllText(lower, "old lower layer"); var originalLowerHash = Hashing.Sha256(lower);
            var unrelated = Path.Combine(testInstalled, "Data/user-file.txt");
            File.WriteAllText(unrelated, "KEEP");
            var store = new UserModStore(ctx, testInstalled, testProfile);
            using (var archive = new ModArchive(validArchive, ctx.SevenZipPath, root))
            {
                var inputs = archive.PlainFilesVerifiedStream("Data", store);
                check(inputs.Count == payload.Count, "All streamed members, Unicode, zero-length and runtime text verified");
                // Preparation alone must leave the installed file byte-identical.
                check(Hashing.Matches(lower, originalLowerHash), "Preparation leaves Data unchanged");
                check(!Directory.EnumerateFiles(archive.TempRoot, "*", SearchOption.AllDirectories).Any(), "No full unpacked copy is created");
            }
            // Disposing the archive without applying must leave the store's blobs folder with no
            // files.
            check(!Directory.EnumerateFiles(Path.Combine(store.Root, "blobs")).Any(), "Cancelled preparation removes only its unreferenced blobs");

            using (var archive = new ModArchive(validArchive, ctx.SevenZipPath, root))
            {
                var inputs = archive.PlainFilesVerifiedStream("Data", store);
                var plan = store.Analyze("Verified stream", "stream-test", archive.Fingerprint, inputs, "Separate");
                // Second argument 0 here, versus 2 in the rollback case below.
                store.Apply(plan, 0);
                check(store.VerifyFiles().Count == 0, "Streamed inputs install through normal transaction");
            }
            // Reopening the store reloads its registry from disk; Single() demands exactly one
            // registered mod after the one apply.
            store = new UserModStore(ctx, testInstalled, testProfile); var modId = store.Registry.Mods.Single().Id;
            store.Change(modId, "Disable");
            check(Hashing.Matches(lower, originalLowerHash), "Disable restores exact lower layer");
            store.Change(modId, "Enable");
            check(store.VerifyFiles().Count == 0, "Enable restores streamed payload");
            check(File.ReadAllText(unrelated) == "KEEP", "Unrelated user file preserved");
            using (var archive = new ModArchive(validArchive, ctx.SevenZipPath, root))
            {
                var inputs = archive.PlainFilesVerifiedStream("Data", store);
                var failing = store.Analyze("Rollback stream", "rollback", archive.Fingerprint, inputs, "Separate");
                // Apply is expected to throw IOException for this argument. A fresh store must
                // then still verify cleanly.
                var rolledBack = false; try { store.Apply(failing, 2); }
                catch (IOException) { rolledBack = true; }
                check(rolledBack && new UserModStore(ctx, testInstalled, testProfile).VerifyFiles().Count == 0, "Injected apply failure rolls back streamed import");
            }
            var text = File.ReadAllText(manifestPath);
            var wrongHash = manifest.entries[0].sha256;
            // Swaps the first entry's recorded hash for a 64-character run of zeros, so it no
            // longer matches the packed file.
            File.WriteAllText(manifestPath, text.Replace(wrongHash, new string('0', 64)));
            var badArchive = Path.Combine(root, "bad-hash.7z"); seven.Create(badArchive, source, "Data", "SOLROTOR-FLORA-1.1-MANIFEST.json");
            bool rejected = false;
            // Success requires an InvalidDataException from preparation; any other exception
            // escapes to the outer catch and fails the run.
            try { using var archive = new ModArchive(badArchive, ctx.SevenZipPath, root); archive.PlainFilesVerifiedStream("Data", new UserModStore(ctx, testInstalled, testProfile)); }
            catch (InvalidDataException) { rejected = true; }
            check(rejected && new UserModStore(ctx, testInstalled, testProfile).VerifyFiles().Count == 0, "Wrong manifest hash is rejected without changing installed files");
            var busyTrace = new List<bool>();
            bool nativeRejected = false;
            try
            {
                // Blocks on the async installer and records each busy flag it reports. The check
                // expects exactly true then false, around a manifest failure.
                UserModInstallation.RunAsync(null, ctx, testInstalled, testProfile, badArchive, busy =>
                {
                    busyTrace.Add(busy);
                }).GetAwaiter().GetResult();
            }
            catch (InvalidDataException) { nativeRejected = true; }
            check(nativeRejected
                && busyTrace.SequenceEqual(new[] { true, false })
                && new UserModStore(ctx, testInstalled, testProfile).VerifyFiles().Count == 0,
                "Native import locks before preparation and unlocks after a manifest failure");
            bool noSpace = false;
            // A size of long.MaxValue / 4 bytes exceeds any volume's free space, so the preflight
            // must throw IOException.
            try { store.PreflightStream(new[] { ("textures/impossible.dds", long.MaxValue / 4) }); }
            catch (IOException) { noSpace = true; }
            check(noSpace, "Insufficient disk space refused before stream extraction");
            okAll = true;
        }
        catch (Exception exc) { failure = exc.ToString(); }
        // Written after the checks whether they passed or failed; skipped is always false here.
        File.WriteAllText(Path.Combine(root, "verified-stream-result.json"), JsonSerializer.Serialize(new { ok = okAll, tests, failure, skipped = false }, new JsonSerializerOptions(JsonSupport.Options) { WriteIndented = true }));
        return okAll;
    }
}
