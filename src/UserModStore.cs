/*
 * Keeps user mod files as layers over the game's Data folder. Each tracked path has an ordered
 * owner list, a base-layer hash and an optional pinned hash, and the first enabled owner holding
 * the path decides which bytes sit in Data. File contents live in a blob store named by SHA-256,
 * so the JSON registry only stores hashes. Analyze builds a plan tied to a registry revision;
 * Apply, Change and SelectOwners then re-read the registry, edit a deep clone, rewrite the winning
 * bytes, sync plugin lists, save, and only then commit. Every change runs inside a Transaction
 * that snapshots affected files into blobs and writes a pending.json journal under an exclusive
 * lock file, and Dispose or RecoverPending replays that journal when no commit happened.
 * BaseUpdate uses the same transaction to swap base files beneath user layers and then re-applies
 * the winners.
 */
using System.Text.Json;

namespace SolmeDor;

internal sealed class UserModStore
{
    /// <summary>
    /// Cache from "normalized key|hash" to a source name. BuildSourceIndex fills it on first use,
    /// and Analyze and BaseUpdate.Complete clear it so a changed install state is read again.
    /// </summary>
    private Dictionary<string, string>? sourceIndex;
    internal PackageContext Context { get; }
    internal string Game { get; }
    internal string Profile { get; }
    /// <summary>
    /// Data and the client folders below are built from the absolute Game path, so the prefix
    /// checks in RecoverPending and BaseUpdate compare absolute paths with absolute paths.
    /// </summary>
    internal string Data => Path.Combine(Game, "Data");
    /// <summary>
    /// Root holds registry.json, pending.json, operation.lock and the blobs folder.
    /// </summary>
    internal string Root => Path.Combine(Game, ".solrotor-client", "user-mods");
    internal string RegistryPath => Path.Combine(Root, "registry.json");
    /// <summary>
    /// The install-state file is read here for release-file hashes and source names, and every
    /// Transaction snapshots it.
    /// </summary>
    internal string StatePath => Path.Combine(Game, ".solrotor-client", "state", "install-state.json");
    /// <summary>
    /// Last registry read from disk or committed. Operations edit a Clone of it and assign the
    /// clone back only after saving, so a failure partway leaves this value as it was.
    /// </summary>
    internal UserModRegistry Registry { get; private set; }

    internal UserModStore(PackageContext context, string game, string profile)
    {
        Context = context;
        // Full paths are needed because EnsureGameClosed, RecoverPending and BaseUpdate use string
        // prefix tests against Game and Data.
        Game = Path.GetFullPath(game);
        Profile = Path.GetFullPath(profile);
        // Reading in the constructor means a corrupt or unsupported registry stops the store from
        // being built at all.
        Registry = Read();
    }

