/*
 * Keeps the last chosen game folder in a JSON file under the user's local application data. Load
 * falls back to defaults on any read or parse error. Save creates the folder and writes UTF-8
 * without a byte-order mark. Delete removes the file, and removes the folder only if it is then
 * empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SolmeDor;

public sealed class ClientSettings { public string LastGameRoot { get; set; } = ""; }

/// <summary>Stores local UI preferences outside the manifest and payload.</summary>
public static class ClientSettingsStore
{
    static string SettingsPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SolrotorClient","client-settings.json");

    /// <summary>Missing or damaged settings must never block installation.</summary>
    public static ClientSettings Load()
    {
        // A file holding JSON null deserializes to null, so it also yields default settings.
        try{return File.Exists(SettingsPath)?JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath),JsonSupport.Options)??new():new();}
        catch{return new();}
    }

    public static void Save(ClientSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath,JsonSerializer.Serialize(settings,JsonSupport.Options),new System.Text.UTF8Encoding(false));
    }

    /// <summary>Removes local account state during a client uninstall.</summary>
    public static void Delete()
    {
        if(File.Exists(SettingsPath))File.Delete(SettingsPath);
        string? folder=Path.GetDirectoryName(SettingsPath);
        // The folder is removed only when empty, so other entries in it survive.
        if(!String.IsNullOrWhiteSpace(folder)&&Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder);
    }
}
