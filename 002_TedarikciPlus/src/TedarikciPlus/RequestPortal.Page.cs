using System.Text.Json;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static partial class RequestPortal
{
    // A native portal's search answer, read like any product search response; each row keeps the family's product.
    internal static SearchResult ParseSearch(JsonElement root, SupplierAccount account)
    {
        var family = Family(account.PortalUrl) ?? throw new PortalException("Bu toptancı için yerel entegrasyon yok.");
        var (offers, report) = B2bPortalResults.ParseResponse(root, account.Supplier);
        return new([.. (offers ?? []).Select(offer => offer with { RequestProduct = new Product(family, offer.Reference) })], report);
    }

    /// <summary>The product's photo as the portal's adapter reads it (a PNG or JPEG data URL), or null.</summary>
    internal static async Task<BitmapSource?> PhotoAsync(CoreWebView2 browser, SupplierAccount account, PartOffer offer, CancellationToken token) =>
        offer.RequestProduct is { } product
            ? ProductThumbnails.DecodeInline(await RunAsync<string>(browser, account, new { action = "photo", product }, token))
            : null;
}
