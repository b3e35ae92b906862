/*
 * Tests the licence client and the sign-in flow against local HTTPS servers: the stub
 * RefusingLicenseServer, which rejects logins and requests, and a one-off Kestrel app that answers
 * a login with a chosen lease. The client is pinned to the SHA-256 of the server certificate, so
 * each test passes the running server's own hash except where a wrong pin is the point.
 * ApplicationUserStore signs in through the client and turns an accepted lease into an
 * ApplicationUser.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TedarikciPlus.Licensing;
using TedarikciPlus.Stubs;
using Xunit;

namespace TedarikciPlus.Tests;

public sealed class SignInTests
{
    // The real client, built with its internal constructor and a device key made here (DPAPI is Windows-only).
    private static LicenseApiClient Client(string url, string pin)
    {
        // The device key is exported as PKCS#8 bytes for the client and then disposed, so the
        // client works from those bytes alone.
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new LicenseApiClient(new LicenseApiConfiguration(url, pin), device.ExportPkcs8PrivateKey());
    }

    [Fact]
    public async Task SignInIsRefusedByTheLicenceServerAndTheUserIsNotLetIn()
    {
        // Port 0 lets the system pick a free port; the server then reports its address and
        // certificate hash.
        await using var server = await RefusingLicenseServer.StartAsync(0);
        using var client = Client(server.Url.AbsoluteUri, server.CertificateSha256);
        var users = new ApplicationUserStore(client);

        var refusal = await Assert.ThrowsAsync<LicenseAuthenticationException>(() =>
            users.SignInAsync("kullanici@example.com", "parola", CancellationToken.None));

        // The server's refusal code surfaces on the exception, and afterwards the client holds
        // neither a session nor a valid lease.
        Assert.Equal("INVALID_CREDENTIALS", refusal.Code);
        Assert.Same(client, users.Client);
        Assert.Null(client.Current);
        Assert.False(client.IsLeaseValid);
    }

    // A purchase request without the company address is stopped with the form's own message before anything is sent;
    // a complete one goes out to the licence server, which refuses it.
    [Fact]
    public async Task LicenceRequestWithoutAnAddressNamesTheFieldAndACompleteOneReachesTheServer()
    {
        await using var server = await RefusingLicenseServer.StartAsync(0);
        using var client = Client(server.Url.AbsoluteUri, server.CertificateSha256);
        var form = new LicenseRequestSubmission("Oto Parça Ltd", "Ayşe Yılmaz", "a@example.com", "0212 555 01 01", null, null, null, null);

        // The address check throws before any task is returned, so the call goes through the
        // synchronous Assert.Throws and the task is discarded.
        var missing = Assert.Throws<HttpRequestException>(() => { _ = client.SubmitRequestAsync(form); });
        Assert.Equal((HttpStatusCode.BadRequest, "Firma adresini girin (en fazla 1000 karakter)."), (missing.StatusCode, missing.Message));
        // With an address filled in the request is sent, and the server's refusal comes back as
        // LicenseApiException.
        await Assert.ThrowsAsync<LicenseApiException>(() => client.SubmitRequestAsync(form with { Address = "Merkez Mah. 1" }));
    }

    /// <summary>
    /// Refused addresses are plain http, a path, user info, a query and a missing scheme; the last
    /// case has a proper address but a pin far too short to be a SHA-256 hash in hex.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:8443/", "")]
    [InlineData("https://localhost:8443/v1/", "")]
    [InlineData("https://user@localhost:8443/", "")]
    [InlineData("https://localhost:8443/?next=1", "")]
    [InlineData("localhost:8443", "")]
    [InlineData("https://localhost:8443/", "ABCD")]
    public void ClientRefusesAnAddressThatIsNotPlainHttpsOrAMalformedPin(string url, string pin)
    {
        Assert.Throws<InvalidDataException>(() => Client(url, pin));
    }

    [Fact]
    public async Task ClientRefusesAServerWhoseCertificateDoesNotMatchThePin()
    {
        await using var server = await RefusingLicenseServer.StartAsync(0);
        // A pin of the right length that is not this server's certificate hash makes the
        // connection fail, so the login never completes and no session is kept.
        using var client = Client(server.Url.AbsoluteUri, Convert.ToHexString(new byte[32]));

        await Assert.ThrowsAsync<HttpRequestException>(() => client.LoginAsync("a@example.com", "parola"));
        Assert.Null(client.Current);
    }

    [Fact]
    public async Task LeaseLongerThanAMinuteOrWithoutLicenceForANonOwnerIsRefused()
    {
        var license = new LicenseInfo(Guid.NewGuid(), "Oto Parça Ltd", "active", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), 1);
        var user = new UserInfo(Guid.NewGuid(), "a@example.com", "Ayşe", "user");

        // A lease length of 61 is over the one-minute limit, and a lease with no licence is
        // refused for a plain user; both give invalid_lease.
        var tooLong = await Assert.ThrowsAsync<LicenseAuthenticationException>(() => SignInAgainst(new SessionLease(user, license, DateTimeOffset.UtcNow, 61)));
        var unlicensed = await Assert.ThrowsAsync<LicenseAuthenticationException>(() => SignInAgainst(new SessionLease(user, null!, DateTimeOffset.UtcNow, 30)));
        Assert.Equal(("invalid_lease", "invalid_lease"), (tooLong.Code, unlicensed.Code));

        var signedIn = await SignInAgainst(new SessionLease(user, license, DateTimeOffset.UtcNow, 30));
        Assert.Equal((user.Id, "a@example.com", false), (signedIn.Id, signedIn.Email, signedIn.IsOwner));
        // An owner is accepted with no licence and a lease of 60, the limit itself.
        var owner = await SignInAgainst(new SessionLease(user with { Role = "owner" }, null!, DateTimeOffset.UtcNow, 60));
        Assert.True(owner.IsOwner);
    }

    // A licence server of the test's own that answers the login with the given lease.
    private static async Task<ApplicationUser> SignInAgainst(SessionLease lease)
    {
        // A self-signed certificate whose SHA-256 becomes the client's pin.
        var certificate = RefusingLicenseServer.SelfSigned();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        await using var app = builder.Build();
        // The app answers the challenge and login endpoints with fixed JSON, the login answer
        // carrying the given lease.
        app.MapGet("/v1/challenge", () => Results.Json(new { challenge = "c" }));
        app.MapPost("/v1/login", () => Results.Json(new LoginResponse("token", lease)));
        await app.StartAsync();
        var url = app.Urls.First().Replace("127.0.0.1", "localhost") + "/";
        using var client = Client(url, Convert.ToHexString(SHA256.HashData(certificate.RawData)));
        return await new ApplicationUserStore(client).SignInAsync("a@example.com", "parola", CancellationToken.None);
    }
}
