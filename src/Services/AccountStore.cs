using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalbeFen.Launcher.Services;

public sealed class SavedLogin
{
    public string Username { get; set; } = "";
    public string? ProtectedPassword { get; set; }
    /// <summary>
    /// 2 means the current entropy. Any other value, null included, is decrypted with no entropy.
    /// </summary>
    public int? ProtectionVersion { get; set; }
}

/// <summary>
/// The top-level Username, Remember, ProtectedPassword and ProtectionVersion mirror the active
/// login through CopyActive. Logins falls back to them only when Accounts is empty.
/// </summary>
public sealed class SavedAccount
{
    public bool Remember { get; set; }
    public string Username { get; set; } = "";
    public List<SavedLogin> Accounts { get; set; } = [];
    public string? ProtectedPassword { get; set; }   // base64 de los bytes de DPAPI
    public int? ProtectionVersion { get; set; }   // 1: sin entropía (legado); 2: con entropía propia
    public string? GamePath { get; set; }
    public string? ServerUrl { get; set; }
    public string? PatchUrl { get; set; }
    public bool? AutoUpdate { get; set; }
    public string? InstallDeclinedFrom { get; set; }   // la carpeta que el usuario ya rechazó copiar
}

public static class AccountStore
{
    /// Versión 2: la entropía queda fija en el código y el texto se borra de la memoria
    /// apenas se usa — la v1 (entropía vacía) regalaba un descifrado sin riesgo a
    /// cualquier proceso del mismo usuario que leyera el archivo.
    private const int CurrentProtection = 2;
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("CalbeFen.Launcher/remembered-password/v2");
    private static readonly string[] PlainTextKeys =
        ["password", "Password", "pass", "Pass", "pwd", "Pwd"];
    /// <summary>
    /// The list is newest first. With 8 stored, saving a ninth drops the last entry.
    /// </summary>
    public const int MostAccounts = 8;

    /// <summary>
    /// A local install keeps the file under its install root. Otherwise it goes under the user's
    /// LocalApplicationData\CalbeFen.
    /// </summary>
    public static string FilePath =>
        LauncherConfig.IsLocalInstall
            ? Path.Combine(LauncherConfig.InstallRoot, "launcher.json")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalbeFen", "launcher.json");

    public static SavedAccount Load() => Load(FilePath);

    public static SavedAccount Load(string path)
    {
        // Archivo corrupto o de versiones futuras: arrancar vacío — el recordado no es
        // motivo para trabar la apertura del cliente.
        try
        {
            // Un launcher.json no pesa más de unos pocos KB: un archivo enorme es un error o un
            // ataque (deserializarlo gastaría memoria del proceso completo).
            if (File.Exists(path) && new FileInfo(path).Length <= 1024 * 1024)
                return JsonSerializer.Deserialize<SavedAccount>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }   // recuerdo dañado: arranque en frío
        // A missing file, one over 1 MiB, or a JSON "null" all give an empty SavedAccount.
        return new();
    }

    /// Migración combinada, una sola pasada y UNA sola escritura:
    /// 1. las contraseñas en claro de versiones viejas se cifran y se borran del archivo;
    /// 2. los cifrados con la entropía vacía (versión 1) se rehacen con la actual.
    public static void Migrate()
    {
        Migrate(FilePath);
    }

