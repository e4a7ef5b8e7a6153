/*
 * Installs a user mod archive. The archive is opened off the UI thread, and official updates and
 * script-only installers are rejected. A FOMOD session is then built from the chosen installer, or
 * plain files are collected from the chosen Data root. Previously installed mods that match are
 * offered for reinstall, with saved FOMOD answers restored when the configuration hash is
 * unchanged. A wizard gathers the final choices and the store applies them off the UI thread.
 * Cancelling any dialog returns null, and the applying callback is set back to false in every
 * case.
 */
namespace SolmeDor;

internal static class UserModInstallation
{
    internal static async Task<OperationResult?> RunAsync(IWin32Window owner, PackageContext ctx, string game, string profile, string archivePath, Action<bool>? applying = null)
    {
        // The finally block pairs this with a call that passes false, so callers see the busy flag
        // cleared after success, an exception or a cancelled dialog.
        applying?.Invoke(true);
        try
        {
        // Opening the archive runs off the UI thread; its temporary extraction folder lives under
        // the game's .solrotor-client directory and is released when this method exits.
        using var archive = await Task.Run(() => new ModArchive(archivePath, ctx.SevenZipPath, Path.Combine(game, ".solrotor-client", "mod-temp")));
        if (archive.OfficialUpdate) throw new InvalidOperationException("Официальное обновление должно обрабатываться механизмом обновлений.");
        if (archive.HasScript && archive.Installers.Count == 0) throw new InvalidDataException("Архив использует сценарный установщик C#/Python без поддерживаемого XML FOMOD. Скрипты не запускаются; обычная распаковка всех вариантов запрещена.");
        var store = new UserModStore(ctx, game, profile);
        FomodSession? session = null;
        List<ModInput>? plain = null;
        var name = Path.GetFileNameWithoutExtension(archivePath);
        var identity = "";
        // Archives without a verified manifest go to the store's preflight check, with their
        // unpacked size and temporary root, before any installer or Data root is chosen.
        if (!archive.HasVerifiedManifest) store.PreflightArchive(archive.UnpackedBytes, archive.TempRoot);
        if (archive.Installers.Count > 0)
        {
            // The first installer is the default, and the picker appears only when the archive
            // offers more than one.
            var installer = archive.Installers[0];
            if (archive.Installers.Count > 1)
            {
                using var variants = new ModPickDialog("Выбор FOMOD", archive.Installers, false);
                if (variants.ShowDialog(owner) != DialogResult.OK) return null;
                installer = archive.Installers[variants.SelectedIndex];
            }
            var document = new FomodDocument(archive, installer);
            name = document.Name;
            identity = document.Identity;
            session = new FomodSession(document, new FomodEnvironment(game, profile));
        }
        else
        {
            var roots = archive.DataRoots();
            var root = roots[0];
            if (roots.Count > 1)
            {
                using var picker = new ModPickDialog("Выбор папки Data", roots, false);
                if (picker.ShowDialog(owner) != DialogResult.OK) return null;
                root = roots[picker.SelectedIndex];
            }
            // Archives that allow verified streaming read their plain files through the store;
            // others are listed directly from the chosen root.
            plain = await Task.Run(() => archive.CanStreamVerifiedPlain ? archive.PlainFilesVerifiedStream(root, store) : archive.PlainFiles(root));
        }
        var mode = "Separate";
        string? replace = null;
        // For plain archives the identity stays empty, so only the fingerprint can produce a match
        // here.
        var matches = store.Matches(identity, archive.Fingerprint);
        // This fallback runs only when nothing matched, and for FOMOD installs only when a
        // verified manifest lets the session resolve its target paths.
        if (matches.Count == 0 && (plain != null || (session != null && archive.HasVerifiedManifest)))
        {
            // Paths are normalised through ModPaths.Key and compared without case. A mod matches
            // when its name equals either the FOMOD name or the archive file name and it shares at
            // least one file key. For example, a mod named "foo" that owns "textures/a.dds"
            // matches Foo.7z if the archive also installs that file.
            var paths = (plain?.Select(p => p.RelativePath) ?? session!.Document.ResolvePaths(session).Select(p => p.relative)).Select(ModPaths.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var archiveName = Path.GetFileNameWithoutExtension(archivePath);
            matches = store.Registry.Mods.Where(m => (m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || m.Name.Equals(archiveName, StringComparison.OrdinalIgnoreCase)) && m.Files.Keys.Any(paths.Contains)).ToList();
        }
        if (matches.Count > 0)
        {
            // Matched mods come first and every other registered mod follows, so any installed mod
            // can be chosen as the target; SelectedIndex indexes this same list.
            var ordered = matches.Concat(store.Registry.Mods.Where(m => !matches.Any(x => x.Id == m.Id))).ToList();
            using var duplicates = new ModPickDialog("Повторная установка или новый мод", ordered.Select(m => m.Name + " · " + m.Id[..8] + (matches.Any(x => x.Id == m.Id) ? " · совпадение метаданных/хеша" : "")), true);
            if (duplicates.ShowDialog(owner) != DialogResult.OK) return null;
            mode = duplicates.Mode;
            // In "Separate" mode the install becomes a new mod and replace stays null.
            if (mode != "Separate")
            {
                var choice = ordered[duplicates.SelectedIndex];
                replace = choice.Id;
                if (session != null && choice.ConfigHash.Length > 0)
                {
                    // Saved answers are restored only when the FOMOD configuration hash is
                    // identical; otherwise the user is told to choose the components again.
                    if (choice.ConfigHash == session.Document.ConfigHash) session.Restore(choice.ConfigHash, choice.FomodSelections);
                    else SolrotorDialog.Show(owner, "Сценарий FOMOD изменился", "Сохранённые ответы не применены. Выберите компоненты заново.");
                }
            }
        }
        using var wizard = new ModWizardForm(store, archive, session, plain, name, identity, mode, replace);
        // A wizard that closes with OK but has no result is treated as a cancellation.
        if (wizard.ShowDialog(owner) != DialogResult.OK || wizard.Result == null) return null;
        return await Task.Run(() => store.Apply(wizard.Result, 0));
        }
        finally { applying?.Invoke(false); }
    }
}
/// <summary>
/// Describes one required official file by its relative path, its kind (defaulting to "official")
/// and its expected size.
/// </summary>
public sealed class OfficialFileRequirement
{
    public string RelativePath { get; set; } = "";
    public string Kind { get; set; } = "official";
    public long ExpectedSize { get; set; }
}
/// <summary>
/// Carries the outcome of an operation: the success flag, messages, missing and changed paths, an
/// optional extraction timing and statistics for the disposable cache.
/// </summary>
public sealed class OperationResult
{
    public bool Success { get; set; }
    public string Operation { get; set; } = "";
    public List<string> Messages { get; set; } = [];
    public List<string> Missing { get; set; } = [];
    public List<string> Changed { get; set; } = [];
    public long? FirstPayloadExtractionMilliseconds { get; set; }
    public string? DisposableCachePath { get; set; }
    public long DisposableCacheBytes { get; set; }
    public int DisposableCacheFiles { get; set; }
    public int UnusedVariantArchiveFiles { get; set; }
}
