using System.Text.Json;
using CalbeFen.Launcher.Services;
using Xunit;

namespace CalbeFen.Launcher.Tests;

/// <summary>AccountStore sin DPAPI (que aquí no existe), la configuración y las piezas pequeñas de las que tiran los trabajos.</summary>
public class StoreTests
{
    private readonly string _file = Path.Combine(Sandbox.Folder(), "launcher.json");

    private void Remembered(params string[] users) => File.WriteAllText(_file, JsonSerializer.Serialize(new SavedAccount
    {
        Remember = true,
        Username = users[0],
        ProtectedPassword = "blob-" + users[0],
        Accounts = users.Select(user => new SavedLogin { Username = user, ProtectedPassword = "blob-" + user, ProtectionVersion = 2 }).ToList(),
    }));

    [Fact]
    public void Saving_without_remembering_drops_the_login_and_moves_the_active_one()
    {
        Remembered("ana", "luis");

        AccountStore.Save(_file, " ANA ", "secreta", remember: false);

        var saved = AccountStore.Load(_file);
        Assert.Equal(["luis"], AccountStore.Logins(saved).Select(login => login.Username));
        Assert.Equal("luis", saved.Username);
        Assert.Equal("blob-luis", saved.ProtectedPassword);
        Assert.False(File.Exists(_file + ".tmp"));
    }

    [Fact]
    public void Use_and_Forget_change_the_active_login()
    {
        Remembered("ana", "luis", "eva");

        AccountStore.Use(_file, "LUIS");
        Assert.Equal(["luis", "ana", "eva"], AccountStore.Logins(AccountStore.Load(_file)).Select(login => login.Username));
        Assert.Equal("luis", AccountStore.Load(_file).Username);

        AccountStore.Forget(_file, "luis");
        var saved = AccountStore.Load(_file);
        Assert.Equal("ana", saved.Username);
        Assert.Equal(["ana", "eva"], AccountStore.Logins(saved).Select(login => login.Username));

        AccountStore.Forget(_file, "eva");
        Assert.Equal("ana", AccountStore.Load(_file).Username);
    }

    [Fact]
    public void Logins_fall_back_to_the_legacy_account()
    {
        var legacy = new SavedAccount { Remember = true, Username = "viejo", ProtectedPassword = "blob" };
        Assert.Equal("viejo", Assert.Single(AccountStore.Logins(legacy)).Username);
        legacy.Remember = false;
        Assert.Empty(AccountStore.Logins(legacy));
    }

    [Fact]
    public void Migrate_drops_a_plain_password_that_is_not_remembered()
    {
        File.WriteAllText(_file, """{"Username":"ana","Remember":false,"password":"en claro","GamePath":"C:/juego"}""");
        File.WriteAllText(_file + ".tmp", "a medias");

        AccountStore.Migrate(_file);

        var text = File.ReadAllText(_file);
        Assert.DoesNotContain("en claro", text);
        Assert.Equal("C:/juego", AccountStore.Load(_file).GamePath);
        Assert.False(File.Exists(_file + ".tmp"));
    }

    [Theory]
    [InlineData("api.example.com", "https://api.example.com/")]
    [InlineData("  https://api.example.com/v1 ", "https://api.example.com/v1/")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/")]
    [InlineData("http://api.example.com/", null)]
    [InlineData("ftp://api.example.com/", null)]
    [InlineData("https://api.example.com/?a=1", null)]
    [InlineData("https://api.example.com/#a", null)]
    [InlineData("https://yo:clave@api.example.com/", null)]
    [InlineData("   ", null)]
    public void Normalize_accepts_only_clean_server_addresses(string text, string? expected)
    {
        Assert.Equal(expected, LauncherConfig.Normalize(text));
    }

    [Theory]
    [InlineData("/juegos/CalbeFen/client", "/juegos/CalbeFen", true)]
    [InlineData("/juegos/calbefen/client", "/juegos/CalbeFen/", true)]
    [InlineData("/juegos/CalbeFen", "/juegos/CalbeFen", false)]
    [InlineData("/juegos/CalbeFenOld", "/juegos/CalbeFen", false)]
    public void IsInside_needs_a_real_subfolder(string path, string folder, bool inside)
    {
        Assert.Equal(inside, Installer.IsInside(path, folder));
    }

    [Theory]
    [InlineData("1920x1080", "16:9", false)]
    [InlineData("1920 X 1200", "16:10", false)]
    [InlineData("2560×1080", "21:9", true)]
    [InlineData("1280x1024", "5:4", false)]
    public void ScreenSize_reads_sizes_and_their_aspect(string text, string aspect, bool tiny)
    {
        Assert.True(ScreenSize.TryParse(text, out var size));
        Assert.Equal(aspect, size.Aspect);
        Assert.Equal(tiny, size.TinyUi);
    }

    [Theory]
    [InlineData("640x480")]
    [InlineData("1920x")]
    [InlineData("1920x1080x2")]
    public void ScreenSize_refuses_what_is_not_a_size(string text)
    {
        Assert.False(ScreenSize.TryParse(text, out _));
    }
}
