using System.Net;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>
/// The native integration of the portal families that <see cref="B2bPortalAddress"/> special-cases: the Mepa family,
/// Remar and Oto İsmail. Their protocols stay in the signed adapter package: each call runs the family's script from
/// <see cref="AdapterRuntime"/> in the portal's own signed-in page, with the shared <c>standard</c> script as its helper,
/// and reads the JSON answer <c>{ value, error, status }</c> its promise gives.
/// </summary>
internal static partial class RequestPortal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal sealed class PortalException(string message) : InvalidOperationException(message);

    /// <summary>The portal's own product, as its adapter finds it again for a photo or the cart.</summary>
    internal sealed record Product(string Family, string Code);

    internal sealed record Cart(int Id, string Name, int Count);

    internal sealed record CartItem(int CartId, int LineId, int ProductId, string Code, string Name, string Brand,
        int Quantity, string Unit, decimal? Price, string Key)
    {
        public string? AddedBy { get; init; }
        public bool? IncludesVat { get; init; }
        public string Currency { get; init; } = "";
        public decimal? LineTotal => CartMetadata.LineTotal(Price, Quantity);
    }

    internal sealed record SearchResult(IReadOnlyList<PartOffer> Offers, StockCodeReport CodeReport);

    internal sealed record Answer<T>(T? Value, string? Error, int? Status);

    internal static class UserMessage
    {
        internal static string For(HttpRequestException error) => error.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Toptancı oturumu kapalı. Portalda giriş yapın.",
            HttpStatusCode.NotFound => "Sepet toptancıda bulunamadı. Sepeti yenileyin.",
            HttpStatusCode.TooManyRequests => "Toptancı çok fazla istek aldı. Biraz sonra tekrar deneyin.",
            >= HttpStatusCode.InternalServerError => "Toptancı portalı şu anda yanıt vermiyor.",
            _ => "Toptancı portalına bağlanılamadı."
        };
    }

    internal static bool IsMepaFamily(string? origin) => origin == "https://mepayedekparca.com";

    internal static bool Supports(SupplierAccount account) => Supports(account.PortalUrl);

    internal static bool Supports(string? address) => Family(address) is not null;

    private static string? Family(string? address) =>
        !SupplierAccount.TryPortalUri(address, out var uri) ? null : uri.GetLeftPart(UriPartial.Authority) switch
        {
            var origin when IsMepaFamily(origin) => "mepa",
            "https://b2b.remarotomotiv.com" => "remar",
            "https://b2b.otoismail.com.tr" => "otoismail",
            _ => null
        };

    internal static async Task SignInAsync(CoreWebView2 browser, SupplierAccount account, CancellationToken token)
    {
        if (!await RunAsync<bool>(browser, account, new { action = "signin", customerCode = account.CustomerCode,
                userName = account.UserName, password = account.Password }, token))
            throw new PortalException("Portal girişi tamamlanamadı. Kullanıcı bilgilerini kontrol edin.");
    }

    internal static Task<Cart[]> CartsAsync(CoreWebView2 browser, SupplierAccount account, CancellationToken token) =>
        RunAsync<Cart[]>(browser, account, new { action = "carts" }, token);

    internal static Task<CartItem[]> CartAsync(CoreWebView2 browser, SupplierAccount account, int cartId, CancellationToken token) =>
        RunAsync<CartItem[]>(browser, account, new { action = "cart", cartId }, token);

    /// <summary>Removes a line and reports it removed only when the re-read cart no longer holds it.</summary>
    internal static async Task<bool> RemoveAsync(CoreWebView2 browser, SupplierAccount account, CartItem item, CancellationToken token) =>
        await RunAsync<bool>(browser, account, new { action = "remove", item.CartId, item.LineId, item.ProductId, item.Key }, token)
        && (await CartAsync(browser, account, item.CartId, token)).All(row => row.Key != item.Key);

    private static async Task<T> RunAsync<T>(CoreWebView2 browser, SupplierAccount account, object request, CancellationToken token)
    {
        var family = Family(account.PortalUrl) ?? throw new PortalException("Bu toptancı için yerel entegrasyon yok.");
        if (!new B2bPortalAddress(new Uri(account.PortalUrl)).IsSameOrigin(browser.Source))
            throw new PortalException("Toptancı portalı açık değil. Portalda giriş yapın.");
        var script = $"(async () => JSON.stringify(await ({AdapterRuntime.Get(family)})({JsonSerializer.Serialize(request, Json)}, ({AdapterRuntime.Get("standard")}))))()";
        return Read<T>(await browser.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new {
            expression = script, awaitPromise = true, returnByValue = true })).WaitAsync(token));
    }

    /// <summary>Reads an adapter's answer as <c>Runtime.evaluate</c> returns it: the JSON text as the result's value.</summary>
    internal static T Read<T>(string raw)
    {
        using var evaluated = JsonDocument.Parse(raw);
        var answer = evaluated.RootElement.TryGetProperty("result", out var result) && result.TryGetProperty("value", out var text)
            && text.ValueKind == JsonValueKind.String ? JsonSerializer.Deserialize<Answer<T>>(text.GetString()!, Json) : null;
        if (answer?.Status is >= 400) throw new HttpRequestException(answer.Error, null, (HttpStatusCode)answer.Status.Value);
        if (answer?.Error is { } error) throw new PortalException(error);
        return answer is { Value: { } value } ? value : throw new PortalException("Portal yanıtı okunamadı.");
    }
}
