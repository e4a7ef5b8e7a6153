/*
 * Reads plugin file headers to learn each plugin's master flag and master list, and uses them to
 * check and rewrite a profile's plugins.txt and loadorder.txt when user mods add or remove
 * plugins. Inspect only produces warnings before installation. Synchronize drops managed plugins
 * whose files are gone, inserts new plugins after their masters and known neighbours, and disables
 * active plugins with inactive or missing masters. It then reorders every name so masters precede
 * their dependants, writes both files, and refreshes the registry and any saved install state.
 * ImplicitActive supplies the plugins counted as active without a star.
 */
using System.Text.Json;

namespace SolmeDor;

// Чтение заголовков плагинов и коррекция masters/plugins/loadorder для пользовательских модов.
internal sealed class ModPluginHeader
{
    /// <summary>
    /// Set from bit 0 of the header flags.
    /// </summary>
    internal bool Master;
    internal List<string> Masters = [];

    /// <summary>
    /// Reads the 24-byte record header (signature, uint32 data size, uint32 flags, then bytes
    /// skipped by the seek), then walks subrecords of a 4-byte type and a uint16 length, collecting
    /// MAST names in file order; any malformed header throws InvalidDataException.
    /// </summary>
    internal static ModPluginHeader Read(string path)
    {
        using FileStream fs = File.OpenRead(path);
        using BinaryReader br = new(fs);
        if (fs.Length < 24 || System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)) != "TES4")
            throw new InvalidDataException("Некорректный TES4-заголовок: " + Path.GetFileName(path));
        uint size = br.ReadUInt32();
        uint flags = br.ReadUInt32();
        // Data over 0x1000000 bytes, data running past the end of the file, or flag 0x40000
        // rejects the file; the ulong sum cannot overflow.
        if (size > 0x1000000 || 24UL + size > (ulong)fs.Length || (flags & 0x40000) != 0)
            throw new InvalidDataException("Неподдерживаемый TES4-заголовок: " + Path.GetFileName(path));
        ModPluginHeader h = new() { Master = (flags & 1) != 0 };
        fs.Position = 24;
        long end = 24 + size;
        // A subrecord header needs 6 bytes, so fewer trailing bytes are ignored.
        while (fs.Position + 6 <= end)
        {
            string type = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)); int length = br.ReadUInt16();
            // XXXX carries a 4-byte length for the next subrecord, whose own 16-bit length is read
            // and discarded; the checked cast throws OverflowException above int.MaxValue.
            if (type == "XXXX")
            {
                if (length != 4) throw new InvalidDataException("Некорректный XXXX в TES4.");
                length = checked((int)br.ReadUInt32());
                type = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                br.ReadUInt16();
            }
            // A subrecord may not extend past the header data.
            if (fs.Position + length > end) throw new InvalidDataException("Повреждён TES4.");
            byte[] data = br.ReadBytes(length);
            if (type == "MAST")
            {
                // Trailing NULs are trimmed; a name failing ModPaths.Plugin rejects the whole
                // file, while other subrecord types are read and ignored.
                string master = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');
                if (!ModPaths.Plugin(master)) throw new InvalidDataException("Недопустимое имя master.");
                h.Masters.Add(master);
            }
        }
        return h;
    }
}

