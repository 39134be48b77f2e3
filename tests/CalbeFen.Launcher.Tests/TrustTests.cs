using System.Security.Cryptography;
using CalbeFen.Launcher.Services;
using Xunit;

namespace CalbeFen.Launcher.Tests;

public class TrustTests
{
    private static readonly object[] OneFile = [Signing.File("data/a.txt", "a")];

    [Fact]
    public void Accepts_a_signed_manifest_and_remembers_it()
    {
        var folder = Sandbox.Folder();
        var trust = new PatchTrust(folder, Signing.PublicKey);

        var manifest = trust.Accept(Signing.Manifest(7, OneFile));

        Assert.Equal(7, manifest.Build);
        Assert.Equal(7, new PatchTrust(folder, Signing.PublicKey).Trusted()?.Build);
        // Una copia guardada que alguien ha tocado ya no vale.
        File.WriteAllText(Path.Combine(folder, "manifest.verified.json"), Signing.Manifest(7, OneFile).Replace("\"signature\":\"", "\"signature\":\"AA"));
        Assert.Null(trust.Trusted());
    }

    [Fact]
    public void Never_goes_back_to_an_older_build()
    {
        var trust = new PatchTrust(Sandbox.Folder(), Signing.PublicKey);
        trust.Accept(Signing.Manifest(9, OneFile));

        Assert.Throws<ManifestRejectedException>(() => trust.Accept(Signing.Manifest(8, [])));
        Assert.Equal(9, trust.AcceptedBuild);
        Assert.Single(trust.Trusted()!.Files);
        // El mismo build vuelve a pasar.
        trust.Accept(Signing.Manifest(9, []));
    }

    public static TheoryData<string> Refused => new()
    {
        Signing.Manifest(1, OneFile).Replace("signed", "unsigned"),
        "{ no es json",
        Signing.Manifest(1, OneFile).Replace("\"signature\":\"", "\"signature\":\"AA"),
        Signing.Envelope(new { product = "CalbeFen", format = 2, build = 1, files = OneFile }, ECDsa.Create(ECCurve.NamedCurves.nistP256)),
        Signing.Envelope(new { product = "Otro", format = 2, build = 1, files = OneFile }),
        Signing.Envelope(new { product = "CalbeFen", format = 1, build = 1, files = OneFile }),
        Signing.Envelope(new { product = "CalbeFen", format = 2, build = 1 }),
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void Refuses_envelopes_that_do_not_verify(string envelope)
    {
        Assert.Throws<ManifestRejectedException>(() => ManifestVerifier.Verify(envelope, Signing.PublicKey, 0));
    }

    [Fact]
    public void Refuses_everything_without_a_key()
    {
        Assert.Throws<ManifestRejectedException>(() => ManifestVerifier.Verify(Signing.Manifest(1, OneFile), null, 0));
    }

    public static TheoryData<ManifestFile> BadFiles => new()
    {
        new ManifestFile("../fuera.txt", 1, Signing.Sha256("a"), 1, "launcher"),
        new ManifestFile("data/a.txt", 1, "no-es-un-hash", 1, "launcher"),
        new ManifestFile("data/a.txt", -1, Signing.Sha256("a"), 1, "launcher"),
        new ManifestFile("data/a.txt", 1, Signing.Sha256("a"), 1, "client"),
        new ManifestFile("client/a.txt", 1, Signing.Sha256("a"), 1, "launcher"),
        new ManifestFile("panels/a.txt", 1, Signing.Sha256("a"), 1, "otro"),
        new ManifestFile("DATA/A.TXT", 1, Signing.Sha256("a"), 1, "launcher"),
    };

    [Theory]
    [MemberData(nameof(BadFiles))]
    public void Refuses_unsafe_entries(ManifestFile bad)
    {
        var good = new ManifestFile("data/a.txt", 1, Signing.Sha256("a"), 1, "launcher");
        ManifestVerifier.CheckFiles(new PatchManifest(2, 1, null, null, [good]));

        Assert.Throws<ManifestRejectedException>(() => ManifestVerifier.CheckFiles(new PatchManifest(2, 1, null, null, [good, bad])));
    }
}
