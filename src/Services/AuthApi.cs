using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalbeFen.Launcher.Services;

/// <summary>What /account/desk answers: who you're logged in as and the life you already have.</summary>
public sealed record LauncherDesk(
    string Name,
    long BritezoTon,
    string Role,
    IReadOnlyList<LauncherCharacter> Characters);

/// <param name="HeroLevel">Hero class level; 0 for a novice.</param>
/// <param name="JobLevel">Second-class skill level.</param>
public sealed record LauncherCharacter(string Name, int Level, int HeroLevel, int JobLevel, string ClassName, string? Gender = null);

/// <summary>
/// How a Britezo-ton coupon went: <see cref="Ok"/> false with a <see cref="Reason"/>
/// (already_redeemed, not_yet_valid, expired, exhausted, max_per_user) when it stopped
/// short; otherwise the <see cref="Added"/> amount and the new balance.
/// </summary>
public sealed record CouponAnswer(bool Ok, string Reason, long BritezoTon, long Added, string? Note);

/// <summary>The account server said the login or password was wrong. Says nothing about whether the account exists.</summary>
public sealed class AuthFailedException(string message) : Exception(message);

/// <summary>The password was right but the account hasn't been activated yet.</summary>
public sealed class EmailNotVerifiedException() : Exception(
    "Tu cuenta aún no está activada. Abre el enlace del correo que te enviamos (mira también en spam); te lo acabamos de reenviar.");

/// <summary>Too many attempts in a short while.</summary>
public sealed class TooManyAttemptsException() : Exception(
    "Demasiados intentos. Espera 15 minutos y vuelve a probar.");

/// <summary>El servidor de cuentas: su estado, el login, el escritorio de la cuenta y los cupones.</summary>
public sealed class AuthApi
{
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly Uri _server;
    private readonly HttpClient _http;

    /// <summary>El servidor que eligió el usuario o, faltando, el de <c>install.json</c>.</summary>
    public AuthApi() : this(LauncherConfig.Current().ServerUrl, Shared)
    {
    }

    public AuthApi(string serverUrl, HttpClient http)
    {
        _server = new Uri(serverUrl);
        _http = http;
    }

    /// <summary>Si el servidor contesta con éxito en unos segundos.</summary>
    public async Task<bool> StatusAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await _http.GetAsync(new Uri(_server, "status"), timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Entra con usuario y contraseña; devuelve el token de la sesión.</summary>
    public async Task<string> LoginAsync(string username, string password)
    {
        using var answer = await SendAsync(HttpMethod.Post, "account/login", null, new { username, password });
        var body = await answer.Content.ReadAsStringAsync();
        switch ((int)answer.StatusCode)
        {
            case 401:
                throw new AuthFailedException("El usuario o la contraseña no son correctos.");
            case 403 when body.Contains("email_not_verified", StringComparison.Ordinal):
                throw new EmailNotVerifiedException();
            case 429:
                throw new TooManyAttemptsException();
        }
        EnsureSuccess(answer);
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("token", out var token) && token.GetString() is { Length: > 0 } text)
                return text;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }
        throw new HttpRequestException("El servidor de cuentas ha dado una respuesta que no entiendo.");
    }

    /// <summary>Quién eres y tus personajes.</summary>
    public Task<LauncherDesk> DeskAsync(string token) =>
        ReadAsync<LauncherDesk>(HttpMethod.Get, "account/desk", token, null);

    /// <summary>Canjea un cupón de Britezo-ton.</summary>
    public Task<CouponAnswer> RedeemAsync(string token, string code) =>
        ReadAsync<CouponAnswer>(HttpMethod.Post, "account/coupon", token, new { code });

    private async Task<T> ReadAsync<T>(HttpMethod method, string path, string token, object? content)
    {
        using var answer = await SendAsync(method, path, token, content);
        EnsureSuccess(answer);
        try
        {
            return await answer.Content.ReadFromJsonAsync<T>()
                   ?? throw new JsonException("Respuesta vacía");
        }
        catch (JsonException ex)
        {
            throw new HttpRequestException("El servidor de cuentas ha dado una respuesta que no entiendo.", ex);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? token, object? content)
    {
        using var request = new HttpRequestMessage(method, new Uri(_server, path));
        if (token != null)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (content != null)
            request.Content = JsonContent.Create(content);
        try
        {
            return await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new HttpRequestException("No se puede conectar con el servidor de cuentas. Prueba más tarde.", ex);
        }
    }

    /// <summary>Cualquier código que no sea de éxito se cuenta como servidor inalcanzable.</summary>
    private static void EnsureSuccess(HttpResponseMessage answer)
    {
        if (!answer.IsSuccessStatusCode)
            throw new HttpRequestException($"No se puede conectar con el servidor de cuentas (código {(int)answer.StatusCode}). Prueba más tarde.");
    }
}
