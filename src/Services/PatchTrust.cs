using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Remembers the newest manifest this launcher has accepted, signed and
/// all, so the last good update still works when the server is down and no
/// older manifest can ever be accepted again.
/// </summary>
public sealed class PatchTrust
{
    /// <summary>
    /// This is the manifest resource name inside the launcher assembly.
    /// </summary>
    public const string PublicKeyResource = "CalbeFen.Launcher.patch-signing.pub";

    private readonly string _folder;

    public PatchTrust(string folder, byte[]? publicKey)
    {
        _folder = folder;
        PublicKey = publicKey;
    }

    private string BuildFile => Path.Combine(_folder, "patch-build.txt");

    private string ManifestFile => Path.Combine(_folder, "manifest.verified.json");

    public byte[]? PublicKey { get; }

    /// <summary>The highest build this installation has accepted.</summary>
    public int AcceptedBuild
    {
        get
        {
            try
            {
                // NumberStyles.None allows digits only, so a sign or inner spaces fail the parse.
                // A missing, unreadable or unparsable file gives 0, which lets any build through.
                return File.Exists(BuildFile)
                    && int.TryParse(
                        File.ReadAllText(BuildFile).Trim(),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var value)
                        ? value
                        : 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Verifies and records a manifest. An unverifiable one is rejected
    /// before anything is written, so the remembered state never downgrades.
    /// </summary>
    public PatchManifest Accept(string envelope)
    {
        // Verification runs before the folder or any file is touched, so a rejected envelope
        // leaves the stored state unchanged.
        var manifest = ManifestVerifier.Verify(envelope, PublicKey, AcceptedBuild);
        Directory.CreateDirectory(_folder);
        // The envelope is written before the build number. If writing stops between the two, the
        // recorded build is no higher than the stored manifest, and Trusted still accepts it.
        WriteAtomically(ManifestFile, envelope);
        // Max keeps the recorded build from ever being lowered.
        WriteAtomically(BuildFile, Math.Max(AcceptedBuild, manifest.Build).ToString(CultureInfo.InvariantCulture));
        return manifest;
    }

    /// <summary>
    /// The fallback when the server is unreachable: what this installation
    /// verified last, or null when there is nothing trustworthy to fall back
    /// on.
    /// </summary>
    public PatchManifest? Trusted()
    {
        try
        {
            // The size is checked before reading, with the same limit Verify enforces.
            if (!File.Exists(ManifestFile) || new FileInfo(ManifestFile).Length > ManifestVerifier.MaxEnvelopeBytes)
            {
                return null;
            }

            var envelope = File.ReadAllText(ManifestFile, Encoding.UTF8);
            // The stored copy is verified again each time, so an edited or older file on disk
            // yields null instead of a manifest.
            return ManifestVerifier.Verify(envelope, PublicKey, AcceptedBuild);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManifestRejectedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The public half of the signing key, embedded so the launcher always
    /// knows who to believe. A build that fails to carry it cannot verify
    /// anything and refuses every update.
    /// </summary>
    public static byte[]? EmbeddedPublicKey()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PublicKeyResource);
            if (stream is null)
            {
                return null;
            }

            using var reader = new StreamReader(stream, Encoding.ASCII);
            var pem = reader.ReadToEnd().Trim();
            // Only bare base64 is accepted. PEM header lines fail decoding, and the method then
            // returns null.
            return pem.Length == 0 ? null : Convert.FromBase64String(pem);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// This is the same LocalApplicationData folder that HashCache uses for its state file.
    /// </summary>
    public static PatchTrust Default { get; } = new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalbeFen"),
        EmbeddedPublicKey());

    public static string HashFile(string path)
    {
        // Other readers may share the file, but writers are refused while it is hashed. Reads use
        // a 1 MiB buffer.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void WriteAtomically(string path, string text)
    {
        // The random suffix gives each write its own temp file. Text is written as UTF-8 without a
        // BOM.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }
}
