/*
 * Moves the running client binary into place and removes the former installer or the whole
 * package. PromoteInstaller copies the running executable into the package root under the fixed
 * client name. Running as that client, TryDeleteFormerInstaller deletes the former SolmeDor.exe
 * after its process exits. SchedulePackageRemoval checks the root with
 * IsSafePackageRootForRemoval, then starts a hidden PowerShell process that waits for the given
 * process and deletes the folder tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SolmeDor;

public static class ClientLifecycleService
{
    public const string InstalledClientFileName="Solrotor Client.exe";
    public static string InstalledClientPath(string packageRoot)=>Path.Combine(Path.GetFullPath(packageRoot),InstalledClientFileName);

    public static string PromoteInstaller(string packageRoot,string currentExecutable)
    {
        // Trimming the trailing separator lets the root compare equal to GetDirectoryName output,
        // which has none: "C:\Pkg\" becomes "C:\Pkg".
        string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot));
        string source=Path.GetFullPath(currentExecutable),destination=InstalledClientPath(root);
        if(!File.Exists(source))throw new FileNotFoundException("Не найден запускаемый SolmeDor.",source);
        if(!Path.GetDirectoryName(source)!.Equals(root,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SolmeDor должен находиться в корне распакованного пакета.");
        // When already running as the installed client, the path is returned without copying.
        if(source.Equals(destination,StringComparison.OrdinalIgnoreCase))return destination;

        // The copy goes to a uniquely named file beside the destination and is hash-checked before
        // the overwrite, so the destination is replaced only by a verified copy. After a
        // successful Move the temp file no longer exists, so the finally block deletes only
        // leftovers from a failure.
        string temp=destination+".new-"+Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(source,temp,true);
            if(!Hashing.Sha256(temp).Equals(Hashing.Sha256(source),StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Копия «Клиент Solrotor» не прошла SHA-256 проверку.");
            File.Move(temp,destination,true);
            return destination;
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }

    /// <summary>Deletes the predecessor only after it has announced full shutdown.</summary>
    public static bool TryDeleteFormerInstaller(string formerInstallerPath,string currentExecutable,int formerProcessId,out string error)
    {
        // An empty error string means success.
        error="";
        try
        {
            string formerPath=Path.GetFullPath(formerInstallerPath),currentPath=Path.GetFullPath(currentExecutable);
            if(formerPath.Equals(currentPath,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Текущий Solrotor Client не может удалить сам себя.");
            // Cleanup is limited to deleting a file named exactly SolmeDor.exe that sits beside the
            // installed client.
            if(!Path.GetDirectoryName(formerPath)!.Equals(Path.GetDirectoryName(currentPath),StringComparison.OrdinalIgnoreCase)
               ||!Path.GetFileName(formerPath).Equals("SolmeDor.exe",StringComparison.OrdinalIgnoreCase)
               ||!Path.GetFileName(currentPath).Equals(InstalledClientFileName,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Отклонён небезопасный путь очистки старого инсталлятора.");

            // The wait is skipped for a non-positive id or this process's own id, and lasts at
            // most 30 seconds. GetProcessById throws ArgumentException when the process has
            // already exited. After a timeout, deletion is still attempted; a locked file makes
            // Delete throw, and the method returns false with that message.
            if(formerProcessId>0&&formerProcessId!=Environment.ProcessId)
            {
                try
                {
                    using var wait=Process.GetProcessById(formerProcessId);
                    wait.WaitForExit(30_000);
                }
                catch(ArgumentException){}
            }
            if(File.Exists(formerPath))File.Delete(formerPath);
            return true;
        }
        catch(Exception ex){error=ex.Message;return false;}
    }

    /// <summary>Rejects non-package roots before a detached process removes a tree.</summary>
    public static bool IsSafePackageRootForRemoval(string? packageRoot)
    {
        try
        {
            // A null root becomes "", which GetFullPath rejects, so the catch returns false.
            string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot??""));
            string? volumeRoot=Path.TrimEndingDirectorySeparator(Path.GetPathRoot(root)??"");
            var info=new DirectoryInfo(root);
            // A volume root, or any path without a parent, is refused.
            if(root.Equals(volumeRoot,StringComparison.OrdinalIgnoreCase)||info.Parent is null)return false;
            // Removal is limited to Solrotor's package directories, even if a
            // malformed manifest file exists elsewhere.
            if(!info.Name.StartsWith("Solrotor-Extended",StringComparison.OrdinalIgnoreCase)
                &&!info.Name.StartsWith("Solrotor Extended",StringComparison.OrdinalIgnoreCase))return false;
            // All four markers must exist: the manifest, the manifests and payload folders, and
            // the installed client.
            return File.Exists(Path.Combine(root,"package.json"))&&Directory.Exists(Path.Combine(root,"manifests"))
                &&Directory.Exists(Path.Combine(root,"payload"))&&File.Exists(InstalledClientPath(root));
        }
        catch{return false;}
    }

    /// <summary>Schedules package removal after a verified local handoff.</summary>
    public static void SchedulePackageRemoval(string packageRoot,int processId)
    {
        string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot));
        if(!IsSafePackageRootForRemoval(root))throw new InvalidOperationException("Автоудаление клиента остановлено: корень пакета не прошёл защитную проверку: "+root);
        // Single quotes end a PowerShell single-quoted literal and are escaped by doubling; the
        // typographic single quotes PowerShell also accepts as quotes are doubled too. For
        // example, a'b becomes a''b.
        string escaped=root.Replace("'","''").Replace("\u2018","\u2018\u2018").Replace("\u2019","\u2019\u2019").Replace("\u201A","\u201A\u201A").Replace("\u201B","\u201B\u201B");
        // The script waits up to 60 seconds for the process, pauses 750 ms and removes the tree.
        // Errors are suppressed, so a failed removal is not reported.
        string command="$ErrorActionPreference='SilentlyContinue'; try { Wait-Process -Id "+processId+" -Timeout 60 } catch {}; Start-Sleep -Milliseconds 750; Remove-Item -LiteralPath '"+escaped+"' -Recurse -Force";
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // path needs no command-line quoting.
        string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        Process.Start(new ProcessStartInfo("powershell.exe")
        {UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,
         ArgumentList={"-NoProfile","-NonInteractive","-WindowStyle","Hidden","-EncodedCommand",encoded}});
    }
}
