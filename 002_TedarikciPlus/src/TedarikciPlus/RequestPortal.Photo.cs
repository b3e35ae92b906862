using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static partial class RequestPortal
{
    /// <summary>The product's photo as the portal's adapter reads it (a PNG or JPEG data URL), or null.</summary>
    internal static async Task<BitmapSource?> PhotoAsync(CoreWebView2 browser, SupplierAccount account, PartOffer offer, CancellationToken token) =>
        offer.RequestProduct is { } product
            ? ProductThumbnails.DecodeInline(await RunAsync<string>(browser, account, new { action = "photo", product }, token))
            : null;
}
