using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CalbeFen.Launcher.Services;

namespace CalbeFen.Launcher;

/// Splash sin borde: arte de fondo y logo tomados de la biblioteca de arte,
/// con la versión, el paso actual y una barra de progreso animada.
public partial class SplashWindow : Window
{
    public SplashWindow(ArtLibrary art)
    {
        InitializeComponent();
        VersionText.Text = "v" + (typeof(SplashWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0");

        if (art.Exists("splash"))
        {
            // El arte del splash trae el logo adentro.
            Logo.Visibility = Visibility.Collapsed;
        }
        else
        {
            var logo = art.Trimmed("logo");
            if (logo is not null) Logo.Source = logo;
            else LogoFallback.Visibility = Visibility.Visible;   // sin logo: texto
        }

        // Recién acá la ventana tiene su ancho real: el panel cabe entero, sin importar
        // que la resolución le quede justa (ver XAML).
        Loaded += (_, _) => art.Paint(Art, "splash");
    }

    public void Report(double progress, string step)
    {
        StepText.Text = step;
        // Progress is clamped to 0..1. With a 592-wide track, 0.5 gives 292 and 1.5 gives 584.
        // Before layout ActualWidth is 0, so the bar stays at 0.
        double width =
            Math.Clamp(progress, 0d, 1d) * Math.Max(0, Track.ActualWidth - 8);
        // La barra es relleno DENTRO de la caja del carril (Margin 4): el ancho se calcula
        // sobre el carril menos ese margen, así nunca se sale de él.
        Bar.BeginAnimation(
            FrameworkElement.WidthProperty,
            new DoubleAnimation(width, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
    }

    public Task FadeOutAsync()
    {
        // The task completes when the 220 ms fade reaches opacity 0. The window is left open.
        var done = new TaskCompletionSource();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) => done.TrySetResult();
        BeginAnimation(OpacityProperty, fade);
        return done.Task;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is only called while pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
