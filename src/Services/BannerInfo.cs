namespace CalbeFen.Launcher.Services;

/// Banner del carrusel del patch server: una imagen con su título y su texto.
public sealed record BannerInfo(string File, string Title, string Subtitle);
