using System.IO;
using System.Text.Json;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Dónde está instalado este launcher y a qué servidor habla.
///
/// Los valores por defecto salen de <c>install.json</c>, junto al ejecutable; si no trae
/// servidor se usa <see cref="BuiltInServer"/>.
/// </summary>
public static class LauncherConfig
{
    /// <summary>Servidor integrado cuando <c>install.json</c> no trae otro.</summary>
    public const string BuiltInServer = "https://api.launcher.example/";

    /// <summary>Raíz pública de descargas.</summary>
    public const string BuiltInPatch = "https://dl.launcher.example/";

    /// <summary>Dónde está el manifiesto del parche bajo la raíz del servidor.</summary>
    public const string PatchPath = "api/v1/patch/";

    /// <summary>Carpeta de instalación: la del <b>ejecutable</b> que está en marcha. Si el
    /// host es <c>dotnet</c>, manda la base de la app.</summary>
    public static string InstallRoot { get; } = Root();

    /// <summary>Con barra final para poder componer rutas con <c>Path.Combine</c>.</summary>
    private static string Root()
    {
        // When started through "dotnet app.dll", ProcessPath is the dotnet host, so the app base
        // directory is used instead.
        string? process = Path.GetDirectoryName(Environment.ProcessPath);
        string self = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
        string root = process is { Length: > 0 } && !string.Equals(self, "dotnet", StringComparison.OrdinalIgnoreCase)
            ? process
            : AppContext.BaseDirectory;
        // Trimming first leaves exactly one trailing separator. For example, "C:\Games\ZD\\"
        // becomes "C:\Games\ZD\".
        return root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    public static string InstallFile => Path.Combine(InstallRoot, "install.json");

    /// <summary>Hay <c>install.json</c> y apunta a un servidor de loopback.</summary>
    public static bool IsLocalInstall =>
        File.Exists(InstallFile) && IsLoopback(Defaults().ServerUrl);

    /// <summary>Si se exige el cliente firmado (ver <see cref="EnforcesSignedClient"/>).</summary>
    public static bool IsRelease =>
        EnforcesSignedClient(File.Exists(InstallFile), Defaults().ServerUrl);

    /// <summary>Raíz del parche bajo el propio servidor, o <c>null</c> si no hay
    /// servidor.</summary>
    public static string ServerPatchUrl(ServerSettings settings)
    {
        return string.IsNullOrWhiteSpace(settings.ServerUrl)
            ? null
            : settings.ServerUrl.TrimEnd('/') + "/" + PatchPath;
    }

    /// <summary>Si el cliente verificado por manifiesto es la única vía de arranque: hay
    /// <c>install.json</c> y el servidor no es de loopback.</summary>
    public static bool EnforcesSignedClient(bool installFilePresent, string serverUrl)
    {
        // Without install.json this is always false, whatever the server.
        return installFilePresent && !IsLoopback(serverUrl);
    }

    public static bool IsLoopback(string serverUrl)
    {
        // Relative or unparseable addresses count as not loopback.
        return Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri? uri) && uri.IsLoopback;
    }

    /// <summary>La versión del launcher es la de su ensamblado y no un número escrito
    /// aquí.</summary>
    public static string Version =>
        typeof(LauncherConfig).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Reads install.json again on every call. With no file, or a file that cannot be read, the
    /// built-in server is used and auto-update is off.
    /// </summary>
    public static ServerSettings Defaults()
    {
        string? url = null;
        string? patch = null;
        bool autoUpdate = false;

        try
        {
            if (File.Exists(InstallFile))
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(InstallFile));
                JsonElement root = document.RootElement;
                // A server URL that Normalize rejects is treated as absent.
                url = Normalize(Text(root, "serverUrl"));
                patch = Normalize(Text(root, "patchUrl"));
                // When the file exists, only a JSON false turns auto-update off. A missing key, or
                // a string such as "false", leaves it on.
                autoUpdate = !root.TryGetProperty("autoUpdate", out JsonElement value) ||
                             value.ValueKind != JsonValueKind.False;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LauncherLog.Warn("install.json no se pudo leer", ex);
        }

        url ??= BuiltInServer;
        return new ServerSettings(url, patch ?? url + PatchPath, autoUpdate);
    }

    /// <summary>El conjunto completo tal como lo ve el usuario: lo elegido y, faltando ello,
    /// el del instalador.</summary>
    public static ServerSettings Current()
    {
        ServerSettings defaults = Defaults();
        SavedAccount saved = AccountStore.Load();
        // Saved choices win over install.json, one field at a time.
        string url = Normalize(saved.ServerUrl) ?? defaults.ServerUrl;
        // A saved server without a saved patch takes its own patch path, never the installer's, so
        // patch and server stay together.
        string patch = Normalize(saved.PatchUrl) ?? (Normalize(saved.ServerUrl) is { } u
            ? u + PatchPath
            : defaults.PatchUrl);
        // A null saved value means follow install.json.
        return new ServerSettings(url, patch, saved.AutoUpdate ?? defaults.AutoUpdate);
    }

    /// <summary>Sanea una dirección de servidor: añade <c>https://</c> si falta, rechaza
    /// algo que no sea HTTP(S) o que traiga consulta, fragmento o credenciales, y la deja
    /// terminada en barra. HTTP solo se acepta a un host de <i>loopback</i>.</summary>
    public static string Normalize(string text)
    {
        string value = text?.Trim() ?? "";
        if (value.Length == 0)
        {
            return null;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        string result = uri.GetLeftPart(UriPartial.Path);
        return result.EndsWith('/') ? result : result + "/";
    }

    /// <summary>
    /// Missing or non-string values count as absent.
    /// </summary>
    private static string Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