    /// <summary>
    /// Validates the whole registry. Every path key must equal the normalized key of its own
    /// relative path, and every base and file hash must be 64 hex digits. Null file entries
    /// (deletion layers) are accepted only in format 2 and never for plugin files.
    /// </summary>
    private UserModRegistry Read()
    {
        var r = File.Exists(RegistryPath) ? JsonSerializer.Deserialize<UserModRegistry>(File.ReadAllText(RegistryPath), JsonSupport.Options) ?? throw new InvalidDataException("Повреждён реестр пользовательских модов.") : new UserModRegistry();
        // Format 2 adds deletion entries, and Apply sets it when a plan has removals.
        if (r.FormatVersion is not (1 or 2)) throw new InvalidDataException("Неподдерживаемый формат реестра модов. Используйте актуальный клиент.");
        foreach (var pair in r.Paths)
        {
            if (pair.Key != ModPaths.Key(pair.Value.RelativePath)) throw new InvalidDataException("Некорректный путь в реестре модов.");
            if (pair.Value.BaseHash != null) CheckHash(pair.Value.BaseHash);
        }
        foreach (var mod in r.Mods)
            foreach (var entry in mod.Files)
            {
                // The return value of Clean is discarded; the call is kept only for the checks it
                // makes on the stored path.
                ModPaths.Clean(entry.Key, false);
                if (entry.Value is null && (r.FormatVersion < 2 || ModPaths.Plugin(entry.Key))) throw new InvalidDataException("Некорректная запись удаления ресурса.");
                if (entry.Value != null) CheckHash(entry.Value);
            }
        return r;
    }
    /// <summary>
    /// A valid hash is exactly 64 hexadecimal characters in either case; anything else throws.
    /// </summary>
    private static void CheckHash(string hash) { if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Некорректный SHA256 в реестре модов."); }
    /// <summary>
    /// Blob file names are the upper-case hash, so one content maps to one file whatever case the
    /// hash arrived in.
    /// </summary>
    internal string Blob(string hash) { CheckHash(hash); return Path.Combine(Root, "blobs", hash.ToUpperInvariant()); }
    /// <summary>
    /// Stores a file in the blob store and returns its hash. The copy goes to a unique temp file
    /// next to the blob and is hashed again before the move. A source that changes while it is
    /// being copied therefore throws, instead of leaving a blob whose name does not match its
    /// bytes. An existing blob is left as is and is not re-checked here.
    /// </summary>
    internal string Put(string path)
    {
        var h = Hashing.Sha256(path);
        var b = Blob(h);
        if (!File.Exists(b)) { Directory.CreateDirectory(Path.GetDirectoryName(b)!); var tmp = b + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.Copy(path, tmp); if (!Hashing.Matches(tmp, h)) { File.Delete(tmp); throw new IOException("Файл изменился во время подготовки."); } File.Move(tmp, b, true); }
        return h;
    }
    /// <summary>Writes one verified stream exactly once and returns its canonical blob path.</summary>
    internal string PrepareStreamBlob(Stream source, long length, string expected, HashSet<string> created)
    {
        CheckHash(expected);
        if (length < 0) throw new InvalidDataException("Неизвестный размер файла.");
        // The temp name is unique per call. The outer finally deletes it, which has no effect once
        // the file has been moved into place.
        var blob = Blob(expected); Directory.CreateDirectory(Path.GetDirectoryName(blob)!); var tmp = blob + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // When the blob already exists, the stream is still read to the end of this entry so
            // the source stays positioned at the next one. In that case the bytes are only hashed,
            // not written.
            var known = File.Exists(blob);
            using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                // CreateNew makes the write fail if a file with the temp name already exists;
                // output stays null for a known blob.
                using var output = known ? null : new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
                long remaining = length;
                // Exactly length bytes are consumed, each read asking for at most the remaining
                // count or the buffer size. For example, 2.5 MiB with a 1 MiB buffer reads 1, 1
                // and 0.5 MiB. A zero read before that point means the stream ended early.
                while (remaining > 0)
                {
                    var read = source.Read(rented, 0, (int)Math.Min(remaining, rented.Length));
                    if (read == 0) throw new EndOfStreamException("Архив обрывается до конца файла.");
                    digest.AppendData(rented, 0, read);
                    output?.Write(rented, 0, read);
                    remaining -= read;
                }
            }
            finally { System.Buffers.ArrayPool<byte>.Shared.Return(rented); }
            // The hash is compared only after the full read, so different bytes, or entries read
            // in the wrong order, both show up as a mismatch here.
            if (!Convert.ToHexString(digest.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Порядок или содержимое потока не совпадает с манифестом архива.");
            // An existing blob is hashed again so that a damaged stored copy is reported instead
            // of being returned.
            if (known) { if (!Hashing.Matches(blob, expected)) throw new InvalidDataException("Повреждён сохранённый ресурс."); }
            else { File.Move(tmp, blob); created.Add(expected); }
            return blob;
        }
        finally { File.Delete(tmp); }
    }
    /// <summary>Deletes only source artifacts this import created and no committed state references.</summary>
    internal void ReleasePreparedBlobs(IEnumerable<string> created)
    {
        // While a journal exists nothing is deleted, since recovery may still need any blob.
        if (File.Exists(Path.Combine(Root, "pending.json"))) return;
        Registry = Read();
        // Keeps every hash the freshly read registry references (mod files, base layers and pins)
        // plus the install state's release files. Only created hashes outside that set are
        // deleted.
        var keep = Registry.Mods.SelectMany(m => m.Files.Values).Concat(Registry.Paths.Values.Select(p => p.BaseHash)).Concat(Registry.Paths.Values.Select(p => p.PinnedHash)).Where(h => h is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(StatePath)) foreach (var f in JsonSerializer.Deserialize<InstallState>(File.ReadAllText(StatePath), JsonSupport.Options)?.ReleaseFiles ?? []) keep.Add(f.Sha256);
        foreach (var h in created) if (!keep.Contains(h)) File.Delete(Blob(h));
    }

    /// <summary>Checks free space for a streamed import before Data changes.</summary>
    internal void PreflightStream(IReadOnlyList<(string Path, long Length)> files)
        => PreflightStream(files.Select(f => (f.Path, f.Length, (string?)null)).ToList());
    /// <summary>
    /// Computes three space needs. Root must hold the new blobs plus the current Data files that
    /// become lower layers. Data must hold the total growth plus one temp file the size of the
    /// largest input. The profile gets a fixed 32 MiB.
    /// </summary>
    internal void PreflightStream(IReadOnlyList<(string Path, long Length, string? Hash)> files)
    {
        // A pending journal blocks the check, so imports cannot start before recovery.
        if (File.Exists(Path.Combine(Root, "pending.json"))) throw new InvalidOperationException("Сначала восстановите незавершённую операцию.");
        long blobBytes = 0, currentBytes = 0, growth = 0, largest = 0; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (file.Length < 0) throw new InvalidDataException("Неизвестный размер файла.");
            var target = ModPaths.Under(Data, file.Path);
            var current = File.Exists(target) ? new FileInfo(target).Length : 0L;
            // Files without a hash are always counted. A hashed file counts once per distinct
            // hash, and only when its blob is missing; two 5 MB entries sharing one missing hash
            // add 5 MB, not 10.
            if (file.Hash is null || seen.Add(file.Hash) && !File.Exists(Blob(file.Hash))) blobBytes = checked(blobBytes + file.Length);
            // Growth counts only increases: a 10 MB file over a 4 MB one adds 6 MB, and a smaller
            // file adds nothing. Checked arithmetic throws on overflow instead of wrapping.
            currentBytes = checked(currentBytes + current); growth = checked(growth + Math.Max(0, file.Length - current)); largest = Math.Max(largest, file.Length);
        }
        ImportStorageBudget.Require([
            new(Root, checked(blobBytes + currentBytes), "ресурсы пакета и нижние слои"),
            new(Data, checked(growth + largest), "рост Data и один временный файл"),
            new(Profile, 32L * 1024 * 1024, "профиль и журнал")]);
    }
    /// <summary>
    /// Walks the owner list from the front. "base" wins with the base hash. A mod wins only if it
    /// is enabled and has an entry for the key, and its pin replaces its own hash when it is the
    /// pinned owner. With Owners [A, base] and A disabled, base wins. An untracked key, or a list
    /// where no owner qualifies, also falls back to base. A null hash means the file should be
    /// absent.
    /// </summary>
    internal (string Owner, string? Hash) Winner(UserModRegistry r, string key)
    {
        if (!r.Paths.TryGetValue(key, out var p)) return ("base", null);
        foreach (var id in p.Owners)
        {
            if (id == "base") return (id, p.BaseHash);
            var m = r.Mods.FirstOrDefault(m => m.Id == id && m.Enabled);
            if (m != null && m.Files.TryGetValue(key, out var h)) return (id, p.PinnedOwner == id && p.PinnedHash != null ? p.PinnedHash : h);
        }
        return ("base", p.BaseHash);
    }
    /// <summary>
    /// Base is named by the source recorded when the path was first tracked, and a mod by its name.
    /// Both fall back to a fixed unknown-source text.
    /// </summary>
    internal string OwnerName(UserModRegistry r, string key, string owner)
        => owner == "base" ? r.Paths.GetValueOrDefault(key)?.BaseSource ?? "Неизвестный источник" : r.Mods.FirstOrDefault(m => m.Id == owner)?.Name ?? "Неизвестный источник";
    /// <summary>
    /// Finds a display name for one file version; a null hash means the file is absent. When layers
    /// are included and the hash equals the current winner's hash, the winner's name is used.
    /// Otherwise the install-state index is looked up by key and hash.
    /// </summary>
    internal string KnownSource(string relative, string? hash, bool includeLayers = true)
    {
        if (hash is null) return "Файл отсутствует";
        var key = ModPaths.Key(relative);
        if (includeLayers && Registry.Paths.ContainsKey(key) && Winner(Registry, key) is var (owner, ownerHash) && ownerHash == hash) return OwnerName(Registry, key, owner);
        sourceIndex ??= BuildSourceIndex();
        return sourceIndex.TryGetValue(key + "|" + hash, out var name) ? name : "Неизвестный источник";
    }
    private Dictionary<string, string> BuildSourceIndex()
    {
        // Reads the manifest and install-state files only when source text is shown.
        var manifest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Manifest entries for the Data root are keyed by path and hash, so a manifest source is
        // used only when the installed hash equals the manifest hash.
        foreach (var file in Context.Files.Where(f => f.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)))
            manifest[ModPaths.Key(file.RelativePath) + "|" + file.Sha256] = file.Source;
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var state = File.Exists(StatePath) ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(StatePath), JsonSupport.Options) : null;
        if (state != null) foreach (var file in state.Files.Where(f => f.TargetRoot.Equals("Data", StringComparison.OrdinalIgnoreCase)))
        {
            var key = ModPaths.Key(file.RelativePath) + "|" + file.InstalledHash;
            // The name is taken in this order: the matching manifest source, then the state's
            // archive id, then a fixed build name.
            index[key] = manifest.GetValueOrDefault(key) ?? file.ArchiveId ?? "Сборка Solrotor";
        }
        return index;
    }
    /// <summary>
    /// A mod matches by the same archive hash or, when identity is not blank, by the same identity,
    /// so blank identities never match each other.
    /// </summary>
    internal List<UserModRecord> Matches(string identity, string archiveHash) => Registry.Mods.Where(m => m.ArchiveHash == archiveHash || (!string.IsNullOrWhiteSpace(identity) && m.Identity == identity)).ToList();
    /// <summary>
    /// Builds a plan without touching Data. Each input is normalized, checked for duplicate
    /// destinations and hashed, and the current Data hashes are captured for Apply to compare. The
    /// registry revision is recorded so Apply can spot changes made in between.
    /// </summary>
    internal UserModPlan Analyze(string name, string identity, string archiveHash, List<ModInput> inputs, string mode = "Separate", string? target = null, string configHash = "", IEnumerable<string>? selections = null)
    {
        sourceIndex = null; // previewed wizard paths are new for every analysis
        Registry = Read();
        if (File.Exists(Path.Combine(Root, "pending.json"))) throw new InvalidOperationException("Есть незавершённая операция с модами. Сначала восстановите её в управлении модами.");
        if (mode is not ("Separate" or "Replace" or "Merge")) throw new InvalidDataException("Неизвестный режим установки.");
        // Replace and Merge need the id of a registered mod; Separate ignores target.
        if (mode != "Separate" && Registry.Mods.All(m => m.Id != target)) throw new InvalidDataException("Выберите зарегистрированный мод для замены или объединения.");
        var plan = new UserModPlan { Name = name, Identity = identity, ArchiveHash = archiveHash, Inputs = inputs, Mode = mode, TargetId = target, Revision = Registry.Revision, ConfigHash = configHash, Selections = selections?.ToList() ?? [] };
        var seen = new HashSet<string>();
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in inputs)
        {
            // The cleaned path is written back into the input, so Apply and PreflightApply later
            // look inputs up by the same normalized path.
            input.RelativePath = ModPaths.Clean(input.RelativePath, false);
            if (!seen.Add(ModPaths.Key(input.RelativePath))) throw new InvalidDataException("Повторный путь назначения: " + input.RelativePath);
            var destination = ModPaths.Under(Data, input.RelativePath); var current = File.Exists(destination) ? Hashing.Sha256(destination) : null;
            // An input with RemoveExpectedHashes is a deletion rule. It must not name a plugin,
            // must list at least one valid hash, and the current file must be absent or match one
            // listed hash. The plan stores the current hash, which is null when the file is
            // already absent.
            if (input.RemoveExpectedHashes != null)
            {
                if (ModPaths.Plugin(input.RelativePath) || input.RemoveExpectedHashes.Count == 0) throw new InvalidDataException("Недопустимое правило удаления: " + input.RelativePath);
                foreach (var expected in input.RemoveExpectedHashes) CheckHash(expected);
                if (current != null && !input.RemoveExpectedHashes.Contains(current, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Удаляемый ресурс отличается от проверенной версии: " + input.RelativePath + ". Файл сохранён; установка остановлена.");
                plan.Removals.Add(new() { Path = input.RelativePath, Hash = current }); continue;
            }
            // Source hashes are cached by full path, so one source file used for several
            // destinations is hashed once.
            var full = Path.GetFullPath(input.SourcePath); if (!hashes.TryGetValue(full, out var hash)) { hash = Hashing.Sha256(full); hashes.Add(full, hash); }
            // CurrentSource names whoever supplied the bytes now in Data; NewSource is the plan
            // name.
            plan.Files.Add(new ModConflict { Path = input.RelativePath, CurrentHash = current, NewHash = hash, CurrentSource = KnownSource(input.RelativePath, current), NewSource = name });
        }
        // For Replace, RetiredPaths lists the target's keys that the new input set, deletion rules
        // included, no longer covers.
        if (mode == "Replace") plan.RetiredPaths = Registry.Mods.Single(m => m.Id == target).Files.Keys.Except(seen).Select(k => Registry.Paths[k].RelativePath).ToList();
        // Plugin warnings consider only inputs that supply a file, not deletion rules.
        plan.Warnings.AddRange(UserModPlugins.Inspect(Context, Game, Profile, inputs.Where(i => i.RemoveExpectedHashes is null).ToList()));
        return plan;
    }
    internal OperationResult Apply(UserModPlan plan, int injectFailureAfter = 0)
    {
        // The game must be closed before any Data file is touched.
        EnsureGameClosed();
        // Inputs and removals are keyed by normalized path so plan entries can find their source
        // and rule.
        var lastInputs = plan.Inputs.ToDictionary(i => ModPaths.Key(i.RelativePath), StringComparer.OrdinalIgnoreCase);
        var lastRemovals = plan.Removals.ToDictionary(f => ModPaths.Key(f.Path), StringComparer.OrdinalIgnoreCase);
        // The plan is rejected if any committed change has raised Revision since Analyze.
        Registry = Read(); if (Registry.Revision != plan.Revision) throw new InvalidOperationException("Список модов изменился. Повторите анализ конфликтов.");
        var pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each Data target must still hold the bytes seen at analysis, and each distinct source
        // file must still hash to the planned value. The pending set only keeps one source from
        // being hashed twice.
        foreach (var p in plan.Files) { var tp = ModPaths.Under(Data, p.Path); var ap = File.Exists(tp) ? Hashing.Sha256(tp) : null; if (ap != p.CurrentHash) throw new InvalidOperationException("Файл изменился после анализа: " + p.Path); var inp = lastInputs[ModPaths.Key(p.Path)]; if (pending.Add(Path.GetFullPath(inp.SourcePath)) && !Hashing.Matches(inp.SourcePath, p.NewHash)) throw new InvalidOperationException("Подготовленный файл изменился: " + p.Path); }
        foreach (var p in plan.Removals) { var tp = ModPaths.Under(Data, p.Path); if ((File.Exists(tp) ? Hashing.Sha256(tp) : null) != p.Hash) throw new InvalidOperationException("Удаляемый ресурс изменился после анализа: " + p.Path); }
        // All edits go to a deep clone, so a failure before the end leaves Registry unchanged.
        var r = Clone(Registry);
        var target = plan.Mode == "Separate" ? null : r.Mods.Single(m => m.Id == plan.TargetId);
        // Affected keys cover new files, deletion rules and, for Replace and Merge, every key the
        // target already had, so keys that Replace drops are rewritten too.
        var affected = plan.Files.Select(f => ModPaths.Key(f.Path)).Concat(lastRemovals.Keys).ToHashSet();
        if (target != null) affected.UnionWith(target.Files.Keys);
        // Files changed outside the client and a lack of disk space both stop the operation before
        // the first write.
        VerifyCurrent(affected); PreflightApply(plan, affected);
        // Data paths come from the tracked relative path or, for a key not yet tracked, from the
        // input. The transaction snapshots them and the state files before anything changes.
        using var tx = new Transaction(this, affected.Select(k => ModPaths.Under(Data, r.Paths.TryGetValue(k, out var ctx) ? ctx.RelativePath : lastInputs[k].RelativePath)));
        var mod = target ?? new UserModRecord { Id = Guid.NewGuid().ToString("N") }; if (target == null) r.Mods.Add(mod);
        // Sequence is taken from the registry counter after raising it, so each install gets a
        // number higher than any before it.
        mod.Name = plan.Name; mod.Identity = plan.Identity; mod.ArchiveHash = plan.ArchiveHash; mod.ConfigHash = plan.ConfigHash; mod.FomodSelections = plan.Selections.ToList(); mod.Enabled = true; mod.Sequence = ++r.Sequence;
        // Replace empties the target's file map, so old keys missing from the plan leave the mod
        // and fall to the next owner.
        if (plan.Mode == "Replace") mod.Files.Clear();
        foreach (var conflict in plan.Files)
        {
            var key = ModPaths.Key(conflict.Path);
            if (!r.Paths.TryGetValue(key, out var ctx))
            {
                var c = ModPaths.Under(Data, conflict.Path);
                // The first time a path is tracked, the bytes now in Data become its base layer,
                // or null if the file is absent, and base is its only owner.
                ctx = new UserModPath { RelativePath = conflict.Path, BaseHash = File.Exists(c) ? Put(c) : null, BaseSource = conflict.CurrentSource, Owners = ["base"] };
                r.Paths[key] = ctx;
            }
            var source = lastInputs[key].SourcePath;
            // A source that already is the blob for its hash is used directly; any other source is
            // copied into the blob store.
            mod.Files[key] = Path.GetFullPath(source).Equals(Blob(conflict.NewHash), StringComparison.OrdinalIgnoreCase) ? conflict.NewHash : Put(source);
            // The current winner comes from the registry as it was before this operation, not from
            // the clone being edited.
            var current = Winner(Registry, key).Owner; if (!Registry.Paths.ContainsKey(key)) current = "base";
            // Keeping the existing version while this mod is itself the current winner pins the
            // current Data bytes to this mod, so updating the mod does not change what Data shows.
            // Any other outcome drops a pin this mod held.
            if (conflict.Conflict && !conflict.UseNew && current == mod.Id) { ctx.PinnedHash = Put(ModPaths.Under(Data, ctx.RelativePath)); ctx.PinnedOwner = mod.Id; }
            else if (ctx.PinnedOwner == mod.Id) { ctx.PinnedHash = null; ctx.PinnedOwner = null; }
            ctx.Owners.Remove(mod.Id);
            // Keeping the existing version places this mod just after the current winner, or last
            // if that winner is not in the list; otherwise the mod moves to the front. Example:
            // Owners [B, base] with winner B becomes [B, A, base].
            if (conflict.Conflict && !conflict.UseNew && current != mod.Id)
            {
                var index = ctx.Owners.IndexOf(current); ctx.Owners.Insert(index < 0 ? ctx.Owners.Count : index + 1, mod.Id);
            }
            else ctx.Owners.Insert(0, mod.Id);
        }
        // Deletion entries need format 2, because Read rejects them in format 1.
        if (plan.Removals.Count > 0) r.FormatVersion = 2;
        foreach (var removal in plan.Removals)
        {
            var key = ModPaths.Key(removal.Path);
            if (!r.Paths.TryGetValue(key, out var ctx))
            {
                var c = ModPaths.Under(Data, removal.Path);
                ctx = new UserModPath { RelativePath = removal.Path, BaseHash = removal.Hash is null ? null : Put(c), BaseSource = KnownSource(removal.Path, removal.Hash), Owners = ["base"] };
                r.Paths[key] = ctx;
            }
            // A null entry is a deletion layer. Putting the mod first makes Winner return null, so
            // WriteWinner deletes the file.
            mod.Files[key] = null;
            if (ctx.PinnedOwner == mod.Id) { ctx.PinnedHash = null; ctx.PinnedOwner = null; }
            ctx.Owners.Remove(mod.Id); ctx.Owners.Insert(0, mod.Id);
        }
        // Writing the winner for every affected key applies the new layout. A positive
        // injectFailureAfter throws after that many writes, and -1 or -2 throw after the plugin
        // sync or after the registry save. Each of these throws leaves the transaction
        // uncommitted, so Dispose rolls back.
        var i = 0; foreach (var key in affected) { WriteWinner(r, key); if (injectFailureAfter > 0 && ++i >= injectFailureAfter) throw new IOException("Injected transaction failure"); }
        UserModPlugins.Synchronize(this, r, affected);
        if (injectFailureAfter == -1) throw new IOException("Injected failure after profile write");
        // Save runs before Commit, so an interruption between them still finds the journal and
        // restores the old registry. Registry is replaced and unused blobs are pruned only after
        // the commit.
        r.Revision++; Save(r); if (injectFailureAfter == -2) throw new IOException("Injected failure after registry write"); tx.Commit(); Registry = r; PruneBlobs();
        // The summary counts only non-null file entries and only removals that actually deleted a
        // file.
        return new() { Operation = "user-mod-install", Success = true, Messages = [$"Мод: {mod.Name}", $"Файлов в пакете: {mod.Files.Count(f => f.Value != null)}", $"Удалено несовместимых ресурсов: {plan.Removals.Count(f => f.Hash != null)}", $"Режим: {(plan.Mode == "Replace" ? "Заменить" : plan.Mode == "Merge" ? "Объединить" : "Установить отдельно")}", $"Идентичных: {plan.Files.Count(f => f.Identical)}", $"Использованы новые: {plan.Files.Count(f => f.Conflict && f.UseNew)}", $"Оставлены существующие: {plan.Files.Count(f => f.Conflict && !f.UseNew)}", .. plan.Warnings] };
    }
    internal void Change(string id, string action)
    {
        // Reads the registry fresh and checks that every key of the mod still matches its winner
        // in Data before the transaction snapshots those paths.
        EnsureGameClosed(); Registry = Read(); var r = Clone(Registry); var mod = r.Mods.Single(m => m.Id == id); var keys = mod.Files.Keys.ToList(); VerifyCurrent(keys);
        using var tx = new Transaction(this, keys.Select(k => ModPaths.Under(Data, r.Paths[k].RelativePath)));
        // Remove drops the mod, its owner slots and its pins; Enable and Disable only flip the
        // flag that Winner checks. An unknown action throws inside the transaction, so nothing is
        // committed.
        if (action == "Remove") { r.Mods.Remove(mod); foreach (var k in keys) { var p = r.Paths[k]; p.Owners.Remove(id); if (p.PinnedOwner == id) { p.PinnedHash = null; p.PinnedOwner = null; } } }
        else if (action == "Enable") mod.Enabled = true; else if (action == "Disable") mod.Enabled = false; else throw new ArgumentException("Неизвестное действие");
        foreach (var k in keys) WriteWinner(r, k); UserModPlugins.Synchronize(this, r, keys); r.Revision++; Save(r); tx.Commit(); Registry = r; PruneBlobs();
    }
    internal void SelectOwner(string relative, string owner) => SelectOwners(new Dictionary<string, string> { [ModPaths.Key(relative)] = owner });
    /// <summary>
    /// A choice value is an owner id, or "pinned:" followed by an owner id. All choices are
    /// validated before the transaction. The path must be tracked, the owner must be base or an
    /// enabled mod with an entry for the key, and a pinned choice needs that owner's pin to exist.
    /// </summary>
    internal void SelectOwners(IReadOnlyDictionary<string, string> choices)
    {
        EnsureGameClosed(); Registry = Read(); var r = Clone(Registry);
        foreach (var choice in choices)
        {
            var pinned = choice.Value.StartsWith("pinned:"); var owner = pinned ? choice.Value["pinned:".Length..] : choice.Value;
            if (!r.Paths.ContainsKey(choice.Key) || owner != "base" && r.Mods.All(m => m.Id != owner || !m.Enabled || !m.Files.ContainsKey(choice.Key)) || pinned && (r.Paths[choice.Key].PinnedOwner != owner || r.Paths[choice.Key].PinnedHash is null)) throw new InvalidDataException("Выбранный источник недоступен.");
        }
        VerifyCurrent(choices.Keys);
        using var tx = new Transaction(this, choices.Keys.Select(k => ModPaths.Under(Data, r.Paths[k].RelativePath)));
        foreach (var choice in choices)
        {
            var p = r.Paths[choice.Key]; var pinned = choice.Value.StartsWith("pinned:"); var owner = pinned ? choice.Value["pinned:".Length..] : choice.Value;
            // Choosing an owner's own file clears its pin so its stored entry shows, while the
            // pinned form keeps the pin. Moving the owner to the front makes it the winner.
            if (!pinned && p.PinnedOwner == owner) { p.PinnedHash = null; p.PinnedOwner = null; }
            p.Owners.Remove(owner); p.Owners.Insert(0, owner); WriteWinner(r, choice.Key);
        }
        UserModPlugins.Synchronize(this, r, choices.Keys); r.Revision++; Save(r); tx.Commit(); Registry = r; PruneBlobs();
    }
    /// <summary>
    /// Deletes every file in the blob folder whose name is not a hash that the current Registry or
    /// the install state's release files need. Names are compared ignoring case, and files that
    /// cannot be deleted stay for a later pass.
    /// </summary>
    private void PruneBlobs()
    {
        var needed = Registry.Mods.SelectMany(m => m.Files.Values).Concat(Registry.Paths.Values.Select(p => p.BaseHash)).Concat(Registry.Paths.Values.Select(p => p.PinnedHash)).Where(h => h is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(StatePath)) foreach (var f in JsonSerializer.Deserialize<InstallState>(File.ReadAllText(StatePath), JsonSupport.Options)?.ReleaseFiles ?? []) needed.Add(f.Sha256);
        var dir = Path.Combine(Root, "blobs"); if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir)) if (!needed.Contains(Path.GetFileName(file))) try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Only tracked keys are checked. The Data file must hash to the current Registry winner, or be
    /// absent when the winner is null; keys that are not tracked are skipped.
    /// </summary>
    internal void VerifyCurrent(IEnumerable<string> keys)
    {
        foreach (var key in keys) if (Registry.Paths.TryGetValue(key, out var p))
        {
            var path = ModPaths.Under(Data, p.RelativePath); var current = File.Exists(path) ? Hashing.Sha256(path) : null; var expected = Winner(Registry, key).Hash;
            if (current != expected) throw new InvalidOperationException("Файл изменён вне клиента: " + p.RelativePath + ". Вмешательство другого менеджера или ручная правка; операция остановлена.");
        }
    }
    internal void WriteWinner(UserModRegistry r, string key)
    {
        var p = r.Paths[key]; var target = ModPaths.Under(Data, p.RelativePath); var hash = Winner(r, key).Hash;
        WriteBlob(hash, target);
    }
    /// <summary>
    /// A null hash deletes the target. Otherwise the blob must exist and still match its hash, and
    /// a target that already holds those bytes is left alone. Any other target is replaced by
    /// copying to a temp file beside it and moving that over the target in one step.
    /// </summary>
    internal void WriteBlob(string? hash, string target)
    {
        if (hash is null) { if (File.Exists(target)) File.Delete(target); return; }
        var b = Blob(hash); if (!File.Exists(b) || !Hashing.Matches(b, hash)) throw new IOException("Сохранённая версия файла отсутствует или повреждена: " + hash);
        if (File.Exists(target) && Hashing.Matches(target, hash)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!); var tmp = target + ".solrotor-mod-" + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.Copy(b, tmp); File.Move(tmp, target, true); } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    private void Save(UserModRegistry registry) => AtomicJson(RegistryPath, registry);
    /// <summary>
    /// Writes a temp file beside the target and moves it over, so readers see either the old JSON
    /// or the whole new one. The temp file is removed if anything fails.
    /// </summary>
    internal static void AtomicJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonSupport.Options)); File.Move(tmp, path, true); } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// A JSON round trip gives a deep copy, so edits to the clone never reach Registry.
    /// </summary>
    private static UserModRegistry Clone(UserModRegistry r) => JsonSerializer.Deserialize<UserModRegistry>(JsonSerializer.Serialize(r, JsonSupport.Options), JsonSupport.Options)!;
    /// <summary>
    /// Replays an interrupted transaction while holding the lock. Every journal path must lie under
    /// Data or be one of the four state files, Data paths also pass the Under check, and each hash
    /// must be well formed. The snapshots are then restored in reverse order, the journal is
    /// deleted and the registry is read again.
    /// </summary>
    internal void RecoverPending()
    {
        var pending = Path.Combine(Root, "pending.json"); if (!File.Exists(pending)) return;
        using var l = new FileStream(Path.Combine(Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var snaps = JsonSerializer.Deserialize<List<ModSnapshot>>(File.ReadAllText(pending), JsonSupport.Options)!;
        foreach (var s in snaps)
        {
            var full = Path.GetFullPath(s.Path);
            if (!full.StartsWith(Data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !new[] { RegistryPath, StatePath, Path.Combine(Profile, "plugins.txt"), Path.Combine(Profile, "loadorder.txt") }.Contains(full, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Журнал содержит неподдерживаемый путь восстановления.");
            if (full.StartsWith(Data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ModPaths.Under(Data, Path.GetRelativePath(Data, full));
            if (s.Hash != null) CheckHash(s.Hash);
        }
        foreach (var s in snaps.AsEnumerable().Reverse()) WriteBlob(s.Hash, s.Path); File.Delete(pending); Registry = Read();
    }
    internal static bool HasRegistry(string game) => File.Exists(Path.Combine(game, ".solrotor-client", "user-mods", "registry.json"));
    /// <summary>
    /// True only when a tracked path's winner is a mod rather than base.
    /// </summary>
    internal bool IsOverridden(string relative) { var k = ModPaths.Key(relative); return Registry.Paths.ContainsKey(k) && Winner(Registry, k).Owner != "base"; }
    internal string? OverrideHash(string relative) { return IsOverridden(relative) ? Winner(Registry, ModPaths.Key(relative)).Hash : null; }
    /// <summary>
    /// Lists tracked paths whose Data state differs from the winner: a file present where the
    /// winner is a deletion, or a missing file or different bytes where the winner has a hash.
    /// </summary>
    internal List<string> VerifyFiles()
    {
        var issues = new List<string>();
        foreach (var entry in Registry.Paths)
        {
            var (_, hash) = Winner(Registry, entry.Key); var full = ModPaths.Under(Data, entry.Value.RelativePath);
            if (hash is null ? File.Exists(full) : !File.Exists(full) || !Hashing.Matches(full, hash)) issues.Add("Пользовательский файл: " + entry.Value.RelativePath);
        }
        return issues;
    }
    /// <summary>
    /// A running process with the game's fixed process name blocks the change when its executable
    /// lies under Game. A process whose module path cannot be read also blocks it, since it cannot
    /// be ruled out.
    /// </summary>
    private void EnsureGameClosed()
    {
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("SkyrimSE"))
        using (process)
        {
            string? value; try { value = process.MainModule?.FileName; } catch { throw new InvalidOperationException("Не удалось проверить запущенный Skyrim. Закройте игру перед изменением модов."); }
            if (value != null && Path.GetFullPath(value).StartsWith(Game + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Закройте Skyrim перед изменением файлов установленной игры.");
        }
    }
    /// <summary>
    /// Reads the registry file directly, without the checks in Read. Returns true when an enabled
    /// mod holding the key comes before base in the owner list; pins play no part.
    /// </summary>
    internal static bool IsOverride(string game, string relative)
    {
        var registry = Path.Combine(game, ".solrotor-client", "user-mods", "registry.json"); if (!File.Exists(registry)) return false;
        var r = JsonSerializer.Deserialize<UserModRegistry>(File.ReadAllText(registry), JsonSupport.Options)!; var key = ModPaths.Key(relative);
        if (!r.Paths.TryGetValue(key, out var p)) return false;
        foreach (var id in p.Owners) { if (id == "base") return false; if (r.Mods.Any(m => m.Id == id && m.Enabled && m.Files.ContainsKey(key))) return true; }
        return false;
    }
    internal string? TrackedBaseHash(string relative) => Registry.Paths.GetValueOrDefault(ModPaths.Key(relative))?.BaseHash;
    /// <summary>Starts one transaction spanning registry/profile state and all affected Data paths.</summary>
    internal BaseUpdate BeginBaseUpdate(IEnumerable<string> additionalPaths,
        IEnumerable<UpdateRetiredLayerDefinition>? retiredLayers = null,
        bool cacheIncomingBase = false,
        IEnumerable<UpdateFileDefinition>? matchingLayers = null)
        => new(this, additionalPaths, retiredLayers, cacheIncomingBase, matchingLayers);
    /// <summary>Reverts an unchanged tracked base file before removal. Returns false when the path cannot be restored from its tracked base.</summary>
    internal bool RestoreTrackedBase(string relative, string expected)
    {
        var key = ModPaths.Key(relative);
        // Refuses when the path is not tracked, a mod currently wins it, the tracked base differs
        // from expected, or the base blob is missing.
        if (!Registry.Paths.TryGetValue(key, out var path) || IsOverridden(relative) || path.BaseHash != expected || !File.Exists(Blob(expected))) return false;
        WriteBlob(expected, ModPaths.Under(Data, relative)); return true;
    }
    internal void PreflightArchive(long unpackedBytes, string tempRoot) => ImportStorageBudget.Require([new ImportStorageBudget.Allocation(tempRoot, unpackedBytes, "распаковка выбранного архива")]);
    /// <summary>
    /// Root must hold each blob not yet stored, counted once per hash: new sources, the current
    /// Data files of affected keys, and the four state files that the transaction snapshots. Data
    /// must hold the growth of the planned files plus one temp file the size of the largest.
    /// </summary>
    private void PreflightApply(UserModPlan plan, IEnumerable<string> affected)
    {
        var blobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long blobBytes = 0, growth = 0, largest = 0;
        // Need adds a file's size only when its blob is absent and that hash has not been counted
        // already.
        void Need(string path, string hash) { if (!File.Exists(Blob(hash)) && blobs.Add(hash)) blobBytes = checked(blobBytes + new FileInfo(path).Length); }
        var inputs = plan.Inputs.ToDictionary(i => ModPaths.Key(i.RelativePath), StringComparer.OrdinalIgnoreCase);
        foreach (var c in plan.Files) { var input = inputs[ModPaths.Key(c.Path)]; Need(input.SourcePath, c.NewHash); var n = new FileInfo(input.SourcePath).Length; var target = ModPaths.Under(Data, c.Path); var old = File.Exists(target) ? new FileInfo(target).Length : 0; growth = checked(growth + Math.Max(0, n - old)); largest = Math.Max(largest, n); }
        foreach (var key in affected) { var rel = Registry.Paths.TryGetValue(key, out var p) ? p.RelativePath : inputs[key].RelativePath; var target = ModPaths.Under(Data, rel); if (File.Exists(target)) Need(target, Hashing.Sha256(target)); }
        foreach (var path in new[] { RegistryPath, StatePath, Path.Combine(Profile, "plugins.txt"), Path.Combine(Profile, "loadorder.txt") }) if (File.Exists(path)) Need(path, Hashing.Sha256(path));
        ImportStorageBudget.Require([new(Root, blobBytes, "недостающие blobs и откат"), new(Data, checked(growth + largest), "запись победителей и временный файл"), new(Profile, 32L * 1024 * 1024, "профиль и журнал")]);
    }
    /// <summary>
    /// Guards one change. The constructor opens operation.lock with no sharing, snapshots each path
    /// into blobs and writes pending.json. Commit deletes the journal, and Dispose without Commit
    /// restores the snapshots.
    /// </summary>
    internal sealed class Transaction : IDisposable
    {
        private readonly UserModStore store; private readonly FileStream lease; private readonly List<ModSnapshot> snapshots = []; private bool committed;
        internal Transaction(UserModStore s, IEnumerable<string> paths)
        {
            // FileShare.None means another Transaction or RecoverPending cannot open the lock file
            // while this one holds it.
            store = s; Directory.CreateDirectory(s.Root); lease = new FileStream(Path.Combine(s.Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                if (File.Exists(Path.Combine(s.Root, "pending.json"))) throw new InvalidOperationException("Незавершённая операция. Используйте восстановление в управлении модами.");
                // The registry, install state and both profile lists are always snapshotted. A
                // missing file is recorded with a null hash, so rollback deletes it again.
                foreach (var path in paths.Concat([s.RegistryPath, s.StatePath, Path.Combine(s.Profile, "plugins.txt"), Path.Combine(s.Profile, "loadorder.txt")]).Distinct(StringComparer.OrdinalIgnoreCase))
                    snapshots.Add(new() { Path = Path.GetFullPath(path), Hash = File.Exists(path) ? s.Put(path) : null });
                // The journal is written before any change, so an interruption at any later point
                // leaves it behind for RecoverPending.
                AtomicJson(Path.Combine(s.Root, "pending.json"), snapshots);
            }
            catch { lease.Dispose(); throw; }
        }
        /// <summary>
        /// Deleting the journal is the commit point; after it, Dispose only releases the lock.
        /// </summary>
        internal void Commit() { File.Delete(Path.Combine(store.Root, "pending.json")); committed = true; }
        public void Dispose()
        {
            // Rollback restores the snapshots in reverse order, then re-reads the registry from
            // the restored file and prunes blobs that are no longer referenced. If a restore
            // throws, the journal stays in place for RecoverPending.
            try { if (!committed) { foreach (var s in snapshots.AsEnumerable().Reverse()) store.WriteBlob(s.Hash, s.Path); File.Delete(Path.Combine(store.Root, "pending.json")); store.Registry = store.Read(); store.PruneBlobs(); } }
            finally { lease.Dispose(); }
        }
    }
    /// <summary>
    /// Replaces base files under user layers. The constructor removes retired layers, puts the
    /// tracked base bytes back into Data and opens a Transaction. The caller then writes the new
    /// base files and calls Complete, which records the new bytes, re-applies the winners and
    /// commits. Dispose without Complete rolls back and restores the earlier Registry.
    /// </summary>
    internal sealed class BaseUpdate : IDisposable
    {
        private readonly UserModStore s;
        private readonly Transaction tx;
        /// <summary>
        /// before is the registry at the start; working also carries retired-layer removals and
        /// newly tracked paths.
        /// </summary>
        private readonly UserModRegistry before;
        private readonly UserModRegistry working;
        /// <summary>Archive-matched layers keyed by normalized path and preserved through base-only updates.</summary>
        private readonly Dictionary<string, string> layerOwners = new(StringComparer.OrdinalIgnoreCase);
        internal IReadOnlyCollection<string> LayerUpdateKeys => layerOwners.Keys;
        /// <summary>
        /// Keys whose current Data bytes Complete will record.
        /// </summary>
        private readonly List<string> scope;
        /// <summary>
        /// Normalized keys of the additional and retired-layer paths that lie under Data.
        /// </summary>
        private readonly HashSet<string> affectedData;
        private bool completed;
        internal BaseUpdate(UserModStore store,
            IEnumerable<string> additionalPaths,
            IEnumerable<UpdateRetiredLayerDefinition>? retiredLayers = null,
            bool cacheIncomingBase = false,
            IEnumerable<UpdateFileDefinition>? matchingLayers = null)
        {
            s = store; before = Clone(s.Registry); working = Clone(before);
            // Capture only user layers whose current bytes match the incoming package.
            foreach (var layer in matchingLayers ?? [])
            {
                var key = ModPaths.Key(layer.RelativePath);
                // A layer is matched only when a mod, not base, currently wins the path and its
                // hash equals the incoming file's expected current hash.
                var (owner, hash) = s.Winner(before, key);
                if (owner != "base" && string.Equals(hash, layer.MatchCurrentSha256, StringComparison.OrdinalIgnoreCase)) layerOwners[key] = owner;
            }
            var paths = additionalPaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var rule in retiredLayers ?? [])
            {
                var key = ModPaths.Key(rule.RelativePath);
                if (!working.Paths.TryGetValue(key, out var path)) continue;
                // A rule without an identity applies to every mod. A mod's entry is retired only
                // when it matches the rule: a deletion entry when ExpectedAbsent is set, otherwise
                // a hash equal to ExpectedSha256. Its Data path is added so the transaction covers
                // it.
                foreach (var mod in working.Mods.Where(m => rule.ModIdentity is null || m.Identity.Equals(rule.ModIdentity, StringComparison.OrdinalIgnoreCase)))
                    if (mod.Files.TryGetValue(key, out var hash) && (rule.ExpectedAbsent ? hash is null : hash is not null && hash.Equals(rule.ExpectedSha256, StringComparison.OrdinalIgnoreCase)))
                    {
                        mod.Files.Remove(key); path.Owners.Remove(mod.Id);
                        if (path.PinnedOwner == mod.Id) { path.PinnedOwner = null; path.PinnedHash = null; }
                        paths.Add(ModPaths.Under(s.Data, path.RelativePath));
                    }
            }
            paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            affectedData = paths.Where(p => p.StartsWith(s.Data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).Select(p => ModPaths.Key(Path.GetRelativePath(s.Data, p))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // With cacheIncomingBase every affected Data key is in scope, so untracked paths start
            // being tracked; otherwise only paths already tracked are in scope.
            scope = cacheIncomingBase ? affectedData.ToList() : before.Paths.Keys.Where(affectedData.Contains).ToList();
            // Only tracked keys in scope are checked against their current winners before anything
            // is written.
            s.VerifyCurrent(scope.Where(before.Paths.ContainsKey));
            // Reserve rollback space for every affected file plus the registry, install state and profile files.
            long rollback = 0; foreach (var path in paths.Concat(new[] { s.StatePath, s.RegistryPath, Path.Combine(s.Profile, "plugins.txt"), Path.Combine(s.Profile, "loadorder.txt") }).Distinct(StringComparer.OrdinalIgnoreCase)) if (File.Exists(path)) rollback = checked(rollback + new FileInfo(path).Length);
            // Tracking a pre-existing base file may keep it either already present or copy it from
            // the existing base blob during the transaction. Reserve the larger rather than both.
            long baseCacheAllowance = 0; foreach (var key in scope) if (before.Paths.TryGetValue(key, out var snapshot) && snapshot.BaseHash != null && File.Exists(s.Blob(snapshot.BaseHash))) baseCacheAllowance = checked(baseCacheAllowance + new FileInfo(s.Blob(snapshot.BaseHash)!).Length);
            // Root needs room for the rollback copies. Data needs the larger of the rollback total
            // and the base blobs to restore.
            ImportStorageBudget.Require([new(s.Root, rollback, "откат затронутых файлов"), new(s.Data, Math.Max(rollback, baseCacheAllowance), "восстановление нижнего слоя")]);
            tx = new(s, paths);
            try
            {
                foreach (var key in scope)
                {
                    // Tracked paths get their base bytes back in Data, so the caller's writes
                    // replace the base layer rather than a user layer. An untracked path gets a
                    // new entry with base as its sole owner and a relative path taken from the
                    // matching absolute path.
                    if (before.Paths.TryGetValue(key, out var p)) s.WriteBlob(p.BaseHash, ModPaths.Under(s.Data, p.RelativePath));
                    else working.Paths[key] = new()
                    {
                        RelativePath = Path.GetRelativePath(s.Data, paths.First(path => path.StartsWith(s.Data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && ModPaths.Key(Path.GetRelativePath(s.Data, path)) == key)),
                        Owners = ["base"]
                    };
                }
            }
            catch { tx.Dispose(); throw; }
        }
        internal void Complete()
        {
            // Source names are rebuilt because the install state may have changed.
            s.sourceIndex = null;
            var final = Clone(working);
            foreach (var key in scope)
            {
                var p = final.Paths[key];
                var current = ModPaths.Under(s.Data, p.RelativePath);
                // The bytes now in Data are stored as a blob; an absent file records null.
                var hash = File.Exists(current) ? s.Put(current) : null;
                // For a pinned matched owner the pin is what Winner shows, so the pin takes the
                // new hash instead of the mod entry.
                if (layerOwners.TryGetValue(key, out var owner))
                {
                    // A matched user layer is not this package's new base; re-key it by the current bytes.
                    if (p.PinnedOwner == owner && p.PinnedHash is not null) p.PinnedHash = hash;
                    else final.Mods.Single(m => m.Id == owner).Files[key] = hash;
                }
                else { p.BaseHash = hash; p.BaseSource = s.KnownSource(p.RelativePath, p.BaseHash, false); }
            }
            // Writing the winners puts user layers back over the new base.
            foreach (var key in scope) s.WriteWinner(final, key);
            UserModPlugins.Synchronize(s, final, affectedData);
            // Registry is replaced before Commit here. If Commit throws, Dispose still rolls back
            // the files and then resets Registry to before.
            final.Revision++; s.Save(final); s.Registry = final; tx.Commit(); completed = true; s.PruneBlobs();
        }
        public void Dispose()
        {
            // Rolls back unless Complete committed, and always releases the lock.
            tx.Dispose();
            if (!completed) s.Registry = before;
        }
    }
}
