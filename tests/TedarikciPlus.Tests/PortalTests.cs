/*
 * Exercises the supplier-portal layer: captures and profiles from sign-in training, signed adapter
 * packages that run only under a licence lease, decoding of adapter answers, per-family portal
 * page addresses, scrubbing of recorded browser traffic, the shared supplier catalog and its
 * cache, and resetting a portal's training. TestData's module initializer runs before any test,
 * and Folder gives each test its own empty directory. The adapter runtime and the shared catalog
 * are static, so their state outlives a single test, which is why the adapter test clears the
 * runtime at its end.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TedarikciPlus.Security;
using Xunit;

namespace TedarikciPlus.Tests;

/// <summary>
/// Helpers for every test class in the assembly. On Linux, .NET derives the local application data
/// folder from XDG_DATA_HOME, so pointing that variable at a new temporary directory before any
/// test runs keeps stores rooted there away from a real user's files.
/// </summary>
internal static class TestData
{
    // The app keeps its files under the user's local application data; the tests keep theirs in a folder of their own.
    [ModuleInitializer]
    internal static void UseOwnDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tedarikci-tests").FullName);

    /// <summary>
    /// Each call makes a new, empty temporary directory, so tests that write files never see one
    /// another's data.
    /// </summary>
    internal static string Folder() => Directory.CreateTempSubdirectory("tedarikci").FullName;
}

public sealed class PortalTests
{
    /// <summary>
    /// An account on a host that RequestPortal treats as native; its password, user name and
    /// customer code are the strings the capture test asks the sanitizer to remove.
    /// </summary>
    private static readonly SupplierAccount Account =
        new(Guid.NewGuid(), "Mepa", "C1", "kullanici", "parola-123", "https://mepayedekparca.com/Account/Login");

    /// <summary>
    /// Builds a recorded input control that is found by its name attribute.
    /// </summary>
    private static PortalSignInControl Control(string name) => new("input", "name", name);

    // Teaching a portal's sign-in: the recorder's capture of a field is read back only from the page it came from.
    [Fact]
    public void SignInTrainingCaptureIsReadAndTheProfileIsFoundAgain()
    {
        var address = new B2bPortalAddress("https://b2b.example.com/web/login");
        var json = """{"id":"r1","kind":"signin-control","stage":"password","route":"/web/login","control":{"tag":"input","attribute":"name","name":"password"}}""";
        // The capture is accepted only when the page it came from is on the portal's origin and
        // both the request id and the stage match; otherwise ReadCapture returns null, as the two
        // checks below show for a foreign host and for id r2.
        var capture = LearnedPortalSignIn.ReadCapture(json, address, "https://b2b.example.com/web/login", "r1", "password");
        Assert.Equal("password", capture?.Control.Name);
        Assert.Null(LearnedPortalSignIn.ReadCapture(json, address, "https://other.example.com/web/login", "r1", "password"));
        Assert.Null(LearnedPortalSignIn.ReadCapture(json, address, "https://b2b.example.com/web/login", "r2", "password"));

        var account = new SupplierAccount(Guid.NewGuid(), "Örnek", "", "u", "p", "https://b2b.example.com/web/login");
        var profiles = new PortalSignInProfiles(Path.Combine(TestData.Folder(), "signin.json"));
        // The key comes from the account, so Find later matches an account with the same login
        // address; the password control is the one read from the capture.
        var profile = new PortalSignInProfile(PortalSearchProfiles.Key(account), "/web/login", null!, Control("user"), capture!.Control,
            new PortalSignInControl("button", "id", "login"));
        Assert.True(profiles.TrySave(profile));
        SharedSupplierCatalog.UseDrafts = true;
        Assert.Equal(profile, profiles.Find(account));
        // A profile without a user-name control is refused, and TrySave reports this by returning
        // false rather than throwing.
        Assert.False(profiles.TrySave(profile with { User = null }));
    }

    // A native portal runs its family's signed adapter; without a valid lease no adapter runs, and a package
    // signed with any key but the release key is refused.
    [Fact]
    public void AdaptersRunOnlyUnderALeaseAndOnlyWhenSignedByTheReleaseKey()
    {
        // Supports takes an account or a bare address: known hosts over HTTPS are native, an
        // unknown host is not, and the plain-http form of a known host is refused.
        Assert.True(RequestPortal.Supports(Account));
        Assert.True(RequestPortal.Supports("https://b2b.otoismail.com.tr/Login"));
        Assert.False(RequestPortal.Supports("https://b2b.example.com/web/login"));
        Assert.False(RequestPortal.Supports("http://mepayedekparca.com/"));

        var valid = true;
        var scripts = new[] { "standard", "mepa", "remar", "otoismail" }.ToDictionary(key => key, key => $"async request => ({{ key: '{key}' }})");
        // The lease check is a delegate that Get calls on each request, so flipping valid
        // afterwards takes effect without re-initialising: while it returns true Get hands back
        // the script, and once it returns false Get throws.
        AdapterRuntime.Initialize(scripts, () => valid);
        Assert.StartsWith("async request", AdapterRuntime.Get("mepa"));
        valid = false;
        Assert.Throws<InvalidOperationException>(() => AdapterRuntime.Get("mepa"));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The same scripts signed with a freshly made P-256 key are refused with
        // InvalidDataException, even though the lease check passes.
        var forged = SignedPackages.Sign(new AdapterManifest("1", scripts), other.ExportPkcs8PrivateKeyPem());
        Assert.Throws<InvalidDataException>(() => AdapterRuntime.Accept(forged, () => true));
        // The runtime is static, so its scripts are cleared for the tests that run after this one.
        AdapterRuntime.Clear();
    }

    // What an adapter answers: a value, the portal's refusal, or an HTTP status shown in the user's words.
    [Fact]
    public void AdapterAnswersBecomeValuesOrTheRightErrors()
    {
        // Wraps a payload the way a page evaluation returns it, as a result whose value is the
        // payload in string form, which Read unwraps and parses.
        static string Raw(string json) => JsonSerializer.Serialize(new { result = new { type = "string", value = json } });
        var carts = RequestPortal.Read<RequestPortal.Cart[]>(Raw("""{"value":[{"id":3,"name":"Ana sepet","count":2}]}"""));
        Assert.Equal(new RequestPortal.Cart(3, "Ana sepet", 2), Assert.Single(carts));
        // An error member on its own is the portal's refusal and surfaces as PortalException with
        // the portal's message unchanged.
        var refused = Assert.Throws<RequestPortal.PortalException>(() => RequestPortal.Read<bool>(Raw("""{"error":"Şifre hatalı."}""")));
        Assert.Equal("Şifre hatalı.", refused.Message);
        // An error that carries a status becomes HttpRequestException with that status, so 401
        // maps to Unauthorized and UserMessage turns it into the sign-in prompt.
        var status = Assert.Throws<HttpRequestException>(() => RequestPortal.Read<bool>(Raw("""{"status":401,"error":"login"}""")));
        Assert.Equal(HttpStatusCode.Unauthorized, status.StatusCode);
        Assert.Equal("Toptancı oturumu kapalı. Portalda giriş yapın.", RequestPortal.UserMessage.For(status));
        // An answer carrying exceptionDetails and no result, as when the script itself threw, is
        // also a PortalException.
        Assert.Throws<RequestPortal.PortalException>(() => RequestPortal.Read<bool>("""{"exceptionDetails":{"text":"Uncaught"}}"""));
    }

    [Fact]
    public void PortalAddressesKnowEachFamilysPages()
    {
        var mepa = new B2bPortalAddress("https://mepayedekparca.com/Account/Login");
        Assert.Equal("https://mepayedekparca.com/Search/Index", mepa.SearchPage.AbsoluteUri);
        Assert.True(mepa.IsLoginPage("https://mepayedekparca.com/account/login/"));
        // Only a GET to the stock-card data endpoint counts as a product search; the same path
        // requested by POST does not.
        Assert.True(mepa.IsProductSearch("GET", "https://mepayedekparca.com/Search/StockCardsData?q=1"));
        Assert.False(mepa.IsProductSearch("POST", "https://mepayedekparca.com/Search/StockCardsData"));
        // A standard-family address keeps its path prefix, so the search page is built under the
        // same folder as the login page.
        var standard = new B2bPortalAddress("https://b2b.example.com/bayi/web/login");
        Assert.Equal("https://b2b.example.com/bayi/web/b2b/search", standard.SearchPage.AbsoluteUri);
        // Origins are compared exactly: a host that merely begins with the portal's host name is a
        // different origin.
        Assert.False(standard.IsSameOrigin("https://b2b.example.com.evil.example/"));
    }

    // A usage capture keeps the portal's requests and answers but none of the account's secrets, cookies or other sites.
    [Fact]
    public void UsageCaptureKeepsTheCallsAndDropsSecretsCookiesAndForeignSites()
    {
        var sanitizer = new HarSanitizer(["parola-123", "kullanici", "C1"]);
        var encodedScript = Convert.ToBase64String(Encoding.UTF8.GetBytes("var key='parola-123';"));
        // Two entries: a login POST that leaks secrets in its query, a cookie header, a JSON body
        // and a script answer, followed by a script fetched as base64.
        var har = JsonSerializer.SerializeToElement(new
        {
            log = new
            {
                entries = new object[]
                {
                    new
                    {
                        _task = "login", startedDateTime = "2026-12-10T10:00:00Z",
                        request = new
                        {
                            method = "POST", url = "https://mepayedekparca.com/Account/Login?user=kullanici&%C5%9Fifre=gizli-7",
                            headers = new[] { new { name = "Cookie", value = "session=abc" } },
                            postData = new { mimeType = "application/json", text = """{"userName":"kullanici","password":"parola-123","code":"BOSCH 1"}""" }
                        },
                        response = new { status = 200, headers = Array.Empty<object>(), content = new { mimeType = "application/javascript", text = "var key='parola-123';" } }
                    },
                    new
                    {
                        _task = "login", startedDateTime = "2026-12-10T10:00:01Z",
                        request = new { method = "GET", url = "https://mepayedekparca.com/app.js" },
                        response = new { status = 200, content = new { mimeType = "text/javascript", encoding = "base64", text = encodedScript } }
                    }
                }
            }
        });
        // Archive keeps the portal's own entries, scrubs secrets from URLs, bodies and decoded
        // content, and drops cookie headers; each assertion looks for one leak by its raw text.
        var archive = sanitizer.Archive(har, Account.PortalUrl, []).GetRawText();
        Assert.DoesNotContain("parola-123", archive);
        // The query value under the percent-encoded parameter name is removed even though it is
        // not one of the listed secrets.
        Assert.DoesNotContain("gizli-7", archive);
        // The base64 body cannot survive unchanged, because its decoded text contains the
        // password.
        Assert.DoesNotContain(encodedScript, archive);
        Assert.DoesNotContain("session=abc", archive);
        // The path before the query survives, and non-secret body content such as a part code is
        // kept.
        Assert.Contains("https://mepayedekparca.com/Account/", archive);
        Assert.Contains("BOSCH 1", archive);

        var foreign = JsonSerializer.SerializeToElement(new { log = new { entries = new[] { new
        {
            _task = "login", startedDateTime = "2026-12-10T10:00:00Z",
            request = new { method = "GET", url = "https://tracker.example.net/p" }, response = new { status = 200 }
        } } } });
        // An entry on a foreign host is not silently dropped: Archive throws, so no capture is
        // produced.
        Assert.Throws<ArgumentException>(() => sanitizer.Archive(foreign, Account.PortalUrl, []));
        // The text cleaner reuses the sanitizer's Scrub for the listed secrets and also redacts a
        // long token-like literal, here 48 letters.
        var script = new HarTextSanitizer(sanitizer.Scrub).Clean("const token='" + new string('a', 48) + "'; login('parola-123');");
        Assert.Equal("const token='[REDACTED]'; login('[REDACTED]');", script);
    }

    // The server's shared supplier profiles are kept only when complete, and come back from the cache at the next start.
    [Fact]
    public void SharedCatalogAcceptsOnlyCompleteProfilesAndKeepsThemForTheNextStart()
    {
        var url = "https://b2b.example.com/web/login";
        var key = SupplierProfileIdentity.Key(url);
        var control = new PortalCartControl("input", "name", "qty");
        // A complete shared profile with search layout, cart, sign-in and photo parts, all keyed
        // to the same portal.
        var profile = new SharedSupplierProfile("Örnek Oto", url, 1,
            new PortalSearchProfile(key, "/ara", new PortalSearchLayout(new("input", "name", "q"), new("button", "text", "Ara"),
                "Kod", "Fiyat", "Stok", "Ürün", "Marka", "OEM")),
            new PortalCartProfile(key, new PortalCartProduct("/ara", control, control, control), null, "/sepet",
                new PortalCartRows("/sepet", "#cart", "tr", "td,td", 0, 1), false, new PortalCartRemove(control)),
            new PortalSignInProfile(key, "/web/login", null!, Control("user"), Control("password"), new("button", "id", "login")),
            new PortalPhotoProfile(key, "/ara", null!, true));
        var account = new SupplierAccount(Guid.NewGuid(), "Örnek", "", "u", "p", url);
        // Accept checks the whole batch and throws if any profile lacks a part, here the sign-in.
        Assert.Throws<InvalidDataException>(() => SharedSupplierCatalog.Accept([profile with { SignIn = null! }]));
        SharedSupplierCatalog.Accept([profile]);
        var cache = Path.Combine(AccountStore.DirectoryPath, "shared-supplier-catalog.json");
        // The cache text is kept now because the empty Accept below replaces the catalog.
        var kept = File.ReadAllText(cache);
        SharedSupplierCatalog.Accept([]);
        Assert.Null(SharedSupplierCatalog.Find(account));
        File.WriteAllText(cache, kept); // a new start: the file as the last run left it, nothing in memory
        // LoadCache rebuilds the in-memory catalog from the file alone, so the search route is
        // found again.
        SharedSupplierCatalog.LoadCache();
        Assert.Equal("/ara", SharedSupplierCatalog.Find(account)?.Search.Route);
    }

    // Resetting a portal's training clears only that portal's steps, in every training file.
    [Fact]
    public void TrainingResetClearsOnlyThatPortal()
    {
        var folder = TestData.Folder();
        // A second account that differs only in id and login address, and therefore in profile
        // key.
        var other = Account with { Id = Guid.NewGuid(), LoginUrl = "https://b2b.remarotomotiv.com/login" };
        foreach (var file in new[] { "portal-search-profiles.json", "portal-photo-profiles.json" })
            File.WriteAllText(Path.Combine(folder, file), JsonSerializer.Serialize(new[]
            {
                new { Key = PortalSearchProfiles.Key(Account), Route = "/" }, new { Key = PortalSearchProfiles.Key(other), Route = "/" }
            }));
        // Reset removes the first account's entries from every training file in the folder and
        // leaves only the other account's entry in each.
        PortalTrainingProfiles.Reset(Account, folder);
        foreach (var file in new[] { "portal-search-profiles.json", "portal-photo-profiles.json" })
            Assert.Equal(PortalSearchProfiles.Key(other),
                Assert.Single(JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, file))).RootElement.EnumerateArray()).GetProperty("Key").GetString());
        // Save refuses this photo profile and returns false rather than writing it.
        Assert.False(PortalPhotoTraining.Save(new PortalPhotoProfile(PortalSearchProfiles.Key(Account), "/ara", null!, false),
            Path.Combine(folder, "photo.json")));
        // Routes are compared without regard to case or a trailing slash.
        Assert.True(PortalPhotoTraining.SameRoute("/Arama/", "/arama"));
    }
}
