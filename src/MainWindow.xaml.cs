using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalbeFen.Launcher.Services;
using Microsoft.Win32;

namespace CalbeFen.Launcher;

/// Ventana principal: arte y banners, noticias, estado del servidor, la cuenta, Ajustes,
/// la actualización y JUGAR.
public partial class MainWindow : Window
{
    private readonly ArtLibrary _art;
    private AuthApi _api = new();
    private string? _token;
    private bool _patching;
    private int _background;
    private int _banner = -1;

    public MainWindow(ArtLibrary art, IReadOnlyList<NewsItem> news)
    {
        InitializeComponent();
        _art = art;
        NewsList.ItemsSource = news;

        ShowLayer(BackgroundHost, _art.Backgrounds[0]);
        if (_art.Backgrounds.Count > 1)
            Every(_art.BackgroundSeconds, () =>
                ShowLayer(BackgroundHost, _art.Backgrounds[_background = (_background + 1) % _art.Backgrounds.Count]));

        if (_art.Banners.Count == 0)
            BannerFrame.Visibility = Visibility.Collapsed;
        else
        {
            NextBanner();
            if (_art.Banners.Count > 1)
                Every(_art.BannerSeconds, NextBanner);
        }

        LoadLogins();
    }

    /// <summary>Muestra el host del servidor y si contesta.</summary>
    public async Task RefreshServerAsync()
    {
        _api = new AuthApi();
        ServerHost.Text = LauncherConfig.Current().Host;
        ServerState.Text = "comprobando...";
        ServerDot.Fill = Brushes.Gray;
        bool online = await _api.StatusAsync();
        ServerState.Text = online ? "en línea" : "sin respuesta";
        ServerDot.Fill = online ? Brushes.LimeGreen : Brushes.IndianRed;
    }

    /// <summary>La actualización automática, si está activada.</summary>
    public void StartPatching()
    {
        if (LauncherConfig.Current().AutoUpdate)
            _ = RunPatchAsync(verifyAll: false);
        else
            StepText.Text = "Actualizaciones manuales: pulsa «Verificar archivos» en Ajustes.";
    }

    private async Task RunPatchAsync(bool verifyAll)
    {
        if (_patching) return;
        _patching = true;
        PlayButton.IsEnabled = false;
        var progress = new Progress<(double Share, string Step)>(report =>
        {
            PatchProgress.Value = report.Share;
            StepText.Text = report.Step;
        });
        try
        {
            string? launcherSha256 = await Task.Run(() => Patcher.RunAsync(verifyAll, progress));
            if (launcherSha256 != null && !App.RestartAfterUpdate(launcherSha256))
                StepText.Text = "El launcher actualizado no coincide con la actualización firmada; no se reinicia.";
        }
        catch (Exception ex) when (ex is PatchException or ManifestRejectedException or IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn("Actualización", ex);
            StepText.Text = ex.Message;
        }
        finally
        {
            _patching = false;
            PlayButton.IsEnabled = true;
        }
    }

    // --- Arte ---

    /// <summary>Un fondo o un banner nuevo entra fundido encima del anterior, que luego se quita.</summary>
    private void ShowLayer(Grid host, string name)
    {
        var layer = new Border { Opacity = 0 };
        host.Children.Add(layer);
        _art.Paint(layer, name);
        var fade = new DoubleAnimation(1, TimeSpan.FromMilliseconds(700));
        fade.Completed += (_, _) =>
        {
            while (host.Children.Count > 1 && host.Children[0] != layer)
                host.Children.RemoveAt(0);
        };
        layer.BeginAnimation(OpacityProperty, fade);
    }

    private void NextBanner()
    {
        var banner = _art.Banners[_banner = (_banner + 1) % _art.Banners.Count];
        ShowLayer(BannerHost, banner.File);
        BannerTitle.Text = banner.Title;
        BannerSubtitle.Text = banner.Subtitle;
    }

