using System.Runtime.CompilerServices;

namespace CalbeFen.Launcher.Tests;

/// <summary>Carpetas temporales; los datos locales del usuario (registros, launcher.json, patch-state.json) van a una de ellas.</summary>
internal static class Sandbox
{
    [ModuleInitializer]
    internal static void KeepUserDataAside() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder());

    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "calbefen-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Write(string folder, string relative, string text)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
