/*
 * Watches a WebView2 browser for a supplier portal's product search traffic and turns each search
 * response body into part offers plus a stock code report, published through Latest and the
 * Received event. The constructor adds a URL filter and hooks the request and response events, and
 * Dispose undoes all three. A generation counter is bumped by Clear and by every accepted
 * response, and it is checked again after the awaits, so a slower earlier response can never
 * overwrite a newer one. The static ParseResponse finds the row array, maps warehouses, and reads
 * codes, stock, prices and images for each row.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>
/// Reads a supplier's ProductSearch responses inside the portal's WebView2 browser.
/// </summary>
internal sealed partial class B2bPortalResults : IDisposable
{
    /// <summary>
    /// Used both to format prices with N2 and as the fallback culture when a price string does not
    /// parse invariantly.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private readonly CoreWebView2 browser;
    private readonly B2bPortalAddress address;
    private readonly string supplier;
    private readonly string searchFilter;
    /// <summary>
    /// Keyed by method plus a newline plus the URI: OnRequest starts an entry and OnResponse
    /// completes the matching one.
    /// </summary>
    private readonly PortalJsonResults.RequestTracker requests = new();
    /// <summary>
    /// Generation counter: a response may publish only if no later response or Clear has bumped
    /// this value since it started.
    /// </summary>
    private long responseNumber;
    /// <summary>
    /// Checked after the awaits in OnResponse so that work finishing after Dispose is never
    /// published.
    /// </summary>
    private bool disposed;

    internal B2bPortalResults(CoreWebView2 browser, B2bPortalAddress address, string supplier)
    {
        this.browser = browser;
        this.address = address;
        this.supplier = supplier;
        searchFilter = address.Origin + (RequestPortal.IsMepaFamily(address.Origin) ? "/Search/StockCardsData*" : "/*ProductSearch*");
        // WebView2 raises WebResourceRequested only for URLs matching an added filter, while
        // WebResourceResponseReceived fires for all traffic, which is why OnResponse checks
        // IsSearch itself.
        browser.AddWebResourceRequestedFilter(searchFilter, CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        browser.WebResourceRequested += OnRequest;
        browser.WebResourceResponseReceived += OnResponse;
    }

    internal Response? Latest { get; private set; }
    internal bool SearchRequestSent { get; private set; }
    internal event Action<Response>? Received;

    /// <summary>
    /// Bumping the counter makes any in-flight response stale, so nothing parsed before this call
    /// reaches Latest.
    /// </summary>
    internal void Clear()
    {
        responseNumber++;
        Latest = null;
        SearchRequestSent = false;
    }

    /// <summary>
    /// On Mepa-family origins a request whose X-TedarikciPlus-Internal header equals "1" is not
    /// treated as a search. Other origins ignore the header.
    /// </summary>
    private bool IsSearch(CoreWebView2WebResourceRequest request)
        => address.IsProductSearch(request.Method, request.Uri)
           && (!RequestPortal.IsMepaFamily(address.Origin)
               || !request.Headers.Contains("X-TedarikciPlus-Internal")
               || request.Headers.GetHeader("X-TedarikciPlus-Internal") != "1");

    private void OnRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (IsSearch(e.Request))
        {
            SearchRequestSent = true;
            requests.Start(e.Request.Method + "\n" + e.Request.Uri, DateTimeOffset.UtcNow);
        }
    }

    private async void OnResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (!IsSearch(e.Request)) return;
        // Complete runs for every search response, including redirects that return early below.
        var requested = requests.Complete(e.Request.Method + "\n" + e.Request.Uri);
        var path = new Uri(e.Request.Uri).AbsolutePath;
        var status = e.Response.StatusCode;
        // Returning before the counter bump leaves the previous Latest and any in-flight parse
        // untouched.
        if (status is >= 300 and < 400) return;  // stale portal results stay visible
        // The generation is captured before any await, so a newer response or a Clear during
        // parsing makes this one drop its result.
        var number = ++responseNumber;
        SearchRequestSent = true;
        IReadOnlyList<PartOffer>? offers = null;
        StockCodeReport? codeReport = null;
        try
        {
            if (status is >= 200 and < 300)
            {
                // Base for resolving relative image links: the browser's current page if it is on
                // the portal origin, otherwise the configured search page.
                var page = Uri.TryCreate(browser.Source, UriKind.Absolute, out var current) && address.IsSameOrigin(current.AbsoluteUri)
                    ? current
                    : address.SearchPage;
                using var body = await e.Response.GetContentAsync();
                if (body is not null)
                {
                    (offers, codeReport) = await Task.Run(() =>
                    {
                        // Read the complete JSON response first so code discovery can follow
                        // the same record as brand/price/stock fields.
                        using var memory = new MemoryStream();
                        // The stream is copied into memory inside Task.Run, so reading and parsing
                        // run on the thread pool instead of the event's thread.
                        var buffer = new byte[8192];
                        int count;
                        while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                        memory.Position = 0;
                        using var document = JsonDocument.Parse(memory);
                        // Portals known to RequestPortal use its parser after unwrapping a
                        // ProductSearchResult envelope. The account passed in only carries the
                        // supplier name and origin.
                        if (RequestPortal.Supports(address.Origin))
                        {
                            var root = document.RootElement;
                            if (root.TryGetProperty("ProductSearchResult", out var searchResult))
                            {
                                root = PortalStockCodes.ExpandJson(searchResult);
                            }
                            var parsed = RequestPortal.ParseSearch(root, new SupplierAccount(Guid.Empty, supplier, "", "", "", address.Origin));
                            return ((IReadOnlyList<PartOffer>, StockCodeReport))(parsed.Offers, parsed.CodeReport);
                        }
                        // All other portals go through the generic ParseResponse, using the stock
                        // code profile loaded from the config file.
                        var loaded = PortalStockCodes.Load(address.SearchIntegrationAddress, PortalStockCodes.ConfigPath);
                        return ParseResponse(document.RootElement, supplier, loaded);
                    });
                    // Preview addresses are resolved only while this response is still current, so
                    // stale results do no extra work.
                    if (offers is not null && !disposed && number == responseNumber)
                    {
                        offers = offers.Select(offer => offer with
                        {
                            ProductImageAddress = ProductThumbnails.PreviewAddress(offer.ProductImageLink, page),
                        }).ToArray();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException or NotSupportedException or NotImplementedException or System.Runtime.InteropServices.COMException)
        {
            // Keep the HTTP status visible, without offers.
        }
        // If one of the filtered exceptions was caught, offers and codeReport are still null here,
        // but the status is still published.
        if (disposed || number != responseNumber) return;
        Latest = new Response(status, offers, codeReport, path, requested);
        Received?.Invoke(Latest);
    }

    /// <summary>Parses a product search response into offers and a stock code report.</summary>
    internal static (IReadOnlyList<PartOffer>? Offers, StockCodeReport Report) ParseResponse(JsonElement response, string supplier, PortalStockProfile? profile = null)
    {
        // The rows can be under the product search result, the ProductSearchSpecial result,
        // or the outer response.  Specialized envelopes outrank the outer fallback.
        var containers = new[] { "ProductSearchResult", "ProductSearchSpecialResult" }
            .Select(name => (PortalStockCodes.ExpandJson(Field(response, name)), "/" + name))
            .Where(candidate => candidate.Item1.ValueKind == JsonValueKind.Object)
            .Append((response, ""))
            .ToArray();
        // Candidates are tried in order: ProductSearchResult, then ProductSearchSpecialResult
        // (each only if it expands to an object), then the outer response with an empty path
        // prefix.
        var search = containers[0].Item1;
        string? productsPath = null;
        JsonElement products = default;
        foreach (var (candidateSearch, mapPath) in containers)
        {
            // ResultDetailed wins over ResultDetailedJSON. For example, a JSON-string array under
            // ProductSearchResult.ResultDetailedJSON yields the path
            // "/ProductSearchResult/ResultDetailedJSON".
            foreach (var property in new[] { "ResultDetailed", "ResultDetailedJSON" })
            {
                var rowsValue = PortalStockCodes.ExpandJson(Field(candidateSearch, property));
                if (rowsValue.ValueKind != JsonValueKind.Array) continue;
                search = candidateSearch;
                products = rowsValue;
                productsPath = mapPath + "/" + property;
                break;
            }
            if (productsPath is not null) break;
        }
        // A profile's mapped row path overrides the discovered one only when it resolves to an
        // array.
        var mappedRowsPath = profile?.ProductsPath;
        if (mappedRowsPath is not null && mappedRowsPath != productsPath)
        {
            var mappedProducts = PortalStockCodes.ExpandJson(PortalStockCodes.AtPath(response, mappedRowsPath));
            if (mappedProducts.ValueKind == JsonValueKind.Array) (products, productsPath) = (mappedProducts, mappedRowsPath);
        }
        var rowPaths = containers.SelectMany(candidate => PortalStockCodes.DiscoverPaths([candidate.Item1], true, candidate.Item2));
        var mappedRowsPaths = productsPath is not null ? new[] { productsPath } : [];
        // The report lists the candidate paths plus the chosen one, de-duplicated, sorted
        // ordinally and capped at 32.
        var pathsTried = rowPaths.Concat(mappedRowsPaths).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(32).ToArray();
        // No row array anywhere: offers are null and the report carries zero counts with its last
        // flag false.
        if (products.ValueKind != JsonValueKind.Array)
        {
            return (null, new StockCodeReport(0, 0, 0, 0, pathsTried, [], profile is not null, false));
        }

        // Warehouse names come from the container that supplied the rows. A repeated WarehouseID
        // keeps its last ColumnName.
        var warehouses = new Dictionary<int, string>();
        var defaultWarehouse = Field(search, "WarehouseList");
        if (defaultWarehouse.ValueKind == JsonValueKind.Array)
            foreach (var warehouse in defaultWarehouse.EnumerateArray())
            {
                if (Integer(warehouse, "WarehouseID") is { } id)
                    warehouses[id] = ReadText(warehouse, "ColumnName");
            }
        var offers = new List<PartOffer>();
        int missing = 0, unreadable = 0, conflicting = 0, unverified = 0;
        foreach (var product in products.EnumerateArray())
        {
            // Rows that are not objects are skipped and counted in no tally.
            if (product.ValueKind != JsonValueKind.Object) continue;
            var brand = ReadText(product, "Brand");
            var code = PortalStockCodes.Read(product, brand, profile);
            if (code.State == StockCodeState.Missing) missing++;
            if (code.State == StockCodeState.Unreadable) unreadable++;
            if (code.State == StockCodeState.Conflicting) conflicting++;
            if (code.State == StockCodeState.Unverified) unverified++;

            var stock = new List<string>();
            var availability = Field(product, "Availability");
            if (availability.ValueKind == JsonValueKind.Array)
                foreach (var entry in availability.EnumerateArray())
                {
                    // Missing or negative amounts are dropped. An entry without WarehouseID is
                    // labelled "Genel stok", and an id with no name or an empty name becomes "Depo
                    // {id}"; e.g. id 3, amount 5 gives "Depo 3: 5".
                    if (Integer(entry, "Amount") is not { } amount || amount < 0) continue;
                    var depot = Integer(entry, "WarehouseID") is not { } id ? "Genel stok"
                        : warehouses.TryGetValue(id, out var name) && name.Length > 0 ? name : $"Depo {id}";
                    stock.Add($"{depot}: {amount}");
                }
            // The local NetPriceWVatLocal value is preferred. Only when it is absent is the
            // NetPriceWVat amount used.
            var priceField = Field(product, "NetPriceWVatLocal");
            var locale = ReadAmount(priceField);
            var priceObject = Field(product, "NetPriceWVat");
            var price = locale ?? ReadAmount(priceObject);
            // Money text trace: no price gives "—"; a non-local price with CurrencyCode "USD"
            // gives "1.234,50 USD"; a non-local price without a currency gives the bare number
            // unless LocalCurrency is 0; all remaining cases, including a local price, leave it
            // null.
            var currency = ReadText(priceObject, "CurrencyCode");
            // Prefer the TRY columns. The native currency is exposed separately.
            var money = price is null ? "—"
                : locale is null && currency.Length > 0 ? price.Value.ToString("N2", Turkish) + " " + currency
                : locale is null && !(Integer(product, "LocalCurrency") is 0) ? price.Value.ToString("N2", Turkish)
                : null;
            var image = ReadProductImage(product);
            // PriceIncludesVat is true whenever a price was read and null otherwise. QuoteCurrency
            // is set only for non-local prices.
            offers.Add(new PartOffer(supplier, brand, ReadText(product, "Name_PType"), code.Text, price,
                stock.Count > 0 ? string.Join(" · ", stock) : "—", ReadText(product, "FirstDlvDate"),
                money, ReadText(product, "OemNr"))
            {
                PriceIncludesVat = price is not null ? true : null,
                QuoteCurrency = locale is null ? currency : null,
                QuoteUsesLocalPrice = locale is not null,
                CodeState = code.State,
                Catalog = PortalCatalogFields.Read(product, "native", []),
                SaleQuantity = PortalSaleQuantity.FromJson(product),
                ProductImage = image.Image,
                ProductImageLink = image.Link,
            });
        }
        // Field paths are discovered from at most the first 64 rows.
        var discovered = PortalStockCodes.DiscoverPaths(products.EnumerateArray().Take(64), false, "");
        var report = new StockCodeReport(offers.Count, missing, unreadable, conflicting, pathsTried, discovered, profile is not null, true, unverified);
        // A non-empty array with no object rows yields null offers, which makes Parse throw. An
        // empty array yields an empty list.
        return (products.GetArrayLength() > 0 && offers.Count == 0 ? null : offers, report);
    }

    /// <summary>
    /// Throws JsonException whenever ParseResponse finds no usable rows.
    /// </summary>
    internal static IReadOnlyList<PartOffer> Parse(JsonElement response, string supplier)
        => ParseResponse(response, supplier).Offers ?? throw new JsonException("Product rows missing.");

    /// <summary>Reads the B2B product picture, preferring image/photo address keys.
    /// Generic values are accepted only when they contain an inline image
    /// or an https:// (or relative) URL. Plain HTTP image links are never exposed.
    /// Bounded to 350 KB of base64 so a hostile value never costs cycles.</summary>
    internal static (System.Windows.Media.Imaging.BitmapSource? Image, string? Link) ReadProductImage(
        JsonElement product, bool decodeInline = true)
    {
        // Best link so far and its rank. A rank of -1 means no link has been accepted yet.
        string? preview = null;
        int previewRank = -1;
        foreach (var property in product.EnumerateObject())
        {
            // Keys are normalized by PortalCatalogFields.Key: explicit URL/path names rank 2,
            // image/photo names rank 1, thumbnails rank 0, and all others are ignored.
            var rank = PortalCatalogFields.Key(property.Name) switch
            {
                "PRODUCTIMAGEURL" or "IMAGEURL" or "PHOTOURL" or "RESIMURL" or "PICTUREURL" or "FOTOGRAFURL"
                    or "GORSELURL" or "IMAGEPATH" or "PHOTOPATH" or "URUNRESIMURL" or "PRODUCTIMAGEPATH" => 2,
                "IMAGEDATA" or "PRODUCTIMAGE" or "PRODUCTPHOTO" or "IMAGE" or "PHOTO"
                    or "RESIM" or "GORSEL" => 1,
                "THUMBNAIL" or "THUMBNAILURL" => 0,
                _ => -1,
            };
            if (rank < 0) continue;
            // An object value contributes its first non-empty string child named URL, SRC,
            // IMAGEURL or PATH.
            var value = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString()?.Trim() ?? ""
                : property.Value.ValueKind == JsonValueKind.Object
                    ? property.Value.EnumerateObject()
                        .Where(item => item.Value.ValueKind == JsonValueKind.String
                            && PortalCatalogFields.Key(item.Name) is "URL" or "SRC" or "IMAGEURL" or "PATH")
                        .Select(item => item.Value.GetString()?.Trim()).FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? ""
                    : "";
            var length = value.Length;
            // Empty values and values over 350,000 characters are skipped before any parsing.
            if (length > 350_000 || length == 0) continue;
            var comma = value.IndexOf(',');
            // Only PNG or JPEG base64 data URIs are decoded. Anything else is considered only as a
            // link.
            if (comma < 0 || value[..comma] is not ("data:image/png;base64" or "data:image/jpeg;base64"))
            {
                // A link must be at most 2048 characters, not a data: value, and either relative
                // or https without user info. Because the rank must be strictly higher, an earlier
                // property wins a tie.
                if (value.Length <= 2048 && !value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out var link)
                    && (!link.IsAbsoluteUri || link.Scheme == Uri.UriSchemeHttps && link.UserInfo.Length == 0)
                    && rank > previewRank)
                {
                    // Remember the highest-ranking address seen in the row; it is
                    // safe product data even when no inline image was present.
                    preview = value;
                    previewRank = rank;
                }
                continue;
            }
            // With decoding off, the first inline data URI is returned as the link straight away.
            if (!decodeInline) return (null, value);
            var image = ProductThumbnails.DecodeInline(value);
            // A failed decode falls through to the remaining properties.
            if (image is not null) return (image, null);
        }
        // No inline image was decoded, so the best link found (or null) is returned.
        return (null, preview);
    }

    /// <summary>A portal can expose money either as a plain JSON number or as an object carrying
    /// Amount and CurrencyCode. Decimals are taken only from safe JSON scalars; arbitrary nested
    /// values cannot change the recorded portal quote.</summary>
    private static decimal? ReadAmount(JsonElement value)
    {
        // An object such as {"Amount": 12.5, "CurrencyCode": "EUR"} is reduced to its Amount
        // before reading.
        if (value.ValueKind == JsonValueKind.Object) value = Field(value, "Amount");
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
        // Strings are tried invariantly first and then in Turkish: "12.5" parses as 12.5, and
        // "1234,50" fails invariantly but parses in Turkish as 1234.50.
        return value.ValueKind == JsonValueKind.String
               && (decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                   || decimal.TryParse(value.GetString(), NumberStyles.Float, Turkish, out number))
            ? number
            : null;
    }

    /// <summary>
    /// Returns a default (Undefined) element when the row is not an object or the key is missing,
    /// so lookups can be chained without checks.
    /// </summary>
    private static JsonElement Field(JsonElement row, string key)
        => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) ? value : default;

    private static string ReadText(JsonElement row, string key)
    {
        var value = Field(row, key);
        return value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() ?? "" : "";
    }

    /// <summary>
    /// Accepts a JSON number in int range or an invariant integer string: "42" gives 42, while 4.5
    /// or "4.5" gives null.
    /// </summary>
    private static int? Integer(JsonElement row, string key)
    {
        var value = Field(row, key);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number
            : value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number
            : null;
    }

    public void Dispose()
    {
        // The flag is set first so that handlers already past their awaits drop their results.
        disposed = true;
        browser.WebResourceRequested -= OnRequest;
        browser.WebResourceResponseReceived -= OnResponse;
        // The filter is removed with the same arguments that were used to add it in the
        // constructor.
        browser.RemoveWebResourceRequestedFilter(searchFilter, CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
    }
}
