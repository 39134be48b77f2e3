using System.IO;
using System.Text;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Diario de lo que hace el launcher: uno por día en
/// <c>%LocalAppData%\CalbeFen\logs\launcher-AAAAMMDD.log</c>, con fecha, hora y, si hubo un
/// error, su tipo, mensaje y traza.
/// </summary>
public static class LauncherLog
{
    /// <summary>
    /// One lock for every writer in this process.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>Carpeta de los registros, con el resto de datos locales del usuario.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalbeFen", "logs");

    /// <summary>
    /// Named from the local date at the moment of writing, so a session running past midnight moves
    /// to a new file.
    /// </summary>
    public static string CurrentFile =>
        Path.Combine(Folder, "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

    /// <summary>
    /// Levels are padded to five characters so the columns line up.
    /// </summary>
    public static void Info(string message) => Write("INFO ", message, null);

    public static void Warn(string message, Exception ex = null) => Write("WARN ", message, ex);

    public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

    /// <summary>Borra los diarios de hace más de dos semanas.</summary>
    public static void Prune()
    {
        // Pruning is best effort, and any failure is ignored.
        try
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(Folder, "launcher-*.log"))
            {
                // Age goes by last write time, so a file touched within 14 days is kept.
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private static void Write(string level, string message, Exception ex)
    {
        // El registro es accesorio: si no se puede escribir, se sigue sin él.
        try
        {
            var builder = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append(' ').Append(level).Append(' ').Append(message);

            if (ex != null)
            {
                builder.AppendLine()
                    .Append("    ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);

                if (ex.StackTrace != null)
                {
                    builder.AppendLine().Append(ex.StackTrace);
                }
            }
            builder.AppendLine();

            // Creating the folder and appending happen under the lock, so entries from different
            // threads do not interleave.
            lock (Sync)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(CurrentFile, builder.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception)
        {
        }
    }
}
