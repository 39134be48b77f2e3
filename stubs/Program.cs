// Servidor de prueba: hace de servidor del juego (estado, cuentas y parche firmado) para probar el
// launcher en local. No es el servidor real de CalbeFen, que no se puede tener aquí.
//
//   dotnet run --project stubs -- --port 5080 --build 1
//
// El parche sale de la carpeta patch/, firmado con patch-signing.key (la mitad privada de
// src/patch-signing.pub); las cuentas y los cupones, de accounts.json (solo en memoria).
using System.Security.Cryptography;
using System.Text.Json;

string Arg(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

int port = int.Parse(Arg("--port", "5080"));
int build = int.Parse(Arg("--build", "1"));
string root = AppContext.BaseDirectory;
string patchFolder = Path.Combine(root, "patch");

var patchFiles = Directory.EnumerateFiles(patchFolder, "*", SearchOption.AllDirectories)
    .Select(full =>
    {
        var path = Path.GetRelativePath(patchFolder, full).Replace('\\', '/');
        var bytes = File.ReadAllBytes(full);
        return new
        {
            path,
            size = bytes.LongLength,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            version = build,
            group = path.StartsWith("client/") ? "client" : path.StartsWith("panels/") ? "panels" : "launcher",
        };
    })
    .OrderBy(file => file.path, StringComparer.Ordinal)
    .ToList();
byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
{
    product = "CalbeFen", format = 2, build, generated = DateTime.UtcNow.ToString("o"), files = patchFiles,
});
using var signingKey = ECDsa.Create();
signingKey.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(Path.Combine(root, "patch-signing.key")).Trim()), out _);
string envelope = JsonSerializer.Serialize(new
{
    signed = new
    {
        payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(signingKey.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
    },
});

var accounts = JsonSerializer.Deserialize<Accounts>(File.ReadAllText(Path.Combine(root, "accounts.json")), JsonSerializerOptions.Web)!;
var sync = new object();
var failures = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
var sessions = new Dictionary<string, User>();
var redeemed = new HashSet<(string User, string Code)>();

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/status", () => Results.Ok(new { status = "ok", build }));

app.MapGet("/api/v1/patch/manifest.json", () => Results.Text(envelope, "application/json"));
app.MapGet("/api/v1/patch/{**path}", (string path) => patchFiles.Any(file => file.path == path)
    ? Results.Bytes(File.ReadAllBytes(Path.Combine(patchFolder, path)), "application/octet-stream")
    : Results.NotFound());

app.MapPost("/account/login", (Login login) =>
{
    lock (sync)
    {
        // Cinco fallos en quince minutos cierran la puerta a ese usuario hasta que pasen.
        var recent = failures.TryGetValue(login.Username, out var list) ? list : failures[login.Username] = [];
        recent.RemoveAll(time => time < DateTime.UtcNow.AddMinutes(-15));
        if (recent.Count >= 5)
            return Results.StatusCode(StatusCodes.Status429TooManyRequests);
        var user = accounts.Users.FirstOrDefault(u => u.Username.Equals(login.Username, StringComparison.OrdinalIgnoreCase));
        if (user == null || user.Password != login.Password)
        {
            recent.Add(DateTime.UtcNow);
            return Results.Unauthorized();
        }
        if (!user.Verified)
            return Results.Json(new { error = "email_not_verified" }, statusCode: StatusCodes.Status403Forbidden);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        sessions[token] = user;
        return Results.Ok(new { token });
    }
});

app.MapGet("/account/desk", (HttpRequest request) =>
{
    lock (sync)
    {
        return SessionUser(request) is { } user
            ? Results.Ok(new { user.Name, user.BritezoTon, user.Role, user.Characters })
            : Results.Unauthorized();
    }
});

app.MapPost("/account/coupon", (HttpRequest request, CouponRequest body) =>
{
    lock (sync)
    {
        if (SessionUser(request) is not { } user)
            return Results.Unauthorized();
        var coupon = accounts.Coupons.FirstOrDefault(c => c.Code.Equals(body.Code.Trim(), StringComparison.OrdinalIgnoreCase));
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        string? reason = coupon == null ? "unknown"
            : today < coupon.ValidFrom ? "not_yet_valid"
            : today > coupon.ValidUntil ? "expired"
            : coupon.OncePerUser && redeemed.Contains((user.Username, coupon.Code)) ? "already_redeemed"
            : coupon.UsesLeft <= 0 ? "exhausted"
            : null;
        if (reason != null || coupon == null)
            return Results.Ok(new { ok = false, reason, britezoTon = user.BritezoTon, added = 0, note = (string?)null });
        coupon.UsesLeft--;
        user.BritezoTon += coupon.Amount;
        redeemed.Add((user.Username, coupon.Code));
        return Results.Ok(new { ok = true, reason = "", britezoTon = user.BritezoTon, added = coupon.Amount, note = coupon.Note });
    }
});

app.Run();

User? SessionUser(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && sessions.TryGetValue(header["Bearer ".Length..], out var user) ? user : null;
}

record Login(string Username, string Password);

record CouponRequest(string Code);

record Character(string Name, int Level, int HeroLevel, int JobLevel, string ClassName, string? Gender);

sealed class User
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Verified { get; set; }
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public long BritezoTon { get; set; }
    public List<Character> Characters { get; set; } = [];
}

sealed class Coupon
{
    public string Code { get; set; } = "";
    public long Amount { get; set; }
    public DateOnly ValidFrom { get; set; }
    public DateOnly ValidUntil { get; set; }
    public int UsesLeft { get; set; }
    public bool OncePerUser { get; set; }
    public string? Note { get; set; }
}

sealed class Accounts
{
    public List<User> Users { get; set; } = [];
    public List<Coupon> Coupons { get; set; } = [];
}
