using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// La actualización: baja el manifiesto firmado, lo acepta con <see cref="PatchTrust"/> y deja
/// cada archivo como dice (mismo tamaño y mismo SHA-256). El launcher también se actualiza así.
/// </summary>
public static class Patcher
{
    /// <summary>Nombre del proceso del cliente (CalbeFen.exe).</summary>
    private const string ClientProcess = "CalbeFen";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Borra los <c>*.old</c> que deja una auto-actualización en la carpeta de instalación.</summary>
    public static void CleanUpOldFiles()
    {
        foreach (var file in Directory.GetFiles(LauncherConfig.InstallRoot, "*.old"))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Warn("No pude borrar " + file, ex);
            }
        }
    }

    /// <summary>Si el juego está abierto.</summary>
    public static bool GameRunning()
    {
        var processes = Process.GetProcessesByName(ClientProcess);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// La actualización con lo real de esta instalación. Devuelve el SHA-256 del launcher nuevo si
    /// se ha actualizado (para <c>App.RestartAfterUpdate</c>), o null.
    /// </summary>
    public static Task<string?> RunAsync(bool verifyAll, IProgress<(double Share, string Step)>? progress) =>
        RunAsync(LauncherConfig.InstallRoot, PatchTrust.Default, HashCache.Load(), Http, verifyAll, progress);

    /// <summary>
    /// Un manifiesto rechazado lanza <see cref="ManifestRejectedException"/> sin instalar nada; un
    /// servidor que no responde o un archivo que llega dañado, <see cref="PatchException"/>.
    /// </summary>
    internal static async Task<string?> RunAsync(string installRoot, PatchTrust trust, HashCache cache, HttpClient http,
        bool verifyAll, IProgress<(double Share, string Step)>? progress)
    {
        string patchUrl = LauncherConfig.Current().PatchUrl;
        progress?.Report((0, "Buscando actualizaciones..."));
        string envelope;
        try
        {
            envelope = await http.GetStringAsync(patchUrl + "manifest.json");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new PatchException("El servidor de actualizaciones no responde. Prueba más tarde.", ex);
        }

        var manifest = trust.Accept(envelope);
        // «Verificar archivos»: nada de lo recordado vale, cada archivo se vuelve a leer.
        if (verifyAll)
            cache.Clear();

        try
        {
            bool gameRunning = GameRunning();
            string clientFolder = Path.GetDirectoryName(
                GameSession.FindClient(AccountStore.Load(), installRoot) ?? Path.Combine(installRoot, LaunchGuard.ClientExe))!;
            // El exe del launcher no se sobrescribe en marcha: va aparte, con su versión.
            var files = manifest.Files
                .Where(file => !string.Equals(file.Path, manifest.Launcher?.Exe, StringComparison.OrdinalIgnoreCase))
                .ToList();
            int skipped = 0;
            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                progress?.Report(((double)i / files.Count, "Comprobando " + file.Path + "..."));
                if (file.Group == "client" && gameRunning)
                {
                    skipped++;
                    continue;
                }

                string target = file.Group == "client"
                    ? PathGuard.Resolve(clientFolder, file.Path["client/".Length..])
                    : PathGuard.Resolve(installRoot, file.Path);
                if (Matches(cache, target, file))
                    continue;
                progress?.Report(((double)i / files.Count, "Descargando " + file.Path + "..."));
                string hash = await DownloadAsync(http, patchUrl, file, target + ".part");
                File.Move(target + ".part", target, overwrite: true);
                cache.Set(new FileInfo(target), hash);
            }

            string? launcherHash = await UpdateLauncherAsync(installRoot, cache, http, patchUrl, manifest, progress);
            progress?.Report((1, skipped > 0
                ? "El juego está abierto: ciérralo para actualizar sus archivos."
                : $"Todo al día (parche {manifest.Build})."));
            return launcherHash;
        }
        finally
        {
            cache.Save();
        }
    }

    /// <summary>
    /// Si el manifiesto trae otra versión del launcher: la baja y comprueba, aparta la actual como
    /// <c>.old</c> y pone la nueva en su sitio. Devuelve su SHA-256, o null si no hay nada que hacer.
    /// </summary>
    private static async Task<string?> UpdateLauncherAsync(string installRoot, HashCache cache, HttpClient http, string patchUrl,
        PatchManifest manifest, IProgress<(double Share, string Step)>? progress)
    {
        if (manifest.Launcher is not { Version: { } version, Exe: { } exe } || version == LauncherConfig.Version)
            return null;
        var entry = manifest.Find(exe)
                    ?? throw new PatchException("El manifiesto anuncia un launcher nuevo pero no lo trae.");
        string current = PathGuard.Resolve(installRoot, entry.Path);
        // Ya es ese build (la versión del manifiesto se escribe de otra forma): no se reinicia en bucle.
        if (Matches(cache, current, entry))
            return null;

        progress?.Report((1, "Actualizando el launcher a la versión " + version + "..."));
        string hash = await DownloadAsync(http, patchUrl, entry, current + ".part");
        if (File.Exists(current))
            File.Move(current, current + ".old", overwrite: true);
        File.Move(current + ".part", current);
        LauncherLog.Info("Launcher actualizado a la versión " + version);
        return hash;
    }

    /// <summary>El archivo ya es el del manifiesto: su hash sale del caché si no ha cambiado.</summary>
    private static bool Matches(HashCache cache, string target, ManifestFile file)
    {
        var info = new FileInfo(target);
        if (!info.Exists || info.Length != file.Size)
            return false;
        string? hash = cache.Get(info);
        if (hash == null)
        {
            hash = PatchTrust.HashFile(target);
            cache.Set(info, hash);
        }
        return string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Baja un archivo a <paramref name="part"/> y lo comprueba contra el manifiesto; devuelve su SHA-256.</summary>
    private static async Task<string> DownloadAsync(HttpClient http, string patchUrl, ManifestFile file, string part)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        string url = patchUrl + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using var output = File.Create(part);
            await response.Content.CopyToAsync(output);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new PatchException($"No pude descargar {file.Path}: el servidor de actualizaciones no responde.", ex);
        }

        string hash = PatchTrust.HashFile(part);
        if (new FileInfo(part).Length != file.Size || !string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new PatchException($"{file.Path} ha llegado dañado (no coincide con la actualización firmada); no se instala.");
        }
        return hash;
    }
}
