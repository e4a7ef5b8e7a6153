/*
 * Records user-installed mods, the files each one supplies and which source wins each path, and
 * provides a dialog for reviewing and changing those choices. Each mod maps relative paths to
 * hashes, and each path keeps its base file, an optional pinned hash with its owner, and its
 * owners. The dialog builds a UserModStore for one game and profile, lists its mods, and shows a
 * grid of the selected mod's files with a source picker on each row. Every action goes through
 * Run, which calls the store, then rebuilds the store and list and reselects the same mod.
 */
namespace SolmeDor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;


// ── Пользовательские моды: журнал, планирование и откат ─────────────────────
internal sealed class UserModRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Identity { get; set; } = "";
    public string ArchiveHash { get; set; } = "";
    public string ConfigHash { get; set; } = "";
    public List<string> FomodSelections { get; set; } = [];
    public long Sequence { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Maps each relative path to the hash this mod supplies. A null value means the mod deletes
    /// that resource, and the dialog labels that choice as a removal.
    /// </summary>
    public Dictionary<string, string?> Files { get; set; } = [];
}
internal sealed class UserModPath
{
    public string RelativePath { get; set; } = "";
    public string BaseSource { get; set; } = "Неизвестный источник";
    public string? BaseHash { get; set; }
    /// <summary>
    /// When the pinned hash and owner are both set, the dialog offers a saved previous version for
    /// that owner and labels the owner's normal entry as the new version.
    /// </summary>
    public string? PinnedHash { get; set; }
    public string? PinnedOwner { get; set; }
    public List<string> Owners { get; set; } = [];
}
internal sealed class UserModRegistry
{
    public int FormatVersion { get; set; } = 1;
    public long Revision { get; set; }
    public long Sequence { get; set; }
    public List<UserModRecord> Mods { get; set; } = [];
    public Dictionary<string, UserModPath> Paths { get; set; } = [];
    public List<string> ManagedPlugins { get; set; } = [];
}
internal sealed class ModConflict
{
    internal string Path = "", NewHash = "", CurrentSource = "", NewSource = "";
    internal string? CurrentHash;
    internal bool UseNew = true;
    /// <summary>
    /// Hashes compare case-insensitively, so "AB12" and "ab12" are identical. With no current file
    /// (CurrentHash null), both Identical and Conflict are false.
    /// </summary>
    internal bool Identical => CurrentHash != null && CurrentHash.Equals(NewHash, StringComparison.OrdinalIgnoreCase);
    internal bool Conflict => CurrentHash != null && !Identical;
}
internal sealed class UserModPlan
{
    internal string Name = "", Identity = "", ArchiveHash = "", ConfigHash = "", Mode = "Separate";
    internal string? TargetId;
    internal long Revision;
    internal List<string> Selections = [];
    internal List<ModInput> Inputs = [];
    internal List<ModConflict> Files = [];
    internal List<ModSnapshot> Removals = [];
    internal List<string> Warnings = [];
    internal List<string> RetiredPaths = [];
}
internal sealed class ModSnapshot { public string Path { get; set; } = ""; public string? Hash { get; set; } }

