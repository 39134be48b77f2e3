namespace CalbeFen.Launcher.Services;

/// <summary>
/// Servidor al que habla el launcher, raíz del parche y si se actualiza solo.
/// </summary>
public sealed record ServerSettings(string ServerUrl, string PatchUrl, bool AutoUpdate)
{
    /// <summary>Host y puerto del servidor, o la dirección tal cual si no es una URL
    /// absoluta.</summary>
    public string Host
    {
        get
        {
            return Uri.TryCreate(ServerUrl, UriKind.Absolute, out Uri? uri)
                ? uri.Authority
                : ServerUrl;
        }
    }
}