    private static void Every(double seconds, Action action)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => action();
        timer.Start();
    }

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(LauncherLog.Folder);
        Process.Start(new ProcessStartInfo(LauncherLog.Folder) { UseShellExecute = true })?.Dispose();
    }

    // --- Cuenta ---

    private void LoadLogins()
    {
        var saved = AccountStore.Load();
        UserBox.ItemsSource = AccountStore.Logins(saved).Select(login => login.Username).ToList();
        UserBox.Text = saved.Username;
        PasswordBox.Password = AccountStore.Unprotect(saved) ?? "";
        RememberBox.IsChecked = saved.Remember;
    }

    private void UserBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (UserBox.SelectedItem is not string username) return;
        PasswordBox.Password = AccountStore.PasswordOf(username) ?? "";
        RememberBox.IsChecked = true;
        AccountStore.Use(username);
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        AccountStore.Forget(UserBox.Text.Trim());
        LoadLogins();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        string username = UserBox.Text.Trim();
        string password = PasswordBox.Password;
        if (username.Length == 0 || password.Length == 0)
        {
            LoginMessage.Text = "Escribe tu usuario y tu contraseña.";
            return;
        }

        LoginButton.IsEnabled = false;
        LoginMessage.Text = "";
        try
        {
            _token = await _api.LoginAsync(username, password);
            AccountStore.Save(username, password, RememberBox.IsChecked == true);
            ShowDesk(await _api.DeskAsync(_token));
        }
        catch (Exception ex) when (ex is AuthFailedException or EmailNotVerifiedException or TooManyAttemptsException or HttpRequestException)
        {
            LoginMessage.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void ShowDesk(LauncherDesk desk)
    {
        DeskName.Text = desk.Name;
        DeskRole.Text = desk.Role;
        ShowBalance(desk.BritezoTon);
        CharacterList.ItemsSource = desk.Characters.Select(character => new
        {
            character.Name,
            Detail = $"{character.ClassName} · Nv. {character.Level}" +
                     (character.HeroLevel > 0 ? $" · Héroe {character.HeroLevel}" : "") +
                     $" · Oficio {character.JobLevel}"
        }).ToList();
        LoginCard.Visibility = Visibility.Collapsed;
        DeskCard.Visibility = Visibility.Visible;
    }

    private void ShowBalance(long britezoTon) => DeskBalance.Text = $"{britezoTon:N0} Britezo-ton";

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        string code = CouponBox.Text.Trim();
        if (_token == null || code.Length == 0) return;
        try
        {
            var answer = await _api.RedeemAsync(_token, code);
            if (answer.Ok)
            {
                ShowBalance(answer.BritezoTon);
                CouponMessage.Text = $"+{answer.Added:N0} Britezo-ton. Ahora tienes {answer.BritezoTon:N0}." +
                                     (string.IsNullOrEmpty(answer.Note) ? "" : "\n" + answer.Note);
                CouponBox.Text = "";
            }
            else
            {
                CouponMessage.Text = answer.Reason switch
                {
                    "already_redeemed" => "Ya has canjeado este cupón.",
                    "not_yet_valid" => "Este cupón todavía no se puede canjear.",
                    "expired" => "Este cupón ha caducado.",
                    "exhausted" => "Este cupón ya se ha agotado.",
                    "max_per_user" => "Ya has canjeado este cupón todas las veces que se permite.",
                    _ => "Ese cupón no existe o no es válido."
                };
            }
        }
        catch (HttpRequestException ex)
        {
            CouponMessage.Text = ex.Message;
        }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_patching) return;
        string? client = GameSession.FindClient();
        if (client == null)
        {
            StepText.Text = "No encuentro el juego: elige CalbeFen.exe en Ajustes o pulsa «Verificar archivos».";
            return;
        }
        try
        {
            GameSession.Launch(client);
            StepText.Text = "¡A jugar!";
        }
        catch (LaunchRefusedException ex)
        {
            StepText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            LauncherLog.Error("Arrancando el juego", ex);
            StepText.Text = "No pude arrancar el juego: " + ex.Message;
        }
    }

    // --- Ajustes ---

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsCard.Visibility == Visibility.Visible)
        {
            SettingsCard.Visibility = Visibility.Collapsed;
            return;
        }

        var settings = LauncherConfig.Current();
        GamePathBox.Text = GameSession.FindClient() ?? "";
        ServerBox.Text = settings.ServerUrl;
        PatchBox.Text = settings.PatchUrl;
        SettingsMessage.Text = "";
        AutoUpdateBox.Checked -= AutoUpdate_Changed;
        AutoUpdateBox.Unchecked -= AutoUpdate_Changed;
        AutoUpdateBox.IsChecked = settings.AutoUpdate;
        AutoUpdateBox.Checked += AutoUpdate_Changed;
        AutoUpdateBox.Unchecked += AutoUpdate_Changed;
        SettingsCard.Visibility = Visibility.Visible;
    }

    private void ChooseGame_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Elige CalbeFen.exe", Filter = "CalbeFen.exe|CalbeFen.exe" };
        if (dialog.ShowDialog(this) != true) return;
        AccountStore.SaveGamePath(dialog.FileName);
        GamePathBox.Text = dialog.FileName;
    }

    private void GamePathBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (GamePathBox.Text.Trim().Length > 0) return;
        AccountStore.SaveGamePath(null);
        GamePathBox.Text = GameSession.FindClient() ?? "";
    }

    private async void SaveServer_Click(object sender, RoutedEventArgs e)
    {
        string server = ServerBox.Text.Trim();
        string patch = PatchBox.Text.Trim();
        string? serverUrl = server.Length > 0 ? LauncherConfig.Normalize(server) : null;
        string? patchUrl = patch.Length > 0 ? LauncherConfig.Normalize(patch) : null;
        if (server.Length > 0 && serverUrl == null || patch.Length > 0 && patchUrl == null)
        {
            SettingsMessage.Text = "Dirección no válida: " + (server.Length > 0 && serverUrl == null ? server : patch);
            return;
        }

        // SaveServer también escribe la preferencia de actualización: se conserva la guardada.
        AccountStore.SaveServer(serverUrl, patchUrl, AccountStore.Load().AutoUpdate);
        SettingsMessage.Text = "Guardado.";
        await RefreshServerAsync();
    }

    private void AutoUpdate_Changed(object sender, RoutedEventArgs e) =>
        AccountStore.SaveAutoUpdate(AutoUpdateBox.IsChecked == true);

    private void Verify_Click(object sender, RoutedEventArgs e) => _ = RunPatchAsync(verifyAll: true);
}
