using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalbeFen.Launcher.Services;

namespace CalbeFen.Launcher.Tests;

/// <summary>Una clave de firma propia de los tests y manifiestos firmados con ella.</summary>
internal static class Signing
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static byte[] PublicKey { get; } = Key.ExportSubjectPublicKeyInfo();

    public static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static object File(string path, string content, string group = "launcher") =>
        new { path, size = Encoding.UTF8.GetByteCount(content), sha256 = Sha256(content), version = 1, group };

    public static string Envelope(object payload, ECDsa? key = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = (key ?? Key).SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new { signed = new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) } });
    }

    public static string Manifest(int build, object[] files, object? launcher = null) =>
        Envelope(new { product = ManifestVerifier.Product, format = ManifestVerifier.SignedFormat, build, launcher, files });
}

/// <summary>Un servidor en memoria: contesta cada URL con su cuerpo, o 404.</summary>
internal sealed class Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Asked { get; } = [];

    public static Answers Serving(Dictionary<string, string> files) => new(request =>
        files.TryGetValue(request.RequestUri!.ToString(), out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Asked.Add(request.Method + " " + request.RequestUri);
        return Task.FromResult(answer(request));
    }
}
