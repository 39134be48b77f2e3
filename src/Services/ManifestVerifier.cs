using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalbeFen.Launcher.Services;

public sealed class PatchException : Exception
{
    public PatchException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// What the update server advertises: the files of the client, their sizes
/// and hashes, and the build number.
/// </summary>
public sealed record PatchManifest(
    int Format,
    int Build,
    string? Generated,
    ManifestLauncher? Launcher,
    List<ManifestFile> Files)
{
    public ManifestFile? Find(string path) =>
        Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
}

public sealed record ManifestLauncher(string? Version, string? Exe);

public sealed record ManifestFile(
    string Path,
    long Size,
    string? Sha256,
    int Version,
    string Group);

/// <summary>
/// Turns the server's advertisement into trusted bytes.
///
/// The envelope carries the exact bytes that were signed and an ECDSA P-256
/// signature over them. This side holds the public half of the key and
/// refuses anything that does not verify.
/// </summary>
public static partial class ManifestVerifier
{
    /// <summary>
    /// Any other format value is rejected as meant for a different launcher version.
    /// </summary>
    public const int SignedFormat = 2;

    /// <summary>
    /// The payload's "product" field must equal this exactly, compared with ordinal case.
    /// </summary>
    public const string Product = "CalbeFen";

    /// <summary>
    /// Limits that stop a bad manifest from filling a drive before the paths
    /// inside it are checked.
    /// </summary>
    public const long MaxEnvelopeBytes = 64L * 1024 * 1024;

    /// <summary>
    /// That is 16 GiB per file and 128 GiB across the whole manifest.
    /// </summary>
    public const long MaxFileBytes = 16L * 1024 * 1024 * 1024;

    public const long MaxTotalBytes = 128L * 1024 * 1024 * 1024;

    public const int MaxFiles = 200_000;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 16,
    };

    /// <summary>A stable identifier for a public key, for logs and errors.</summary>
    public static string KeyId(byte[] publicKey) =>
        Convert.ToHexStringLower(SHA256.HashData(publicKey))[..16];

    /// <summary>
    /// Trust comes only from a signature that verifies against
    /// <paramref name="publicKey"/> and a build number that has not moved
    /// backwards. Every failure here is final: the caller must not fall back
    /// to the downloaded files.
    /// </summary>
    public static PatchManifest Verify(string envelope, byte[]? publicKey, int minimumBuild)
    {
        if (publicKey is not { Length: > 0 })
        {
            throw new ManifestRejectedException(
                "Este launcher no trae la clave de firma de las actualizaciones. " +
                "Descarga CalbeFen-Setup.exe de nuevo.");
        }

        // The size is counted in UTF-8 bytes before any parsing. PatchTrust applies the same limit
        // to the stored copy.
        if (Encoding.UTF8.GetByteCount(envelope) > MaxEnvelopeBytes)
        {
            throw new ManifestRejectedException("El manifiesto de actualización es demasiado grande.");
        }

        byte[] payload;
        byte[] signature;
        try
        {
            using var document = JsonDocument.Parse(envelope, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("signed", out var signed) ||
                signed.ValueKind != JsonValueKind.Object ||
                !signed.TryGetProperty("payload", out var payloadElement) ||
                payloadElement.ValueKind != JsonValueKind.String ||
                !signed.TryGetProperty("signature", out var signatureElement) ||
                signatureElement.ValueKind != JsonValueKind.String)
            {
                throw new ManifestRejectedException(
                    "El manifiesto de actualización no está firmado. " +
                    "Este launcher no acepta actualizaciones sin firmar.");
            }

            // Only these two base64 strings are read from the envelope. Fields outside "signed"
            // never reach the manifest.
            payload = Convert.FromBase64String(payloadElement.GetString()!);
            signature = Convert.FromBase64String(signatureElement.GetString()!);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new ManifestRejectedException("El manifiesto de actualización está dañado.", ex);
        }

        using (var ecdsa = ECDsa.Create())
        {
            try
            {
                ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            }
            catch (CryptographicException ex)
            {
                throw new ManifestRejectedException(
                    "La clave de firma de este launcher no es válida.", ex);
            }

            // A well-formed key of another size is refused as well. The signature must be
            // DER-encoded; a raw r||s signature fails.
            if (ecdsa.KeySize != 256 ||
                !ecdsa.VerifyData(
                    payload,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new ManifestRejectedException(
                    "La firma del manifiesto de actualización no es válida. No se instala nada.");
            }
        }

        PatchManifest? manifest;
        string? product;
        try
        {
            // The manifest is taken from the verified payload bytes, so only signed content is
            // used.
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 16 });
            // PatchManifest has no product member, so the field is read directly. A missing or
            // non-string value becomes null and fails the check below.
            product = document.RootElement.TryGetProperty("product", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            manifest = JsonSerializer.Deserialize<PatchManifest>(document.RootElement, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new ManifestRejectedException("El manifiesto firmado está dañado.", ex);
        }

        // Files is null when the payload omits it.
        if (manifest?.Files is null || manifest.Format != SignedFormat || product != Product)
        {
            throw new ManifestRejectedException(
                "El manifiesto de actualización no es de esta versión del launcher. " +
                "Descarga CalbeFen-Setup.exe de nuevo.");
        }

        // An equal build passes, so Trusted can verify the stored manifest again against the
        // recorded build.
        if (manifest.Build < minimumBuild)
        {
            throw new ManifestRejectedException(
                $"El servidor ofrece una actualización más antigua (parche {manifest.Build}) " +
                $"que la ya instalada (parche {minimumBuild}). No se instala.");
        }

        CheckFiles(manifest);
        return manifest;
    }

    /// <summary>
    /// The signature proves who wrote the manifest, not that it is sane, so
    /// every entry is checked for a safe path, a hash, a sane size and a
    /// known group.
    /// </summary>
    public static void CheckFiles(PatchManifest manifest)
    {
        // The file count is checked first, so an oversized list is rejected before any entry is
        // examined.
        if (manifest.Files.Count > MaxFiles)
        {
            throw new ManifestRejectedException("El manifiesto de actualización tiene demasiados archivos.");
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            // Client files must sit under "client/" and panel files under "panels/". Launcher
            // files may sit under neither. Duplicate paths are caught regardless of case, and the
            // hash may be upper or lower case hex.
            if (file is null ||
                !PathGuard.IsSafeRelative(file.Path) ||
                file.Sha256 is not { } hash || !Sha256Hex().IsMatch(hash) ||
                file.Size is < 0 or > MaxFileBytes ||
                file.Group is not ("launcher" or "panels" or "client") ||
                file.Group == "client" != file.Path.StartsWith("client/", StringComparison.Ordinal) ||
                file.Group == "panels" != file.Path.StartsWith("panels/", StringComparison.Ordinal) ||
                !seen.Add(file.Path))
            {
                throw new ManifestRejectedException(
                    $"El manifiesto de actualización tiene una ruta no válida: {file?.Path}");
            }

            // Each size is at most 16 GiB and there are at most 200,000 entries, so the total
            // stays far below the range of a long.
            total += file.Size;
        }

        if (total > MaxTotalBytes)
        {
            throw new ManifestRejectedException(
                "El manifiesto de actualización pide más espacio del razonable.");
        }
    }

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Hex();
}

/// <summary>
/// Verify signals rejections with this type, and PatchTrust.Trusted catches it to return null.
/// </summary>
public sealed class ManifestRejectedException : Exception
{
    public ManifestRejectedException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