internal static class UserModPlugins
{
    /// <summary>
    /// Combines the five fixed base names with the normalized entries of the game's .ccc file,
    /// keeping only those present under Data, compared case-insensitively.
    /// </summary>
    internal static HashSet<string> ImplicitActive(string game)
    {
        return new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" }
            .Concat(PluginProfileSynchronizer.ReadEntries(Path.Combine(game, "Skyrim.ccc")).Select(PluginProfileSynchronizer.NormalizePluginName))
            .Where(n => File.Exists(ModPaths.Under(Path.Combine(game, "Data"), n)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns warnings without changing files; each planned plugin's header is read from its
    /// source path, so a bad header throws instead of warning.
    /// </summary>
    internal static List<string> Inspect(PackageContext ctx, string game, string profile,
        List<ModInput> inputs)
    {
        List<string> warnings = [];
        // ToDictionary throws if two inputs share a relative path ignoring case.
        Dictionary<string, ModInput> planned = inputs
            .Where(i => ModPaths.Plugin(i.RelativePath))
            .ToDictionary(i => i.RelativePath, StringComparer.OrdinalIgnoreCase);
        // Nothing to inspect, so no warnings at all, not even the general note below.
        if (planned.Count == 0) return warnings;
        // Active means a starred plugins.txt line.
        HashSet<string> active = PluginProfileSynchronizer.ReadEntries(Path.Combine(profile, "plugins.txt"))
            .Where(x => x.StartsWith('*'))
            .Select(x => x.TrimStart('*')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        active.UnionWith(ImplicitActive(game));
        foreach (KeyValuePair<string, ModInput> item in planned)
        {
            ModPluginHeader header = ModPluginHeader.Read(item.Value.SourcePath);
            foreach (string req in header.Masters)
            {
                // A master planned in the same batch counts as present and active; otherwise a
                // master missing from Data warns as missing, and an inactive one other than the
                // two base files warns to check it.
                if (!planned.ContainsKey(req) && !File.Exists(ModPaths.Under(Path.Combine(game, "Data"), req)))
                    warnings.Add(item.Key + ": отсутствует master " + req + "; плагин останется отключённым.");
                else if (!planned.ContainsKey(req) && !active.Contains(req) &&
                    req != "Skyrim.esm" &&
                    req != "Update.esm")
                    warnings.Add(item.Key + ": проверьте активность master " + req + ".");
            }
            // Plugins the context's plugin plans do not list get a note that only masters and
            // plugin type decide their position.
            if (!ctx.PluginPlans.Plugins.Any(p => p.Name.Equals(item.Key, StringComparison.OrdinalIgnoreCase)))
                warnings.Add(item.Key + ": позиция определяется по masters и типу плагина. Сортировка конфликтов записей и правила LOOT для неизвестного плагина не выполняются.");
        }
        if (planned.Count > 0)
            warnings.Add("Порядок плагинов и приоритет отдельных файлов — разные механизмы. Содержимое BSA и конфликты записей ESP/ESM/ESL не сравниваются.");
        return warnings;
    }

    /// <summary>
    /// With changedDataPaths null it always runs; a supplied list containing no plugin path skips
    /// all work.
    /// </summary>
    internal static void Synchronize(UserModStore store, UserModRegistry registry,
        IEnumerable<string>? changedDataPaths = null)
    {
        if (changedDataPaths != null && !changedDataPaths.Any(ModPaths.Plugin)) return;
        string profilePath = Path.Combine(store.Profile, "plugins.txt");
        string orderPath = Path.Combine(store.Profile, "loadorder.txt");
        List<string> lines = PluginProfileSynchronizer.ReadEntries(profilePath);
        // loadorder entries are normalized, while plugins.txt lines keep their star prefix.
        List<string> order = PluginProfileSynchronizer.ReadEntries(orderPath).Select(PluginProfileSynchronizer.NormalizePluginName).ToList();
        List<string> regular = registry.Mods
            .SelectMany(m => m.Files.Keys)
            .Where(ModPaths.Plugin)
            .Select(k => registry.Paths[k].RelativePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Previously managed plugins are included so those whose files have disappeared are
        // removed from both lists.
        List<string> candidate = registry.ManagedPlugins.Concat(regular).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string name in candidate)
            if (!File.Exists(ModPaths.Under(store.Data, name)))
            {
                lines.RemoveAll(x => PluginProfileSynchronizer.NormalizePluginName(x).Equals(name, StringComparison.OrdinalIgnoreCase));
                order.RemoveAll(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
        // New plugins are those on disk but without any plugins.txt line.
        List<string> candidates = regular.Where(n => File.Exists(ModPaths.Under(store.Data, n)) &&
            !lines.Any(l => PluginProfileSynchronizer.NormalizePluginName(l).Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
        Dictionary<string, ModPluginHeader> headers = candidates.ToDictionary(n => n, n => ModPluginHeader.Read(ModPaths.Under(store.Data, n)), StringComparer.OrdinalIgnoreCase);
        HashSet<string> active = lines.Where(l => l.StartsWith('*')).Select(l => l.TrimStart('*')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        active.UnionWith(ImplicitActive(store.Game));
        // Each pass places candidates whose masters are not still pending; a pass that places
        // nothing means a cycle. Example: new A has master new B; if A is visited first it is
        // skipped, B is placed, and the next pass places A.
        while (candidates.Count > 0)
        {
            bool advanced = false;
            foreach (string n in candidates.ToList())
            {
                ModPluginHeader header = headers[n];
                if (header.Masters.Any(m => candidates.Contains(m, StringComparer.OrdinalIgnoreCase))) continue;
                // A plugin with no masters is enabled; otherwise every master must be active and
                // on disk.
                bool enabled = header.Masters.All(m => active.Contains(m) && File.Exists(ModPaths.Under(store.Data, m)));
                int after = -1;
                List<string> known = store.Context.PluginPlans.Plans.SelectMany(p => p.OrderedEnabled).ToList();
                int pos = known.FindIndex(p => p.Equals(n, StringComparison.OrdinalIgnoreCase));
                // Starts just after the nearest plugin preceding it in the plans' enabled order
                // that already appears in loadorder.
                for (int i = pos - 1; pos >= 0 && i >= 0; i--)
                {
                    after = order.FindIndex(p => p.Equals(known[i], StringComparison.OrdinalIgnoreCase));
                    if (after >= 0) break;
                }
                foreach (string req in header.Masters)
                {
                    // Never before any of its masters.
                    after = Math.Max(after, order.FindIndex(p => p.Equals(req, StringComparison.OrdinalIgnoreCase)));
                }
                // A non-master plugin goes after the last master-flagged plugin present in
                // loadorder.
                if (!header.Master)
                    for (int i = 0; i < order.Count; i++)
                    {
                        string other = ModPaths.Under(store.Data, order[i]);
                        if (File.Exists(other) && ModPluginHeader.Read(other).Master)
                            after = Math.Max(after, i);
                    }
                // after = -1 gives index 0; the result is clamped to order.Count.
                int index = Math.Min(order.Count, Math.Max(0, after + 1));
                order.Insert(index, n);
                // The plugins.txt line goes before the line of the plugin that follows it in
                // loadorder, or at the end if there is none.
                int line = index < order.Count - 1 ? lines.FindIndex(l => PluginProfileSynchronizer.NormalizePluginName(l)
                    .Equals(order[index + 1], StringComparison.OrdinalIgnoreCase)) : lines.Count;
                if (line < 0) line = lines.Count;
                lines.Insert(line, (enabled ? "*" : "") + n);
                // Later candidates depending on this plugin can then be enabled.
                if (enabled) active.Add(n);
                candidates.Remove(n); advanced = true;
            }
            if (!advanced) throw new InvalidDataException("Цикл masters у новых плагинов. Установка отменена.");
        }
        // Зависимый активный plugin никогда не создаётся из-за отсутствующего/отключённого master.
        bool changed;
        // Disabling one plugin can invalidate others that depend on it, so passes repeat until
        // nothing changes.
        do
        {
            changed = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!lines[i].StartsWith('*')) continue;
                string plugin = lines[i].TrimStart('*');
                string file = ModPaths.Under(store.Data, plugin);
                // Starred entries whose file is absent are left as they are.
                if (!File.Exists(file)) continue;
                if (ModPluginHeader.Read(file).Masters.Any(m => !active.Contains(m) || !File.Exists(ModPaths.Under(store.Data, m))))
                { active.Remove(plugin); lines[i] = plugin; changed = true; }
            }
        } while (changed);
        // loadorder names come first, then names found only in plugins.txt.
        List<string> orderedNames = order.Concat(lines.Select(PluginProfileSynchronizer.NormalizePluginName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Plugins missing on disk have no header and are treated as having no masters.
        Dictionary<string, ModPluginHeader> actualHeaders = orderedNames
            .Where(n => File.Exists(ModPaths.Under(store.Data, n)))
            .ToDictionary(n => n, n => ModPluginHeader.Read(ModPaths.Under(store.Data, n)), StringComparer.OrdinalIgnoreCase);
        HashSet<string> pending = new(orderedNames, StringComparer.OrdinalIgnoreCase);
        List<string> finalOrder = [];
        while (pending.Count > 0)
        {
            // Picks the earliest pending name none of whose masters is pending, preferring
            // master-flagged plugins; masters outside both lists never block.
            string? ready = orderedNames.Where(pending.Contains)
                .Where(n => !actualHeaders.TryGetValue(n, out ModPluginHeader? h) ||
                    !h.Masters.Any(pending.Contains))
                .OrderBy(n => actualHeaders.TryGetValue(n, out ModPluginHeader? x) && x.Master ? 0 : 1)
                .FirstOrDefault();
            if (ready == null) throw new InvalidDataException("Цикл masters в итоговом наборе плагинов. Установка отменена.");
            finalOrder.Add(ready);
            pending.Remove(ready);
        }
        // For duplicate names the first line, with its star state, wins.
        Dictionary<string, string> lineByName = lines
            .GroupBy(PluginProfileSynchronizer.NormalizePluginName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        order = finalOrder;
        // plugins.txt follows the final order but only for names that already had a line, so
        // loadorder can list more names.
        lines = finalOrder.Where(lineByName.ContainsKey).Select(n => lineByName[n]).ToList();
        Directory.CreateDirectory(store.Profile);
        // Both files get a comment header and UTF-8 without a byte-order mark.
        File.WriteAllLines(profilePath, new[] { "# Управляется Solrotor Extended; порядок плагинов синхронизирован с manifest" }.Concat(lines), new System.Text.UTF8Encoding(false));
        File.WriteAllLines(orderPath, new[] { "# Управляется Solrotor Extended; порядок плагинов синхронизирован с manifest" }.Concat(order), new System.Text.UTF8Encoding(false));
        registry.ManagedPlugins = candidate;
        // Saved state is updated only when a state file exists.
        if (File.Exists(store.StatePath))
        {
            InstallState state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(store.StatePath), JsonSupport.Options)!;
            foreach (string fileName in new[] { "plugins.txt", "loadorder.txt" })
            {
                string path = Path.Combine(store.Profile, fileName);
                ProfileFileState? profileState = state.ProfileFiles.FirstOrDefault(p => p.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
                // Hashes are recomputed from the files just written; names without a ProfileFiles
                // entry are skipped.
                if (profileState != null) profileState.InstalledHash = Hashing.Sha256(path);
            }
            if (state.ResolvedPluginPlan != null)
            {
                // The resolved plan mirrors the written lists, with OrderedEnabled holding the
                // starred names in final order.
                state.ResolvedPluginPlan.ExplicitPluginsTxt = lines;
                state.ResolvedPluginPlan.LoadOrderTxt = order;
                state.ResolvedPluginPlan.OrderedEnabled = lines.Where(l => l.StartsWith('*')).Select(l => l.TrimStart('*')).ToList();
                state.ResolvedPluginPlan.EnabledCount = state.ResolvedPluginPlan.OrderedEnabled.Count;
            }
            UserModStore.AtomicJson(store.StatePath, state);
        }
    }
}
