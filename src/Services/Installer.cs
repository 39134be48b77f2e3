using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Puts the launcher on the player's disk. The download links are the single-file
/// exe, so it ships whole and copies itself into the home — take a lone exe anywhere
/// and it installs itself the same way.
/// </summary>
public static class Installer
{
    public const string ExeName = "CalbeFen.Launcher.exe";
    public const string ShortcutName = "CalbeFen.lnk";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CalbeFen";

    /// <summary>Where the launcher keeps itself on the player's disk — per user, so no admin.</summary>
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "CalbeFen");

    /// <summary>Where it keeps its own notes to itself — the saved login, the install folder it was put in.</summary>
    public static string StateDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalbeFen");

    /// <summary>Is this running as one loose exe, rather than as the dotnet host over a folder of <c>.dll</c>s?</summary>
    public static bool IsSingleFile
    {
        get
        {
            // In a single-file bundle the assembly has no file of its own, so Location is empty.
            if (string.IsNullOrEmpty(typeof(Installer).Assembly.Location)) return true;
            var process = Environment.ProcessPath;
            return process != null
                && !string.Equals(Path.GetFileNameWithoutExtension(process), "dotnet", StringComparison.OrdinalIgnoreCase)
                && !SameFolder(AppContext.BaseDirectory, Path.GetDirectoryName(process)!);
        }
    }

    /// <summary>Already in the home it asks for.</summary>
    public static bool RunningInstalled => SameFolder(LauncherConfig.InstallRoot, InstallDir);

    /// <summary>
    /// Ask whether it goes on the disk. Never once someone has said no from this very place — a
    /// question that repeats stops being a question — and never for a local install.
    /// </summary>
    public static bool ShouldOffer(SavedAccount saved) =>
        IsSingleFile
        && !RunningInstalled
        && !LauncherConfig.IsLocalInstall
        && (saved.InstallDeclinedFrom == null || !SameFolder(saved.InstallDeclinedFrom, LauncherConfig.InstallRoot));

    /// <summary>Copies into the home and points the desktop and Start-menu icons there.</summary>
    public static string Install()
    {
        var source = Environment.ProcessPath
                     ?? throw new InvalidOperationException("No sé dónde está el launcher.");

        Directory.CreateDirectory(Path.GetDirectoryName(InstallDir)!);
        Directory.CreateDirectory(InstallDir);
        // Runs after both folders exist, so both can be checked.
        PathGuard.EnsureNoLinks(Path.GetDirectoryName(InstallDir)!, InstallDir);

        var target = Path.Combine(InstallDir, ExeName);

        // Stage and check before it's called the launcher: a half-written exe would be the one
        // thing left to restart with.
        var staging = target + ".part";
        // Overwrites a .part left behind by an earlier attempt that failed.
        File.Copy(source, staging, overwrite: true);
        if (!string.Equals(PatchTrust.HashFile(staging), PatchTrust.HashFile(source), StringComparison.Ordinal))
        {
            File.Delete(staging);
            throw new IOException("La copia del launcher no salió idéntica.");
        }
        // Replaces any exe already in the home only after the hash matched.
        File.Move(staging, target, overwrite: true);

        // What it came with goes along to its own home.
        var packaged = LauncherConfig.InstallRoot;
        foreach (var folder in new[] { "Art", "native" })
            CopyFolder(
                Path.Combine(packaged, folder),
                Path.Combine(InstallDir, folder));
        CopyIfThere(Path.Combine(packaged, "news.json"),
                    Path.Combine(InstallDir, "news.json"));

        // install.json is the server list: the one it was found with, else the one already in
        // the home, else the built-in defaults.
        var homeInstall = Path.Combine(InstallDir, "install.json");
        // False when there is no source, when it is a link, or when it is already the home file.
        bool movedIn = CopyIfThere(LauncherConfig.InstallFile, homeInstall);
        // An install.json already in the home is never replaced by the defaults.
        if (!movedIn && !File.Exists(homeInstall))
            File.WriteAllText(homeInstall, JsonSerializer.Serialize(
                new { serverUrl = LauncherConfig.BuiltInServer, patchUrl = LauncherConfig.BuiltInPatch, autoUpdate = true }),
                new UTF8Encoding(false));

        // With no game folder saved yet, remember the client found in the default place.
        if (string.IsNullOrEmpty(AccountStore.Load().GamePath))
        {
            var client = GameSession.FindDefaultClient();
            if (client != null) AccountStore.SaveGamePath(client);
        }

        // CreateShortcut only logs failures, so a missing icon never stops the install; Register
        // below can still throw.
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName), target);
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName), target);
        Register(target);

        LauncherLog.Info("Instalado en " + InstallDir);
        return target;
    }

    /// <summary>Keeps Apps &amp; features pointing at the copy that's there.</summary>
    public static void RefreshRegistration()
    {
        try
        {
            // Only the copy in the home is registered, so the entry never points at a loose exe
            // somewhere else.
            if (RunningInstalled && Environment.ProcessPath is { } exe) Register(exe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            LauncherLog.Warn("No pude actualizar la entrada de desinstalación", ex);
        }
    }

    /// <summary>
    /// Everything it put on the disk, minus the game. Whether the game goes too is asked for,
    /// since it's the one part that takes a download to replace.
    /// </summary>
    public static string Uninstall(Func<string, bool?> keepGame)
    {
        var client = GameSession.FindClient();
        var game = client == null ? null : Path.GetDirectoryName(Path.GetFullPath(client));

        // Worked out before anything is deleted, since the message at the end depends on it.
        var gameInside = game != null && IsInside(game, InstallDir);
        bool keepIt;
        if (game == null) keepIt = true;
        else
        {
            // Only an explicit no lets the game go.
            var answer = keepGame(game);
            // A null answer, such as a closed dialog, keeps the game just like yes.
            keepIt = answer != false;
        }

        foreach (var shortcut in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName),
        })
            TryDelete(shortcut);
        // A missing key is not an error, so running the uninstall twice does not fail here.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            LauncherLog.Warn("No pude borrar la entrada de desinstalación", ex);
        }

        // What it can't delete is the copy that's running right now — so the whole folder goes,
        // and the running copy goes after it. A game that is kept stays.
        var runningExe = Environment.ProcessPath;
        if (Directory.Exists(InstallDir))
            foreach (var entry in new DirectoryInfo(InstallDir).EnumerateFileSystemInfos())
            {
                // The running exe is locked, so it is skipped here and removed later by
                // ScheduleSelfDelete.
                if (runningExe != null && string.Equals(entry.FullName, Path.GetFullPath(runningExe), StringComparison.OrdinalIgnoreCase))
                    continue;
                // Keeps the game folder and any top-level entry that holds it, so with the game at
                // InstallDir\Client\Game all of Client survives.
                if (keepIt && game != null && (SameFolder(entry.FullName, game) || IsInside(game, entry.FullName)))
                    continue;
                DeleteTree(entry);
            }
        LauncherLog.Info("Desinstalado (juego " + (keepIt ? "conservado" : "borrado") + ")");

        // Its own notes to itself go with it.
        if (Directory.Exists(StateDir)) DeleteTree(new DirectoryInfo(StateDir));

        // Only the copy in InstallDir is scheduled; a launcher run from anywhere else is left
        // where it is.
        if (runningExe != null && RunningInstalled) ScheduleSelfDelete(runningExe, InstallDir);

        var message = new StringBuilder("CalbeFen se ha desinstalado.");
        // A game that was not kept and sat inside InstallDir is already gone, so it needs no line;
        // one outside was never touched, because the loop only walks InstallDir.
        if (game != null && keepIt)
            message.Append("\n\nLos archivos del juego siguen en ").Append(game).Append('.');
        else if (game != null && !gameInside)
            message.Append("\n\nEl juego está fuera de la carpeta de instalación (")
                .Append(game)
                .Append("); no lo he borrado. Bórralo a mano si ya no lo quieres.");
        return message.ToString();
    }

    public static bool IsInside(string path, string folder)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var parent = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The added separator keeps "C:\Games\CalbeFenOld" from counting as inside
        // "C:\Games\CalbeFen", and the length check means a folder is not inside itself.
        return full.StartsWith(parent, StringComparison.OrdinalIgnoreCase) && full.Length > parent.Length;
    }

    public static bool SameFolder(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
        Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Delete a file or a whole tree. A read-only file, a handle still closing — neither is
    /// worth failing the uninstall over, so they're only logged.
    /// </summary>
    public static void DeleteTree(FileSystemInfo entry)
    {
        try
        {
            // FileSystemInfo caches its state; the entry may have gone since it was enumerated.
            entry.Refresh();
            if (!entry.Exists) return;

            // Delete throws on a read-only file, so the flag is cleared first.
            if ((entry.Attributes & FileAttributes.ReadOnly) != 0)
                entry.Attributes &= ~FileAttributes.ReadOnly;

            if (entry is DirectoryInfo directory)
            {
                // A link is removed, not followed.
                if ((directory.Attributes & FileAttributes.ReparsePoint) == 0)
                    foreach (var child in directory.EnumerateFileSystemInfos())
                        DeleteTree(child);
                // Non-recursive on purpose, so a child that failed to delete leaves the folder in
                // place and its IOException is logged.
                directory.Delete(recursive: false);
            }
            else
            {
                entry.Delete();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn("No pude borrar " + entry.FullName, ex);
        }
    }

    static void Register(string exe)
    {
        // Under HKCU, so writing it needs no admin; an existing key is opened and updated.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey, writable: true);
        key!.SetValue("DisplayName", "CalbeFen");
        key.SetValue("DisplayVersion", LauncherConfig.Version);
        key.SetValue("Publisher", "CalbeFen");
        key.SetValue("DisplayIcon", $"\"{exe}\",0");
        key.SetValue("InstallLocation", InstallDir);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Kilobytes of the exe alone, clamped to the DWord range: a 70 MB exe gives 71680.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);

        // Stamped once, when it goes in; re-registering later leaves the original date.
        if (key.GetValue("InstallDate") == null)
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
    }

    static void ScheduleSelfDelete(string exe, string folder)
    {
        // cmd parses these itself; a path holding one would break the deletion — or worse, run
        // someone else's command line. It stays on the disk, which is the safe way to fail.
        if ((exe + folder).IndexOfAny(['"', '%', '^', '!', '\r', '\n']) >= 0)
        {
            LauncherLog.Warn("Ruta con caracteres que cmd interpreta; " + folder + " queda para borrar a mano", null);
            return;
        }

        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        var ping = Path.Combine(Environment.SystemDirectory, "PING.EXE");
        var psi = new System.Diagnostics.ProcessStartInfo(cmd)
        {
            Arguments = $"/d /q /c \"\"{ping}\" -n 4 127.0.0.1 >nul & del /f /q \"{exe}\" & rmdir \"{folder}\" 2>nul\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.SystemDirectory,
        };
        // It is not waited on; the handle is disposed right away.
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    static bool CopyIfThere(string source, string target)
    {
        // A link is never copied through.
        var from = new FileInfo(source);
        if (!from.Exists || (from.Attributes & FileAttributes.ReparsePoint) != 0)
            return false;
        if (SameFolder(source, target)) return false;
        File.Copy(source, target, overwrite: true);
        return true;
    }

    static void CopyFolder(string source, string target)
    {
        var from = new DirectoryInfo(source);
        if (!from.Exists || (from.Attributes & FileAttributes.ReparsePoint) != 0) return;
        if (SameFolder(source, target)) return;

        Directory.CreateDirectory(target);
        // Only top-level files are copied; subfolders of Art and native are not.
        foreach (var file in from.EnumerateFiles())
            CopyIfThere(file.FullName, Path.Combine(target, file.Name));
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn("No pude borrar " + path, ex);
        }
    }

    static void CreateShortcut(string path, string target)
    {
        try
        {
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(target);
                link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
                link.SetDescription("CalbeFen");
                link.SetIconLocation(target, 0);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
            }
            finally
            {
                // Releases the COM object even when Save throws.
                Marshal.FinalReleaseComObject(link);
            }
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or InvalidCastException)
        {
            LauncherLog.Warn("No pude crear el acceso directo " + path, ex);
        }
    }

    // --- The only Windows shortcut API without an external dependency. ---

    /// <summary>A <c>.lnk</c> by hand — there's no managed way, and a package would be the
    /// whole reason this launcher has none.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink;

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        /// <summary>
        /// The methods must stay in this order, unused ones included, because COM calls go by slot
        /// position in the vtable; removing or reordering one makes every later call land in the
        /// wrong method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, nint data, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
