using CalbeFen.Launcher.Services;
using Xunit;

namespace CalbeFen.Launcher.Tests;

public class PatcherTests
{
    private static readonly string PatchUrl = LauncherConfig.Current().PatchUrl;
    private readonly string _root = Sandbox.Folder();
    private readonly PatchTrust _trust = new(Sandbox.Folder(), Signing.PublicKey);
    private readonly HashCache _cache = new();

    private Task<string?> Run(Dictionary<string, string> served, bool verifyAll = false) =>
        Patcher.RunAsync(_root, _trust, _cache, new HttpClient(Answers.Serving(served)), verifyAll, null);

    private static Dictionary<string, string> Serve(string envelope, params (string Path, string Body)[] files)
    {
        var served = files.ToDictionary(file => PatchUrl + file.Path, file => file.Body);
        served[PatchUrl + "manifest.json"] = envelope;
        return served;
    }

    [Fact]
    public async Task Downloads_changed_files_and_leaves_matching_ones()
    {
        Sandbox.Write(_root, "data/same.txt", "igual");
        Sandbox.Write(_root, "data/old.txt", "viejo");
        var envelope = Signing.Manifest(3, [
            Signing.File("data/same.txt", "igual"),
            Signing.File("data/old.txt", "nuevo"),
            Signing.File("client/CalbeFen.exe", "cliente", "client")]);

        var launcher = await Run(Serve(envelope, ("data/old.txt", "nuevo"), ("client/CalbeFen.exe", "cliente")));

        Assert.Null(launcher);
        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(_root, "data/old.txt")));
        Assert.Equal("cliente", File.ReadAllText(Path.Combine(_root, "client/CalbeFen.exe")));
        Assert.Equal(3, _trust.AcceptedBuild);
        Assert.Equal(Signing.Sha256("nuevo"), _cache.Get(new FileInfo(Path.Combine(_root, "data/old.txt"))));
    }

    [Fact]
    public async Task Refuses_a_download_that_does_not_match_the_manifest()
    {
        var envelope = Signing.Manifest(1, [Signing.File("data/a.txt", "bueno")]);

        var error = await Assert.ThrowsAsync<PatchException>(() => Run(Serve(envelope, ("data/a.txt", "malo!"))));

        Assert.Contains("data/a.txt", error.Message);
        Assert.Empty(Directory.GetFiles(_root, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_missing_server_or_file_is_reported_as_no_answer()
    {
        await Assert.ThrowsAsync<PatchException>(() => Run([]));
        var envelope = Signing.Manifest(1, [Signing.File("data/a.txt", "a")]);
        var error = await Assert.ThrowsAsync<PatchException>(() => Run(Serve(envelope)));
        Assert.Contains("no responde", error.Message);
    }

    [Fact]
    public async Task A_rejected_manifest_writes_nothing()
    {
        await Run(Serve(Signing.Manifest(5, [])));
        var older = Signing.Manifest(4, [Signing.File("data/a.txt", "a")]);

        await Assert.ThrowsAsync<ManifestRejectedException>(() => Run(Serve(older, ("data/a.txt", "a"))));

        Assert.Empty(Directory.GetFileSystemEntries(_root));
        Assert.Equal(5, _trust.AcceptedBuild);
    }

    [Fact]
    public async Task Verify_all_rehashes_what_the_cache_remembers()
    {
        var path = Sandbox.Write(_root, "data/a.txt", "bueno");
        var envelope = Signing.Manifest(1, [Signing.File("data/a.txt", "bueno")]);
        await Run(Serve(envelope, ("data/a.txt", "bueno")));
        // Mismo tamaño y misma fecha: el caché no lo nota.
        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "malos");
        File.SetLastWriteTimeUtc(path, written);

        await Run(Serve(envelope, ("data/a.txt", "bueno")));
        Assert.Equal("malos", File.ReadAllText(path));
        await Run(Serve(envelope, ("data/a.txt", "bueno")), verifyAll: true);
        Assert.Equal("bueno", File.ReadAllText(path));
    }

    [Fact]
    public async Task A_new_launcher_is_swapped_in_and_its_hash_handed_back()
    {
        var exe = Sandbox.Write(_root, Installer.ExeName, "launcher viejo");
        var envelope = Signing.Manifest(2, [Signing.File(Installer.ExeName, "launcher nuevo")],
            new { version = "99.0.0", exe = Installer.ExeName });

        var sha256 = await Run(Serve(envelope, (Installer.ExeName, "launcher nuevo")));

        Assert.Equal(Signing.Sha256("launcher nuevo"), sha256);
        Assert.Equal("launcher nuevo", File.ReadAllText(exe));
        Assert.Equal("launcher viejo", File.ReadAllText(exe + ".old"));
        // Ya es el del manifiesto: no se vuelve a cambiar.
        Assert.Null(await Run(Serve(envelope, (Installer.ExeName, "launcher nuevo"))));
    }
}