    /// El cuerpo de Migrate parametrizado por ruta — los tests lo ejercitan contra un
    /// archivo temporal sin tocar el launcher.json del usuario.
    public static void Migrate(string path)
    {
        try
        {
            // Un .tmp que quedó de una escritura cortada se borra antes que nada.
            var stale = path + ".tmp";
            if (File.Exists(stale)) File.Delete(stale);

            // This uses the same 1 MiB cap as Load, so an oversized file is neither read nor
            // rewritten.
            if (!File.Exists(path) || new FileInfo(path).Length > 1024 * 1024)
                return;
            // Una sola deserialización y una sola escritura: el objeto se lee, se migra en
            // memoria y se escribe una vez.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return;
            string? rememberedPassword = null;
            var removedPlainText = false;
            // Each key found marks the file for rewriting, even when its value is not a string.
            // The first string value wins.
            foreach (var key in PlainTextKeys)
            {
                if (!root.TryGetPropertyValue(key, out var value)) continue;
                removedPlainText = true;
                rememberedPassword ??= value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var password)
                    ? password
                    : null;
            }

            // SavedAccount has no property for the plaintext keys, so this typed copy drops them
            // and Write removes them from disk.
            var saved = JsonSerializer.Deserialize<SavedAccount>(root) ?? new();
            // A null ProtectionVersion with a blob also counts as old protection.
            var decrypt = saved.ProtectionVersion != CurrentProtection && !string.IsNullOrEmpty(saved.ProtectedPassword);
            // Nothing to migrate: the file is not written.
            if (!removedPlainText && !decrypt) return;

            var plain = rememberedPassword
                     ?? (decrypt ? Unprotect(saved.ProtectedPassword!, null) : null);   // el cifrado v1 viejo
            // With Remember off, or when the old blob can't be decrypted, the password is dropped
            // instead of re-encrypted.
            saved.ProtectedPassword = saved.Remember && !string.IsNullOrEmpty(plain) ? Protect(plain!) : null;
            saved.ProtectionVersion = saved.ProtectedPassword is not null ? CurrentProtection : null;
            Write(path, saved);
            LauncherLog.Info("launcher.json migrado: la contraseña recordada ya no queda en claro ni con la protección antigua");
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Si falló a medias, el archivo anterior sigue válido hasta la próxima corrida.
            LauncherLog.Warn("No pude migrar launcher.json", e);
        }
    }

    public static void Save(string username, string password, bool remember)
    {
        Save(FilePath, username, password, remember);
    }

    public static void Save(string path, string username, string password, bool remember)
    {
        var saved = Load(path);
        var normalized = username.Trim();
        saved.Accounts ??= [];
        // The username is trimmed and compared case-insensitively, so "Player1" and " player1"
        // replace each other.
        saved.Accounts.RemoveAll(login => login.Username.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        // Not remembering, or an empty password, removes the entry. The active login then becomes
        // the first remaining one with a password, or is cleared.
        if (remember && normalized.Length > 0 && !string.IsNullOrEmpty(password))
        {
            saved.Accounts.Insert(0, new()
            {
                Username = normalized,
                ProtectedPassword = Protect(password),
                ProtectionVersion = CurrentProtection
            });
            if (saved.Accounts.Count > MostAccounts)
                saved.Accounts.RemoveRange(MostAccounts, saved.Accounts.Count - MostAccounts);
            CopyActive(saved, saved.Accounts[0]);
        }
        else
        {
            CopyActive(saved, saved.Accounts.FirstOrDefault(login => !string.IsNullOrEmpty(login.ProtectedPassword)));
        }

        Write(path, saved);
    }

    public static void Use(string username)
    {
        Use(FilePath, username);
    }

    public static void Use(string path, string username)
    {
        var saved = Load(path);
        // The lookup goes through Logins, so a legacy top-level account can be promoted into
        // Accounts. An unknown name writes nothing.
        var login = Logins(saved).FirstOrDefault(item =>
            item.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (login is null) return;

        saved.Accounts ??= [];
        // The entry is removed by its stored spelling and reinserted at the front.
        saved.Accounts.RemoveAll(item => item.Username.Equals(login.Username, StringComparison.OrdinalIgnoreCase));
        saved.Accounts.Insert(0, login);
        CopyActive(saved, login);
        Write(path, saved);
    }

    public static void Forget(string username)
    {
        Forget(FilePath, username);
    }

    public static void Forget(string path, string username)
    {
        var saved = Load(path);
        saved.Accounts ??= [];
        saved.Accounts.RemoveAll(login =>
            login.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        // The active login is replaced only if it was the forgotten one.
        if (saved.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
            CopyActive(saved, saved.Accounts.FirstOrDefault(login => !string.IsNullOrEmpty(login.ProtectedPassword)));
        Write(path, saved);
    }

    public static string? PasswordOf(string username)
    {
        return PasswordOf(FilePath, username);
    }

    public static string? PasswordOf(string path, string username)
    {
        var login = Logins(Load(path)).FirstOrDefault(item =>
            item.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (login is null || string.IsNullOrEmpty(login.ProtectedPassword)) return null;
        return Unprotect(login.ProtectedPassword, login.ProtectionVersion == CurrentProtection ? Entropy : null);
    }

    public static IReadOnlyList<SavedLogin> Logins(SavedAccount saved)
    {
        // Entries with a blank username or no blob are skipped.
        var logins = (saved.Accounts ?? [])
            .Where(login => !string.IsNullOrWhiteSpace(login.Username) && !string.IsNullOrEmpty(login.ProtectedPassword))
            .ToList();
        if (logins.Count == 0 && saved.Remember && saved.Username.Length > 0 && !string.IsNullOrEmpty(saved.ProtectedPassword))
        {
            logins.Add(new()
            {
                Username = saved.Username,
                ProtectedPassword = saved.ProtectedPassword,
                ProtectionVersion = saved.ProtectionVersion
            });
        }

        return logins;
    }

    private static void CopyActive(SavedAccount saved, SavedLogin? login)
    {
        saved.Username = login?.Username ?? "";
        // A null login clears the active fields and turns Remember off.
        saved.Remember = login is not null;
        saved.ProtectedPassword = login?.ProtectedPassword;
        saved.ProtectionVersion = login?.ProtectionVersion;
    }

    /// Recuerda la ruta del cliente. null/vacío = olvidar.
    public static void SaveGamePath(string? gamePath) =>
        Update(saved => saved.GamePath = string.IsNullOrWhiteSpace(gamePath) ? null : gamePath.Trim());

    /// Preferencia de actualización automática (null = todavía no se eligió).
    public static void SaveAutoUpdate(bool? autoUpdate) => Update(saved => saved.AutoUpdate = autoUpdate);

    /// Servidor custom (URL de la API + URL del patch). Los dos van juntos: un
    /// launcher apuntado a un backend equivocado pide logins donde no son y se "rompe" en vez
    /// de decir por qué.
    public static void SaveServer(string? serverUrl, string? patchUrl, bool? autoUpdate) => Update(saved =>
    {
        // All three are overwritten together, nulls included.
        saved.ServerUrl = serverUrl;
        saved.PatchUrl = patchUrl;
        saved.AutoUpdate = autoUpdate;
    });

    /// Recuerda que el usuario ya eligió "ahora no" al copiar a AppData desde esa carpeta —
    /// la próxima apertura abre sin volver a preguntarlo.
    public static void SaveInstallDeclined(string? folder) =>
        Update(saved => saved.InstallDeclinedFrom = folder);

    /// En claro, o null si la contraseña no está recordada (o no se puede leer).
    public static string? Unprotect(SavedAccount saved)
    {
        if (string.IsNullOrEmpty(saved.ProtectedPassword)) return null;
        return Unprotect(saved.ProtectedPassword, saved.ProtectionVersion == CurrentProtection ? Entropy : null);
    }

    /// null si el blob no se puede leer (cambió el SO/usuario o está corrupto).
    private static string? Unprotect(string blob, byte[]? entropy)
    {
        try
        {
            // CurrentUser scope: another Windows user or machine gets CryptographicException,
            // which yields null, like a bad base64 string.
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(blob), entropy, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(raw); }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }

    private static string Protect(string password)
    {
        // Only this byte copy is cleared. The password string is left as it was.
        var raw = Encoding.UTF8.GetBytes(password);
        try { return Convert.ToBase64String(ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// Lee-modifica-guarda. Las variantes por campo (SaveGamePath/SaveAutoUpdate/SaveServer)
    /// no se pisan unas a otras porque se aplican sobre el archivo leído AHORA.
    private static void Update(Action<SavedAccount> change)
    {
        // This always targets FilePath and takes no path argument.
        var saved = Load();
        change(saved);
        Write(FilePath, saved);
    }

    /// A un archivo temporal y File.Move ENCIMA: quien lea el archivo mientras se reescribe
    /// nunca lo encuentra a medio escribir ni ausente.
    private static void Write(string path, SavedAccount saved)
    {
        // Creates the folder on first run, before anything exists under LocalApplicationData.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(saved));
        // The existing file is replaced in one move, and no .tmp is left behind on success.
        File.Move(temp, path, overwrite: true);
    }
}
