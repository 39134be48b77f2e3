using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CalbeFen.Launcher.Services;

namespace CalbeFen.Launcher;

/// <summary>Punto de entrada. <c>--prepare</c> proceso auxiliar (arranca el juego ya listo); <c>--updated &lt;pid&gt;</c> reinicio tras auto-actualizar; <c>--uninstall</c> desinstalación.</summary>
public partial class App : Application
{
    private Mutex? _single;

    static App()
    {
        // Aviso casi inmediato al pasar el cursor; 12 s en pantalla (el estándar de 5 se queda corto para textos de 2-3 líneas).
        ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(350));
        ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(12000));
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LauncherLog.Error("Excepción no controlada", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => { LauncherLog.Warn("Tarea con excepción sin observar", args.Exception); args.SetObserved(); };
        LauncherLog.Prune();
        LauncherLog.Info($"Launcher v{LauncherConfig.Version} en {LauncherConfig.InstallRoot}");
        AccountStore.Migrate();

        // Auto-actualización: la copia anterior pasa su PID y se espera a que termine.
        int updIx = Array.IndexOf(e.Args, "--updated");
        // NumberStyles.None accepts only plain digits, so a sign, spaces or separators make the
        // PID unreadable and nothing is awaited. The wait comes before taking the mutex so the old
        // copy has a chance to release it.
        if (updIx >= 0 && updIx + 1 < e.Args.Length && int.TryParse(e.Args[updIx + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int oldPid))
            await WaitForExitAsync(oldPid);

        // Sin esto podían colarse dos instancias (doble clic, launcher ya abierto): dos peticiones a la vez, dos descargas encima del mismo archivo, dos escrituras sobre la misma cuenta.
        if (!TakeSingleInstance(updIx >= 0))
        {
            MessageBox.Show("El launcher de CalbeFen ya está abierto. Ciérralo primero.", "CalbeFen", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Uninstall and --prepare both run after the single-instance check, so neither runs while
        // another launcher copy is open.
        if (e.Args.Contains("--uninstall"))
        {
            RunUninstall();
            Shutdown();
            return;
        }
        if (e.Args.Contains("--prepare"))
        {
            int exit = 0;
            try { GameSession.PrepareClient(GameSession.FindClient() ?? throw new FileNotFoundException("No encuentro CalbeFen.exe.")); }
            catch (Exception ex) { LauncherLog.Error("--prepare", ex); exit = 1; }
            // The exit code is 0 when the client was prepared and 1 on any failure, so the calling
            // process can tell the two apart.
            Environment.ExitCode = exit;
            Shutdown();
            return;
        }

        // Sin instalar: diálogo de instalación. Si el usuario declina, se sigue como hasta ahora.
        if (Installer.ShouldOffer(AccountStore.Load()) && OfferInstall()) return;

        // Refresca el registro de la instalación.
        if (Installer.RunningInstalled)
            _ = Task.Run(Installer.RefreshRegistration);

        // Borra lo que dejara una auto-actualización anterior.
        _ = Task.Run(Patcher.CleanUpOldFiles);

        var art = ArtLibrary.Load();

        // La ventana real se prepara en segundo plano: con esa carga en el hilo de la interfaz el splash se quedaba mudo.
        SplashWindow? splash = null;
        try
        {
            splash = new SplashWindow(art);
            splash.Show();
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("Splash", ex);
            splash = null;
        }

        var started = DateTime.UtcNow;
        MainWindow main;
        try
        {
            main = await PrepareAsync(art, splash);
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("Preparando la ventana", ex);
            // In the fallback path, news loads on the interface thread and the server status is
            // not refreshed before showing.
            main = new MainWindow(art, NewsStore.Load());
        }

        // Un ratito real del logo (los arranques de verdad suelen tardar más y ahí no se alarga nada).
        var remaining = TimeSpan.FromMilliseconds(1400) - (DateTime.UtcNow - started);
        if (splash != null && remaining > TimeSpan.Zero)
            await Task.Delay(remaining);

        MainWindow = main;
        // The main window is shown before the splash fades, so there is always a window on screen.
        main.Show();
        if (splash != null)
        {
            await splash.FadeOutAsync();
            splash.Close();
        }
        // Patching starts only once the splash is closed.
        main.StartPatching();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws ApplicationException when this thread does not own the mutex, for
        // example after ReleaseSingleInstance or when it was never taken.
        try { _single?.ReleaseMutex(); } catch (ApplicationException) { /* ya liberado */ }
        _single?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Reinicio tras actualizar: arranca el exe recién escrito.</summary>
    public static bool RestartAfterUpdate(string expectedSha256)
    {
        string exe = Environment.ProcessPath ?? Path.Combine(LauncherConfig.InstallRoot, Installer.ExeName);

        // No se reinicia a ciegas: si lo que ha quedado no es el build del manifiesto, se queda abierto.
        string actual;
        // Only I/O and permission errors are caught here. Any other exception reaches the caller.
        try { actual = PatchTrust.HashFile(exe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Error("No pude comprobar el launcher actualizado", ex);
            return false;
        }
        // A null hash never matches, so the launcher is not restarted. The comparison ignores
        // case, so hex digits may be upper or lower case.
        if (expectedSha256 == null || !string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            LauncherLog.Error($"El launcher actualizado no coincide con el manifiesto firmado ({actual}); no se reinicia");
            return false;
        }

        LauncherLog.Info("Reiniciando tras actualizar el launcher");
        StartSuccessor(exe);
        // The successor waits up to 15 s for this PID to exit before taking the mutex.
        Application.Current.Shutdown();
        return true;
    }

    /// <summary>Arranca la copia que toma el relevo. Con <c>ArgumentList</c> (y no <c>Arguments</c>): una ruta con espacios no rompe el reinicio.</summary>
    private static void StartSuccessor(string exe)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        psi.ArgumentList.Add("--updated");
        psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        // Only this process's handle is disposed; the started launcher keeps running.
        Process.Start(psi)?.Dispose();
    }

    /// <summary>Pregunta si instalar; si acepta, copia, registra y arranca la copia ya instalada. Devuelve true si la sesión actual se termina.</summary>
    private bool OfferInstall()
    {
        bool dev = !LauncherConfig.IsRelease;
        string message =
            "CalbeFen no está instalado en este equipo.\n\n" +
            "¿Instalarlo ahora? Se instala solo para tu usuario (sin permisos de administrador) en\n" + Installer.InstallDir +
            "\ncon accesos directos en el escritorio y en el menú Inicio. Se desinstala desde Configuración → Aplicaciones.";
        if (MessageBox.Show(message, "Instalar CalbeFen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // A non-release build closes when install is declined. A release build records the
            // refusal and keeps running from its current folder.
            if (dev)
            {
                MessageBox.Show("Para jugar hay que instalar CalbeFen. Vuelve a abrir CalbeFen-Setup.exe cuando quieras.", "CalbeFen", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return true;
            }
            // If the refusal cannot be saved, it is only logged and startup continues.
            try { AccountStore.SaveInstallDeclined(LauncherConfig.InstallRoot); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LauncherLog.Warn("No pude recordar que no se instala", ex); }
            return false;
        }

        try
        {
            string installed = Installer.Install();
            // The mutex is released before the installed copy starts. That copy also gets
            // --updated with this PID, so it waits for this process to exit.
            ReleaseSingleInstance();

            StartSuccessor(installed);

            Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Instalación", ex);
            MessageBox.Show("No pude instalar CalbeFen: " + ex.Message, "CalbeFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false; // Se sigue igual que si no se hubiera instalado.
        }
    }

    private static void RunUninstall()
    {
        if (Patcher.GameRunning())
        {
            MessageBox.Show("Cierra el juego antes de desinstalar CalbeFen.", "CalbeFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show("¿Desinstalar CalbeFen de este equipo?", "Desinstalar CalbeFen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            string result = Installer.Uninstall(folder => MessageBox.Show(
                "¿Conservar los archivos del juego?\n\n" + folder + "\n\nSí: se quedan (no hará falta descargarlos otra vez).\nNo: se borran.",
                "Desinstalar CalbeFen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            MessageBox.Show(result, "CalbeFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Desinstalación", ex);
            MessageBox.Show("No pude desinstalar del todo: " + ex.Message, "CalbeFen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Tras instalar se abre la copia instalada: hay que dejarle libre el mutex.</summary>
    private void ReleaseSingleInstance()
    {
        try { _single?.ReleaseMutex(); }
        catch (ApplicationException) { /* no lo tenía esta instancia */ }
        _single?.Dispose();
        _single = null;
    }

    /// <summary><c>true</c> si queda cogido: esta copia es la única del launcher.</summary>
    private bool TakeSingleInstance(bool wait)
    {
        try
        {
            // The Local\ prefix scopes the mutex to the current Windows session, so other
            // signed-in users each get their own launcher.
            _single = new Mutex(false, @"Local\CalbeFen.Launcher");
            // A copy restarted with --updated waits up to 15 s for the previous copy to let go. A
            // plain start gives up at once and shows the "already open" message.
            if (_single.WaitOne(wait ? TimeSpan.FromSeconds(15) : TimeSpan.Zero))
                return true;
        }
        catch (AbandonedMutexException)
        {
            // With AbandonedMutexException the wait still grants ownership, so _single is kept.
            return true; // La instancia anterior murió sin soltarlo: da igual, lo tiene ahora esta.
        }

        _single?.Dispose();
        _single = null;
        return false;
    }

    private static async Task WaitForExitAsync(int pid)
    {
        try
        {
            using var old = Process.GetProcessById(pid);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await old.WaitForExitAsync(timeout.Token);
        }
        catch (Exception)
        {
            // Ya no está o no responde: sigue igualmente.
        }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LauncherLog.Error("Error en la ventana", e.Exception);
        MessageBox.Show("Algo ha fallado en el launcher:\n\n" + e.Exception.Message + "\n\nEl detalle está en el registro (botón LOGS).", "CalbeFen", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the process alive after the message.
        e.Handled = true; // No se cierra: el registro guarda la traza y el launcher sigue usable
    }

    /// <summary>Prepara todo en segundo plano y construye ya la ventana (arte decodificado, noticias, cliente y estado del servidor): el splash sigue animándose mientras.</summary>
    private static async Task<MainWindow> PrepareAsync(ArtLibrary art, SplashWindow? splash)
    {
        // Decodifica fondos y banners fuera del hilo de la interfaz.
        splash?.Report(0.15, "Cargando arte...");
        await Task.Run(() =>
        {
            // The return values of Picture are discarded; it is called only so the artwork is
            // decoded before the window is built.
            foreach (string path in art.Backgrounds) art.Picture(path);
            foreach (var banner in art.Banners) art.Picture(banner.File);
        });

        splash?.Report(0.4, "Leyendo noticias...");
        var news = await Task.Run(NewsStore.Load);

        splash?.Report(0.6, "Buscando el cliente...");
        string? client = await Task.Run(GameSession.FindClient);

        splash?.Report(0.8, "Comprobando el servidor...");
        // The window is built after the await, back on the interface thread, and the server check
        // finishes before it is returned.
        var main = new MainWindow(art, news);
        await main.RefreshServerAsync();

        splash?.Report(1, client == null ? "Falta el juego: se descargará o puedes elegirlo en Ajustes" : "¡Listo!");
        return main;
    }
}