internal sealed class UserModsForm : ModDialog
{
    /// <summary>
    /// Not readonly because Reload replaces it with a fresh instance after every action.
    /// </summary>
    UserModStore store;
    readonly PackageContext ctx;
    readonly string game, profile;
    readonly ListBox mods;
    readonly DataGridView files;
    internal UserModsForm(PackageContext ctx, string game, string profile) : base("Мои моды · файлы и конфликты")
    {
        this.ctx = ctx; this.game = game; this.profile = profile;
        store = new UserModStore(ctx, game, profile);
        Subheading.Text = "Выберите мод и используемую версию файла. Отключение сохраняет приоритет; удаление возвращает следующего действующего владельца.";
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28)); split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
        Body.Controls.Add(split);
        mods = List(); mods.SelectedIndexChanged += (_, _) => ShowFiles(); split.Controls.Add(mods, 0, 0);
        files = Grid();
        files.Columns.Add(new DataGridViewTextBoxColumn { Name = "Path", HeaderText = "Файл", ReadOnly = true, FillWeight = 42 });
        files.Columns.Add(new DataGridViewTextBoxColumn { Name = "Current", HeaderText = "Используется сейчас", ReadOnly = true, FillWeight = 28 });
        files.Columns.Add(new DataGridViewComboBoxColumn { Name = "Owner", HeaderText = "Выбрать источник", DisplayMember = "Name", ValueMember = "Id", FillWeight = 30, FlatStyle = FlatStyle.Flat });
        // Stops the grid from throwing when a combo cell holds a value that is not in its choice
        // list.
        files.DataError += (_, e) => e.ThrowException = false;
        split.Controls.Add(files, 1, 0);
        Actions.Controls.Add(Button("Закрыть", Close, 100));
        Actions.Controls.Add(Button("Применить файлы", ApplyChoices, 185));
        Actions.Controls.Add(Button("Включить / выключить", Toggle, 205));
        Actions.Controls.Add(Button("Удалить мод", Remove, 145));
        Actions.Controls.Add(Button("Восстановить операцию", Recover, 215));
        Reload();
    }
    /// <summary>
    /// FindIndex returns -1 for a null or unknown id, and Math.Max turns that into the first mod.
    /// With no mods, the grid is cleared directly.
    /// </summary>
    void Reload(string? id = null)
    {
        store = new UserModStore(ctx, game, profile); mods.Items.Clear();
        foreach (var m in store.Registry.Mods) mods.Items.Add(new Item { Record = m });
        if (mods.Items.Count > 0) mods.SelectedIndex = Math.Max(0, store.Registry.Mods.FindIndex(m => m.Id == id));
        else files.Rows.Clear();
    }
    /// <summary>
    /// Lists the selected mod's files in path order, and every file key must have an entry in
    /// Registry.Paths. Choices are the enabled mods that also supply the path, then "base". A
    /// "pinned:" entry is added only when the pinned owner is among those enabled choices.
    /// </summary>
    void ShowFiles()
    {
        files.Rows.Clear(); if (mods.SelectedItem is not Item selected) return;
        foreach (var rel in selected.Record.Files.Keys.OrderBy(x => x)) {
            var path = store.Registry.Paths[rel]; var winner = store.Winner(store.Registry, rel);
            var choices = store.Registry.Mods.Where(m => m.Enabled && m.Files.ContainsKey(rel))
                .Select(m => new FileOwnerChoice { Id = m.Id, Name = m.Name + (m.Files[rel] == null ? " (удаление ресурса)" : path.PinnedOwner == m.Id ? " (новая версия)" : "") }).ToList();
            choices.Add(new FileOwnerChoice { Id = "base", Name = path.BaseHash == null ? "Базовый файл отсутствует" : path.BaseSource });
            if (path.PinnedHash != null && path.PinnedOwner != null && choices.Any(o => o.Id == path.PinnedOwner))
                choices.Add(new FileOwnerChoice { Id = "pinned:" + path.PinnedOwner, Name = "Сохранённая прежняя версия" });
            int row = files.Rows.Add(); var r = files.Rows[row]; r.Tag = rel; r.Cells[0].Value = path.RelativePath;
            r.Cells[1].Value = store.OwnerName(store.Registry, rel, winner.Owner) + (path.PinnedHash != null && path.PinnedOwner == winner.Owner ? " (сохранённая прежняя версия)" : "");
            var cell = (DataGridViewComboBoxCell)r.Cells[2]; cell.DataSource = choices; cell.DisplayMember = "Name"; cell.ValueMember = "Id";
            // When a pinned hash exists and the winner is the pinned owner, the pinned entry is
            // selected. For example, winner "m1" with PinnedOwner "m1" gives "pinned:m1".
            // Otherwise the winner's plain id is selected.
            cell.Value = path.PinnedHash != null && path.PinnedOwner == winner.Owner ? "pinned:" + winner.Owner : winner.Owner;
            r.Cells[0].ToolTipText = path.RelativePath;
        }
    }
    /// <summary>
    /// The selected id is read before the action so the same mod can be reselected after Reload. If
    /// the action throws, the message is shown and no reload happens.
    /// </summary>
    void Run(Action action) { try { var id = (mods.SelectedItem as Item)?.Record.Id; action(); Reload(id); } catch (Exception ex) { SolrotorDialog.Show(this, "Операция остановлена", ex.Message); } }
    void ApplyChoices()
    {
        // Commits an in-progress combo edit so its value is read in the loop below.
        files.EndEdit();
        var changes = new Dictionary<string, string>();
        // A row is sent when its chosen id differs from the current winner. Paths with a pinned
        // hash are always sent, because picking the owner's plain entry instead of its pinned one
        // leaves the winner id unchanged.
        foreach (DataGridViewRow row in files.Rows) if (row.Tag is string rel && row.Cells[2].Value is string id
            && (store.Winner(store.Registry, rel).Owner != id || store.Registry.Paths[rel].PinnedHash != null)) changes[rel] = id;
        if (changes.Count > 0) Run(() => store.SelectOwners(changes));
    }
    /// <summary>
    /// The store receives "Disable" for an enabled mod and "Enable" otherwise.
    /// </summary>
    void Toggle() { if (mods.SelectedItem is Item i) Run(() => store.Change(i.Record.Id, i.Record.Enabled ? "Disable" : "Enable")); }
    void Remove()
    {
        if (mods.SelectedItem is Item i && SolrotorDialog.Confirm(this, "Удалить пользовательский мод", i.Record.Name + " будет удалён из реестра. Чужие файлы сохранятся; для совпадающих путей вернётся следующий действующий источник.", "Удалить мод"))
            Run(() => store.Change(i.Record.Id, "Remove"));
    }
    void Recover() => Run(store.RecoverPending);
    /// <summary>
    /// These are properties because the combo cell binds through DisplayMember and ValueMember by
    /// property name.
    /// </summary>
    sealed class FileOwnerChoice { public string Id { get; set; } = ""; public string Name { get; set; } = ""; }
    /// <summary>
    /// ToString supplies the list text and marks disabled mods.
    /// </summary>
    sealed class Item { internal UserModRecord Record = null!; public override string ToString() => Record.Name + (Record.Enabled ? "" : " [отключён]"); }
}
