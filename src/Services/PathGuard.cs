using System.IO;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Rutas que vienen de fuera (el manifiesto firmado, las constantes de <see cref="LaunchGuard"/>):
/// se comprueban antes de tocar el disco, para que ninguna salga de la carpeta del juego.
/// </summary>
public static class PathGuard
{
    /// <summary>Los caracteres que Windows no admite en un nombre de archivo.</summary>
    private static readonly char[] Forbidden = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Una ruta del manifiesto: separada por <c>/</c>, relativa, sin <c>\</c> ni <c>:</c>, sin
    /// tramos vacíos, <c>.</c> o <c>..</c>, y sin caracteres que Windows prohíbe.
    /// </summary>
    public static bool IsSafeRelative(string? path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
            return false;
        foreach (var segment in path.Split('/'))
        {
            if (segment is "" or "." or ".." ||
                segment.IndexOfAny(Forbidden) >= 0 ||
                segment.Any(c => c < ' '))
                return false;
        }
        return true;
    }

    /// <summary>La ruta completa de <paramref name="relative"/> bajo <paramref name="root"/>; lanza si no es segura o se sale de ella.</summary>
    public static string Resolve(string root, string relative)
    {
        if (!IsSafeRelative(relative))
            throw new IOException($"Ruta no válida: {relative}");
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!Installer.IsInside(full, root))
            throw new IOException($"{relative} queda fuera de {root}");
        return full;
    }

    /// <summary>Lanza <see cref="IOException"/> si alguna de las carpetas que existen es un enlace.</summary>
    public static void EnsureNoLinks(params string[] folders)
    {
        foreach (var folder in folders)
        {
            var info = new DirectoryInfo(folder);
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException($"{folder} es un enlace; no instalo a través de él.");
        }
    }
}
