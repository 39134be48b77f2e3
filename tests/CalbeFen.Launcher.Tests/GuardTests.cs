using System.Text.Json;
using CalbeFen.Launcher.Services;
using Xunit;

namespace CalbeFen.Launcher.Tests;

public class GuardTests
{
    private readonly string _root = Sandbox.Folder();

    [Theory]
    [InlineData("client/CalbeFen.exe", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("a//b", false)]
    [InlineData("a/../b", false)]
    [InlineData("a\\b", false)]
    [InlineData("C:/b", false)]
    [InlineData("a/b?", false)]
    [InlineData("a/b\u0001", false)]
    public void Only_plain_relative_paths_are_safe(string path, bool safe)
    {
        Assert.Equal(safe, PathGuard.IsSafeRelative(path));
    }

    [Fact]
    public void Resolve_stays_inside_the_root()
    {
        Assert.Equal(Path.Combine(_root, "native", "x.dll"), PathGuard.Resolve(_root, "native/x.dll"));
        Assert.Throws<IOException>(() => PathGuard.Resolve(_root, "../x.dll"));
    }

    [Fact]
    public void A_linked_folder_is_refused()
    {
        var real = Directory.CreateDirectory(Path.Combine(_root, "real")).FullName;
        var link = Path.Combine(_root, "link");
        Directory.CreateSymbolicLink(link, real);

        PathGuard.EnsureNoLinks(real, Path.Combine(_root, "no-existe"));
        Assert.Throws<IOException>(() => PathGuard.EnsureNoLinks(real, link));
    }

    private PatchManifest Trusted(params (string Path, string Body)[] files) =>
        new(2, 1, null, null, files.Select(file => new ManifestFile(file.Path, file.Body.Length, Signing.Sha256(file.Body), 1, file.Path.StartsWith("client/") ? "client" : "launcher")).ToList());

    [Fact]
    public void Release_checks_files_against_the_signed_manifest()
    {
        var stub = Sandbox.Write(_root, LaunchGuard.GfStub, "stub");
        var guard = new LaunchGuard(Trusted((LaunchGuard.GfStub, "stub")), release: true, _root);

        Assert.Equal(stub, guard.RequireInstallFile(LaunchGuard.GfStub));
        File.WriteAllText(stub, "otro");
        Assert.Throws<LaunchRefusedException>(() => guard.RequireInstallFile(LaunchGuard.GfStub));
        Assert.Throws<LaunchRefusedException>(() => guard.RequireInstallFile(LaunchGuard.PanelsDll));
        Assert.Throws<LaunchRefusedException>(() => new LaunchGuard(null!, true, _root).RequireInstallFile(LaunchGuard.GfStub));
    }

    [Fact]
    public void Outside_release_only_the_client_name_is_checked()
    {
        var guard = new LaunchGuard(null!, release: false, _root);

        guard.RequireInstallFile(LaunchGuard.PanelsDll);
        guard.RequireClient(Path.Combine(_root, "client", "CalbeFen.exe"));
        Assert.Throws<LaunchRefusedException>(() => guard.RequireClient(Path.Combine(_root, "client", "Otro.exe")));
    }

    [Fact]
    public void Finds_the_saved_client_then_the_default_one()
    {
        var saved = new SavedAccount { GamePath = Path.Combine(_root, "no-existe", "CalbeFen.exe") };
        Assert.Null(GameSession.FindClient(saved, _root));

        var installed = Sandbox.Write(_root, LaunchGuard.ClientExe, "cliente");
        Assert.Equal(installed, GameSession.FindClient(saved, _root));

        saved.GamePath = Sandbox.Write(Sandbox.Folder(), "Juego/CalbeFen.exe", "otro cliente");
        Assert.Equal(saved.GamePath, GameSession.FindClient(saved, _root));
    }

    [Fact]
    public void Prepare_puts_the_verified_stub_beside_the_client()
    {
        var client = Sandbox.Write(Sandbox.Folder(), "CalbeFen.exe", "cliente");
        Sandbox.Write(_root, LaunchGuard.GfStub, "stub");
        var guard = new LaunchGuard(Trusted((LaunchGuard.ClientExe, "cliente"), (LaunchGuard.GfStub, "stub")), true, _root);
        var copy = Path.Combine(Path.GetDirectoryName(client)!, "noscore_gf.dll");
        File.WriteAllText(copy, "viejo");

        GameSession.PrepareClient(guard, client);

        Assert.Equal("stub", File.ReadAllText(copy));
        File.WriteAllText(client, "cliente cambiado");
        Assert.Throws<LaunchRefusedException>(() => GameSession.PrepareClient(guard, client));
    }

    [Fact]
    public void Prepare_fails_without_the_stub()
    {
        var client = Sandbox.Write(_root, LaunchGuard.ClientExe, "cliente");
        Assert.ThrowsAny<IOException>(() => GameSession.PrepareClient(new LaunchGuard(null!, false, _root), client));
    }

    [Fact]
    public void Launch_goes_through_the_panels_loader_when_there_is_one()
    {
        var client = Sandbox.Write(_root, LaunchGuard.ClientExe, "cliente");
        var guard = new LaunchGuard(Trusted((LaunchGuard.PanelsLoader, "loader")), true, _root);

        var plain = GameSession.StartInfo(guard, _root, client);
        Assert.Equal(client, plain.FileName);
        Assert.Equal(Path.GetDirectoryName(client), plain.WorkingDirectory);

        var loader = Sandbox.Write(_root, LaunchGuard.PanelsLoader, "loader");
        // La DLL de los paneles no figura en el manifiesto: no se arranca.
        Assert.Throws<LaunchRefusedException>(() => GameSession.StartInfo(guard, _root, client));

        var withPanels = GameSession.StartInfo(new LaunchGuard(null!, false, _root), _root, client);
        Assert.Equal(loader, withPanels.FileName);
        Assert.Equal([client], withPanels.ArgumentList);
    }
}
