// Part of the licence server stand-in (see Program.cs): it refuses every signed call.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TedarikciPlus.Stubs;

public sealed class RefusingLicenseServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private RefusingLicenseServer(WebApplication app, X509Certificate2 certificate)
    {
        this.app = app;
        CertificateSha256 = Convert.ToHexString(SHA256.HashData(certificate.RawData));
    }

    public Uri Url => new(app.Urls.First().Replace("127.0.0.1", "localhost") + "/");

    public string CertificateSha256 { get; }

    public string LicenseApiJson => JsonSerializer.Serialize(new { url = Url.AbsoluteUri, certificateSha256 = CertificateSha256 });

    public static async Task<RefusingLicenseServer> StartAsync(int port)
    {
        var certificate = SelfSigned();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapGet("/v1/challenge", () => Results.Json(new { challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) }));
        app.MapPost("/v1/{**path}", (string path) => path == "login"
            ? Results.Json(new { code = "INVALID_CREDENTIALS", message = "E-posta veya şifre hatalı." }, statusCode: 401)
            : Results.Json(new { code = "LICENSE_SERVER_STAND_IN", message = "Lisans sunucusu bu ortamda yok; istek reddedildi." }, statusCode: 403));
        await app.StartAsync();
        return new RefusingLicenseServer(app, certificate);
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => app.DisposeAsync();

    // A fresh self-signed certificate for localhost on every start; the client trusts it only by its pin.
    public static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }
}
