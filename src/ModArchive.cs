/*
 * Opens a mod archive, or a bare plugin file treated as a one-entry archive, indexes its entries
 * by cleaned path, and turns a chosen root into install inputs. The constructor lists entries
 * through SevenZipService and fills the index, sizes and flags that the instance methods read,
 * deleting its private temp folder if listing fails. PlainFiles extracts selected entries into
 * that folder, while the verified-stream methods check them against an embedded FLORA manifest and
 * hand them to a UserModStore as prepared blobs. Dispose releases those blobs and removes the temp
 * folder, which holds the files that extracted inputs point to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SolmeDor;

sealed class ModArchive:IDisposable
{
readonly SevenZipService zip;
/// <summary>
/// Keys are cleaned paths compared case-insensitively; values are the raw listed paths, which are
/// what SevenZipService is given.
/// </summary>
readonly Dictionary<string,string> entries=new(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Listed unpacked size per cleaned key, used to match manifest sizes; stays empty for a bare
/// plugin.
/// </summary>
readonly Dictionary<string,long> sizes=new(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Filled by the store while streaming and handed back to it in Dispose.
/// </summary>
readonly HashSet<string> prepared=new(StringComparer.OrdinalIgnoreCase);
string? fingerprint; UserModStore? preparedStore;
internal string ArchivePath{get;}
/// <summary>
/// Hashed on first read and cached.
/// </summary>
internal string Fingerprint=>fingerprint??=Hashing.Sha256(ArchivePath);
internal string TempRoot{get;}
internal bool OfficialUpdate{get;}
internal bool HasScript{get;}
internal IReadOnlyCollection<string> Entries=>entries.Values;
internal long UnpackedBytes{get;private set;}
internal List<string> Installers{get;}=new();
internal bool HasVerifiedManifest=>entries.ContainsKey("SOLROTOR-FLORA-1.1-MANIFEST.json");
/// <summary>
/// Streaming does no installer handling, so it is offered only when no ModuleConfig.xml was found.
/// </summary>
internal bool CanStreamVerifiedPlain=>HasVerifiedManifest && Installers.Count==0;
internal ModArchive(string archive,string sevenZip):this(archive,sevenZip,null){}
internal ModArchive(string archive,string sevenZip,string? tempBase)
{
ArchivePath=Path.GetFullPath(archive);
zip=new SevenZipService(sevenZip);
// A fresh folder per instance, so two archives never share extracted files.
TempRoot=Path.Combine(tempBase ?? Path.GetTempPath(),"solrotor-mod-"+Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(TempRoot);
// Any failure below disposes the half-built instance, removing its temp folder before the
// exception propagates.
try
{
// A bare plugin becomes one entry keyed by its own file name, and the flags below keep their
// defaults.
if(ModPaths.Plugin(Path.GetFileName(archive))){entries.Add(Path.GetFileName(archive),Path.GetFileName(archive));UnpackedBytes=new FileInfo(archive).Length;return;}
// Directories are skipped; an unknown size, a total that overflows long, or two raw paths that
// clean to one key each abort the open.
foreach(var entry in zip.ListEntryDetails(archive)){var key=ModPaths.Clean(entry.Path);if(entry.IsDirectory)continue;if(entry.Size<0)throw new InvalidDataException("Неизвестен размер файла в архиве: "+key);UnpackedBytes=checked(UnpackedBytes+entry.Size);if(!entries.TryAdd(key,entry.Path))throw new InvalidDataException("Повторный путь в архиве: "+key);sizes.Add(key,entry.Size);}
OfficialUpdate=entries.ContainsKey("solrotor-update.json");
// Only a root solrotor-update.json counts; one in a subfolder rejects the archive rather than
// letting it install as an ordinary mod.
if(entries.Keys.Any(p=>p.EndsWith("/solrotor-update.json",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Манифест обновления находится во внешней папке. Для официального пакета solrotor-update.json должен быть в корне; установка как обычного мода запрещена.");
Installers.AddRange(entries.Keys.Where(p=>p.Equals("fomod/ModuleConfig.xml",StringComparison.OrdinalIgnoreCase)||p.EndsWith("/fomod/ModuleConfig.xml",StringComparison.OrdinalIgnoreCase)).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase));
HasScript=entries.Keys.Any(p=>(p.StartsWith("fomod/",StringComparison.OrdinalIgnoreCase)||p.Contains("/fomod/",StringComparison.OrdinalIgnoreCase))&&new[]{".cs",".py"}.Contains(Path.GetExtension(p),StringComparer.OrdinalIgnoreCase));
}catch{Dispose();throw;}
}
internal bool Contains(string rel) => entries.ContainsKey(ModPaths.Clean(rel));
internal string Extract(string rel)
{
rel=ModPaths.Clean(rel);
if(!entries.TryGetValue(rel,out var archived))throw new InvalidDataException("В архиве отсутствует файл: "+rel);
var file=ModPaths.Under(TempRoot,rel);
// An earlier Extract or PlainFiles batch already wrote this file, so it is reused as is.
if(File.Exists(file))return file;
Directory.CreateDirectory(Path.GetDirectoryName(file)!);
// For a bare plugin the only entry is the opened file itself, copied whole.
if(ModPaths.Plugin(Path.GetFileName(ArchivePath))){File.Copy(ArchivePath,file);return file;}
zip.ExtractEntryToFile(ArchivePath,archived,file);
return file;
}
internal string? Image(string root,string rel)
{
// Returns null for a blank or absent path instead of throwing as Extract would.
if(string.IsNullOrWhiteSpace(rel))return null;
var p=Join(root,rel);
if(!Contains(p))return null;
return Extract(p);
}
internal static string Join(string root,string rel)=>ModPaths.Clean((string.IsNullOrEmpty(root)?"":root+"/")+ModPaths.Clean(rel,true),true);
internal List<string> DataRoots()
{
// Cuts each path after its first Data segment, so "Main/Data/meshes/a.nif" gives the root
// "Main/Data"; several distinct roots are all returned.
var specified=entries.Keys.Where(p=>p.Split('/').Any(s=>s.Equals("Data",StringComparison.OrdinalIgnoreCase))).Select(p=>{var ps=p.Split('/');int i=Array.FindIndex(ps,s=>s.Equals("Data",StringComparison.OrdinalIgnoreCase));return string.Join('/',ps.Take(i+1));}).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
if(specified.Count>0)return specified;
// Companion files are ignored so a root readme does not stop a wrapper folder from being stripped.
string prefix="";var work=entries.Keys.Where(p=>!Companion(p)).ToList();
// Strips one shared top folder per pass, stopping at a known resource folder;
// "MyMod/textures/x.dds" with "MyMod/a.esp" gives prefix "MyMod" and leaves "textures/x.dds" and
// "a.esp".
while(work.Count>0 && (work.All(p=>p.Contains('/'))&&work.Select(p=>p.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase).Count()==1)){
 var top=work[0].Split('/')[0];if(DataDirectory(top))break;prefix=prefix+(prefix.Length==0?"":"/")+top;work=work.Select(p=>p.Substring(p.IndexOf('/')+1)).ToList();
}
// What remains must be resource folders or plugin-like files; an empty list also ends in the
// exception.
if(work.Count>0 && work.All(p=>p.Contains('/')?DataDirectory(p.Split('/')[0]):DataFile(p)))return new(){prefix};
throw new InvalidDataException("Не удалось однозначно определить корень Data. Нужна папка Data либо однозначная структура ресурсов Skyrim; варианты не распаковываются вслепую.");
}
static bool DataDirectory(string s)=>new[]{"meshes","textures","interface","scripts","skse","sound","music","strings","seq","mcm","grass","video","mainmenuvideo","shadersfx","calientetools","netscriptframework"}.Contains(s,StringComparer.OrdinalIgnoreCase);
static bool DataFile(string s)=>new[]{".esp",".esm",".esl",".bsa",".ini",".json",".pex",".dll"}.Contains(Path.GetExtension(s),StringComparer.OrdinalIgnoreCase);
internal static bool Companion(string p)=>p.StartsWith("fomod/",StringComparison.OrdinalIgnoreCase)||p.Contains("/fomod/",StringComparison.OrdinalIgnoreCase)||new[]{".txt",".md",".pdf"}.Contains(Path.GetExtension(p),StringComparer.OrdinalIgnoreCase)||Path.GetFileName(p).Equals("desktop.ini",StringComparison.OrdinalIgnoreCase);
internal List<ModInput> PlainFiles(string root)
{
root=ModPaths.Clean(root,true);var prefix=root.Length==0?"":root+"/";
// Companion files are dropped unless they are runtime text inside a resource folder.
var selected=entries.Keys.Where(p=>p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)&&(!Companion(p)||RuntimeText(p.Substring(prefix.Length)))).ToList();
if(!ModPaths.Plugin(Path.GetFileName(ArchivePath))){
 // Only files not yet in the temp folder are extracted, in one batch call; Extract below then
 // finds each one already present.
 var missing=selected.Where(p=>!File.Exists(ModPaths.Under(TempRoot,p))).Select(p=>entries[p]).ToList();
 if(missing.Count>0)zip.Extract(ArchivePath,TempRoot,missing);
}
return selected.Select(p=>new ModInput{RelativePath=ModPaths.Clean(p.Substring(prefix.Length)),SourcePath=Extract(p)}).ToList();
}
internal List<ModInput> PlainFilesVerifiedStream(string root,UserModStore store)
{
 if(!CanStreamVerifiedPlain)throw new InvalidOperationException("В архиве нет полного манифеста FLORA.");
 // As in PlainFiles, an empty root selects the whole archive, less the manifest itself.
 root=ModPaths.Clean(root,true);var prefix=root.Length==0?"":root+"/";
 var files=entries.Keys.Where(p=>p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)&&!p.Equals("SOLROTOR-FLORA-1.1-MANIFEST.json",StringComparison.OrdinalIgnoreCase)&&(!Companion(p)||RuntimeText(p[prefix.Length..]))).Select(p=>(Source:p,Relative:p[prefix.Length..])).ToList();
 return ResolvedFilesVerifiedStream(files,store);
}
internal List<ModInput> ResolvedFilesVerifiedStream(IReadOnlyList<(string Source,string Relative)> files,UserModStore store)
{
 if(!HasVerifiedManifest)throw new InvalidOperationException("В архиве нет полного манифеста FLORA.");
 using var doc=JsonDocument.Parse(zip.ReadTextEntry(ArchivePath,entries["SOLROTOR-FLORA-1.1-MANIFEST.json"]));
 var manifest=new Dictionary<string,(long Size,string Hash)>(StringComparer.OrdinalIgnoreCase);
 // Every manifest row needs a non-negative size, a 64-character hex hash and a cleaned path not
 // seen before.
 foreach(var v in doc.RootElement.GetProperty("entries").EnumerateArray()){var p=ModPaths.Clean(v.GetProperty("relativePath").GetString());var size=v.GetProperty("size").GetInt64();var h=v.GetProperty("sha256").GetString();if(size<0||h.Length!=64||h.Any(c=>!Uri.IsHexDigit(c))||!manifest.TryAdd(p,(size,h)))throw new InvalidDataException("Некорректный манифест FLORA.");}
 var resolved=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 // Each chosen source must exist and may be mapped to only one destination.
 foreach(var file in files){var source=ModPaths.Clean(file.Source);var rel=ModPaths.Clean(file.Relative);if(!entries.ContainsKey(source))throw new InvalidDataException("Отсутствует выбранный файл: "+source);if(!resolved.TryAdd(source,rel))throw new InvalidDataException("Один ресурс назначен нескольким путям: "+source);}
 var selected=entries.Keys.Where(resolved.ContainsKey).ToList();
 // Sizes are checked both ways: each selected file must be in the manifest, and each manifest row
 // must exist in the archive with the same size.
 foreach(var p in selected){if(!manifest.TryGetValue(p,out var m)||m.Size!=sizes[p])throw new InvalidDataException("Файл архива не соответствует манифесту: "+p);}
 foreach(var m in manifest) if(!entries.ContainsKey(m.Key)||sizes[m.Key]!=m.Value.Size)throw new InvalidDataException("Манифест содержит отсутствующий файл: "+m.Key);
 var retired=new List<ModInput>();
 // A retire rule may not target a plugin, must list at least one valid hash, and its key may not
 // clash with an installed destination or another rule.
 if(doc.RootElement.TryGetProperty("retireFiles",out var retires)){var seen=resolved.Values.Select(ModPaths.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
 foreach(var item in retires.EnumerateArray()){var rel=ModPaths.Clean(item.GetProperty("relativePath").GetString());var hashes=item.GetProperty("expectedSha256").EnumerateArray().Select(x=>x.GetString()).ToList();if(ModPaths.Plugin(rel)||hashes.Count==0||hashes.Any(h=>h==null||h.Length!=64||h.Any(c=>!Uri.IsHexDigit(c)))||!seen.Add(ModPaths.Key(rel)))throw new InvalidDataException("Некорректное правило удаления ресурса FLORA.");retired.Add(new ModInput{RelativePath=rel,RemoveExpectedHashes=hashes});}}
 // With nothing to stream, the store is not touched and only removal inputs are returned.
 if(selected.Count==0)return retired;
 store.PreflightStream(selected.Select(p=>(Relative:resolved[p],ExpectedSize:sizes[p],ExpectedSha256:manifest[p].Hash)).ToList());
 // Recorded before streaming so Dispose can release blobs prepared before a streaming failure.
 preparedStore=store;
 var inputs=new List<ModInput>();
 // The callback reads the entries from one source in the order of selected, the same order as the
 // list passed here.
 zip.StreamEntries(ArchivePath,selected.Select(p=>entries[p]).ToList(),source=>{
 foreach(var p in selected){var e=manifest[p];var blob=store.PrepareStreamBlob(source,e.Size,e.Hash,prepared);inputs.Add(new ModInput{RelativePath=resolved[p],SourcePath=blob});}
 });
 // Removal inputs follow the streamed files and carry no SourcePath.
 inputs.AddRange(retired);
 return inputs;
}
internal static bool RuntimeText(string relative)
{
 relative=ModPaths.Clean(relative);
 if(!Path.GetExtension(relative).Equals(".txt",StringComparison.OrdinalIgnoreCase))return false;
 var name=Path.GetFileNameWithoutExtension(relative);
 // Names such as "readme", "credits v2" or "license_en" are documentation and never count.
 if(new[]{"readme","read me","license","licence","credits","changelog","changes"}.Any(n=>name.Equals(n,StringComparison.OrdinalIgnoreCase)||name.StartsWith(n+" ",StringComparison.OrdinalIgnoreCase)||name.StartsWith(n+"_",StringComparison.OrdinalIgnoreCase)))return false;
 // The text file must sit inside a resource folder: "interface/translations/x.txt" qualifies, a
 // root "notes.txt" does not.
 var top=relative.IndexOf('/');return top>0&&DataDirectory(relative[..top]);
}
public void Dispose(){
 // The finally block deletes the temp folder even when releasing blobs throws.
 try{preparedStore?.ReleasePreparedBlobs(prepared);}
 finally{if(Directory.Exists(TempRoot))Directory.Delete(TempRoot,true);}
}
}

sealed class ModInput { public string RelativePath{get;set;}="";public string SourcePath{get;set;}="";
 /// <summary>
 /// Set only for retire rules: the expected hashes of the file to remove at RelativePath.
 /// </summary>
 internal List<string>? RemoveExpectedHashes{get;set;}
}
