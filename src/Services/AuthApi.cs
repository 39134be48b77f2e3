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
