using System.IO;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Última puerta antes de lanzar un fichero de la instalación: tiene que figurar en el
/// manifiesto firmado y estar como dice: mismo tamaño y mismo SHA-256, y no ser un enlace.
/// Solo se aplica cuando la política de liberación lo exige; ver
/// <see cref="LauncherConfig.EnforcesSignedClient"/>.
/// </summary>
public sealed class LaunchGuard
{
    /// <summary>Rutas de los ejecutables del juego tal como las cita el manifiesto (en
    /// <c>/</c>, relativas a la raíz de instalación).</summary>
    public const string ClientExe = "client/CalbeFen.exe";
    /// <summary>
    /// Manifest paths use forward slashes and are relative to the install root.
    /// </summary>
    public const string GfStub = "native/noscore_gf.dll";
    public const string PanelsDll = "panels/CalbeFen.Panels.dll";
    public const string PanelsLoader = "panels/CalbeFen.Panels.Loader.exe";

    private readonly PatchManifest trusted;
    private readonly bool release;
    private readonly string installRoot;

    /// <summary>
    /// trusted may be null when no verified update exists yet. In release that refuses every
    /// launch.
    /// </summary>
    public LaunchGuard(PatchManifest trusted, bool release, string installRoot)
    {
        this.trusted = trusted;
        this.release = release;
        this.installRoot = installRoot;
    }

    /// <summary>Si esta comprobación decide el arranque.</summary>
    public bool Enforced => release;

    /// <summary>La comprobación con el manifiesto de confianza y la política de esta
    /// instalación.</summary>
    public static LaunchGuard Current()
    {
        // Policy and manifest are captured once, so a later change needs a new guard.
        return new LaunchGuard(PatchTrust.Default.Trusted(), LauncherConfig.IsRelease, LauncherConfig.InstallRoot);
    }

    /// <summary>Resuelve <paramref name="relative"/> dentro de la instalación y comprueba
    /// que el fichero es lo que el manifiesto firmado dice.</summary>
    public string RequireInstallFile(string relative)
    {
        // The full path is returned even when checks are off.
        string full = PathGuard.Resolve(installRoot, relative);
        Require(relative, full);
        return full;
    }

    public void RequireClient(string clientExe)
    {
        // Only the file name is required to match here. The contents are checked against the
        // manifest's client entry below.
        if (!string.Equals(
                Path.GetFileName(clientExe), "CalbeFen.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new LaunchRefusedException("El juego tiene que ser CalbeFen.exe.");
        }

        Require(ClientExe, Path.GetFullPath(clientExe));
    }

    private void Require(string relative, string full)
    {
        // Outside release every file passes with no checks.
        if (!release)
        {
            return;
        }

        if (trusted == null)
        {
            throw new LaunchRefusedException(
                "Todavía no hay una actualización verificada en este PC. Conéctate para que el launcher descargue y compruebe el juego.");
        }

        ManifestFile file = trusted.Find(relative);
        if (file == null)
        {
            throw new LaunchRefusedException(
                $"{relative} no figura en la actualización firmada. Pulsa «Verificar archivos» en Ajustes.");
        }
        FileInfo info = new(full);

        // Un enlace se rechaza aunque su destino coincida con el manifiesto.
        if (!info.Exists ||
            (info.Attributes & FileAttributes.ReparsePoint) != 0 ||
            info.Length != file.Size ||
            !string.Equals(PatchTrust.HashFile(full), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new LaunchRefusedException(Path.GetFileName(full) +
                " no coincide con la actualización firmada (¿modificado o a medio descargar?). " +
                "Pulsa «Verificar archivos» en Ajustes.");
        }
    }
}

public sealed class LaunchRefusedException : Exception
{
    public LaunchRefusedException(string message) : base(message)
    {
    }
}
