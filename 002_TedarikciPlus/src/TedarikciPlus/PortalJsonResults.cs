/*
 * Gathers product rows from portal search JSON and lets callers wait for a result that matches a
 * request time and a sample code. The constructor hands Remember to PortalSearchResponses, and
 * each batch passed to Remember is appended to a buffer capped at twelve entries. Remember then
 * completes the current changed signal so that WaitAsync looks again. Parse reads three shapes:
 * native ProductSearch endpoints through B2bPortalResults, a known mapping that descends named
 * collection properties, or a bounded walk that infers a field mapping from alias names.
 * RequestTracker counts overlapping requests per key and keeps the earliest start time.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>Collects portal search JSON results seen by the WebView.</summary>
internal sealed class PortalJsonResults : IDisposable
{
    private readonly PortalSearchResponses responses;
    private bool disposed;
    private readonly List<Result> recent = [];
    /// <summary>
    /// Swapped for a fresh source on every non-empty batch. RunContinuationsAsynchronously keeps
    /// waiters from running inline inside Remember.
    /// </summary>
    private TaskCompletionSource<bool> changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal PortalJsonResults(
        CoreWebView2 browser,
        B2bPortalAddress address,
        PortalJsonRows mapping = null)
    {
        responses = new PortalSearchResponses(
            browser,
            address,
            mapping,
            Remember);
    }

    internal Result Find(DateTimeOffset since, string sample)
    {
        return Find(recent, since, sample);
    }

    internal static Result Find(
        IEnumerable<Result> results,
        DateTimeOffset since,
        string sample)
    {
        // Because the buffer is in arrival order, LastOrDefault returns the newest match. A result
        // with no Requested time never matches. A null sample accepts any rows; otherwise at least
        // one row must match the normalized sample.
        return results.LastOrDefault(result =>
            result.Requested is { } at && at >= since &&
            (sample is null || result.Rows.Any(row =>
                LearnedPortalSearch.MatchesSample(row, SmartProductCode.Normalize(sample)))));
    }

    internal Task PrepareAsync(CancellationToken token)
    {
        return responses.PrepareAsync(token);
    }

    internal static Result FromNative(
        B2bPortalResults.Response response,
        DateTimeOffset received,
        PortalJsonRows known = null)
    {
        // Any of these rejects the response: a non-2xx status, missing offers or path, a
        // non-native endpoint, or a report without a product list. A supplied mapping also fails
        // unless it is native, POST and for the same path.
        if (response.Status is < 200 or >= 300 ||
            response.Offers is not { } offers ||
            response.Path is not { } path ||
            !IsNativeSearch("POST", path) ||
            response.CodeReport is not { HasProductList: true } ||
            known is not null &&
            (!known.NativeProductSearch || known.Method != "POST" || known.Path != path))
            return null;
        // With no mapping, a default native mapping is made that reads the code from
        // "ProductCode".
        known ??= new PortalJsonRows("POST", path, [], "ProductCode", null, null, null, null, null, true);
        LearnedPortalSearch.Row[] rows = offers.Select(offer => new LearnedPortalSearch.Row(
            offer.Reference,
            offer.PortalPrice ?? (offer.Price is null ? "" : offer.FormattedPrice),
            offer.Stock,
            offer.Description,
            offer.Brand,
            offer.OemReference ?? "",
            offer.Catalog,
            offer.ProductImageLink,
            SaleQuantity: offer.SaleQuantity)).ToArray();
        return new Result(known, rows, received, offers, response.CodeReport,
            response.Requested);
    }

    private void Remember(Result[] results)
    {
        recent.AddRange(results);
        // Trimming happens even for an empty batch. For example, ten held plus five new gives
        // fifteen, so the oldest three are dropped.
        if (recent.Count > 12)
            recent.RemoveRange(0, recent.Count - 12);
        if (results.Length == 0)
            return;
        // The new source is installed before the old one completes, so a waiter that loops back
        // captures the fresh task. An empty batch wakes no one.
        TaskCompletionSource<bool> notify = changed;
        changed = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        notify.TrySetResult(true);
    }

    internal async Task<Result> WaitAsync(
        DateTimeOffset since,
        string sample,
        CancellationToken cancellation)
    {
        while (true)
        {
            // The task is captured before Find runs. If Remember fires between Find and the await,
            // the captured task is already complete, so the wakeup is not lost. Cancellation, or
            // Dispose cancelling the source, ends the loop with an exception.
            Task<bool> nextChange = changed.Task;
            Result result = Find(since, sample);
            if (result is not null)
                return result;
            await nextChange.WaitAsync(cancellation);
        }
    }

    /// <summary>
    /// Reads the generic wrappers used by portal endpoints.
    /// </summary>
    internal static Result[] Parse(
        JsonElement root,
        string method,
        string path,
        DateTimeOffset received,
        PortalJsonRows known = null,
        PortalStockProfile stockProfile = null)
    {
        // The native branch runs when the mapping is marked native, or when there is no mapping
        // and the endpoint looks native.
        if (known?.NativeProductSearch == true ||
            known is null && IsNativeSearch(method, path))
        {
            if (!IsNativeSearch(method, path) ||
                known is not null && (known.Method != method || known.Path != path))
                return [];
            try
            {
                (IReadOnlyList<PartOffer> offers, StockCodeReport report) =
                    B2bPortalResults.ParseResponse(root, "", stockProfile);
                if (offers is not null && report.HasProductList)
                    return [FromNative(new B2bPortalResults.Response(200, offers,
                        report, path), received, known)];
            }
            catch (JsonException) when (known is null) { }
            // A known native mapping never falls through to the generic readers.
            if (known is not null)
                return [];
        }
        if (known is not null)
        {
            JsonElement node = root;
            // Each collection step first passes the node through ExpandJson. A non-object node or
            // a missing property gives no result.
            foreach (string property in known.Collection)
            {
                node = PortalStockCodes.ExpandJson(node);
                if (node.ValueKind != JsonValueKind.Object ||
                    !node.TryGetProperty(property, out node))
                    return [];
            }
            Result profile = Read(PortalStockCodes.ExpandJson(node), known, received);
            return profile is null ? [] : [profile];
        }
        List<Result> results = [];
        Walk(root, [], method, path, received, results);
        return [.. results];
    }

    private static bool IsNativeSearch(string method, string path)
    {
        // The method must be exactly "POST". Only the last path segment, after trailing slashes
        // are trimmed, is compared case-insensitively. For example, "/api/productsearch/" yields
        // "productsearch", which matches.
        return method == "POST" && path.TrimEnd('/').Split('/').LastOrDefault() is { } item &&
               (item.Equals("ProductSearch", StringComparison.OrdinalIgnoreCase) ||
                item.Equals("ProductSearchSpecial", StringComparison.OrdinalIgnoreCase));
    }

    private static Result Read(JsonElement node, PortalJsonRows profile, DateTimeOffset received)
    {
        if (node.ValueKind != JsonValueKind.Array)
            return null;
        List<LearnedPortalSearch.Row> rows = [];
        // Only the first 250 elements are read. Non-object elements are skipped.
        foreach (JsonElement item in node.EnumerateArray().Take(250))
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            string code = Value(profile.Code, item);
            string price = Value(profile.Price, item);
            string stock = Value(profile.Stock, item);
            // A row needs a code of 1 to 100 characters plus a price or a stock value.
            if (code.Length is > 0 and <= 100 && (price.Length > 0 || stock.Length > 0))
                rows.Add(new LearnedPortalSearch.Row(code, price, stock,
                    Value(profile.Description, item), Value(profile.Brand, item),
                    Value(profile.Oem, item),
                    PortalCatalogFields.Read(item, "json", profile.Code, profile.Price, profile.Stock),
                    B2bPortalResults.ReadProductImage(item).Link,
                    SaleQuantity: PortalSaleQuantity.FromJson(item)));
        }
        // An empty array yields a Result with no rows, a valid empty hit. A non-empty array with
        // no usable rows yields null.
        return rows.Count > 0 || node.GetArrayLength() == 0 ? new Result(profile, [.. rows], received) : null;
    }

    private static void Walk(
        JsonElement node,
        string[] location,
        string method,
        string path,
        DateTimeOffset received,
        ICollection<Result> results)
    {
        // Recursion stops below five property levels or once six results exist. Objects contribute
        // only their first 32 properties.
        if (location.Length > 5 || results.Count >= 6)
            return;
        node = PortalStockCodes.ExpandJson(node);
        if (node.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty item in node.EnumerateObject().Take(32))
                Walk(item.Value, [.. location, item.Name], method, path,
                    received, results);
            return;
        }
        // Empty arrays are skipped here, so discovery never reports an empty result.
        if (node.ValueKind != JsonValueKind.Array || node.GetArrayLength() == 0)
            return;
        // Only the first twelve elements are tried as a template. The first object that yields a
        // code plus a price or stock field fixes the mapping. Read then applies it to the whole
        // array and the loop returns.
        foreach (JsonElement item in node.EnumerateArray().Take(12))
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            string[] fields = item.EnumerateObject().Select(property => property.Name).ToArray();
            var labeled = fields.Select(@field =>
                (field: @field, key: PortalCatalogFields.Key(@field))).ToArray();
            string Field(params string[] aliases)
            {
                // Aliases are tried in priority order, not field order. The original property name
                // is returned for the first alias whose normalized key matches, so STOCKCODE beats
                // CODE when both exist.
                return aliases.Select(@alias =>
                        labeled.FirstOrDefault(field => field.key == @alias).field)
                    .FirstOrDefault(@field => @field is not null);
            }

            string code = Field("STOCKCODE", "PRODUCTCODE", "PARTCODE", "PARTNUMBER",
                "STOKKODU", "STOKKOD", "STOKNO", "URUNKODU", "MALZEMEKODU",
                "PARCAKODU", "PARCANO", "SKU", "CODE", "KOD");
            string price = Field("NETPRICE", "DEALERPRICE", "SALEPRICE", "PRICE",
                "NETFIYAT", "SATISFIYATI", "FIYAT");
            string stock = Field("TOTALSTOCK", "STOCKQUANTITY", "QUANTITYINSTOCK",
                "STOCKSTATUS", "AVAILABLESTOCK", "STOKMIKTARI", "STOKDURUMU",
                "STOCK", "STOK", "AVAILABILITY", "QTY");
            if (code is null || price is null && stock is null)
                continue;
            var profile = new PortalJsonRows(method, path, location, code,
                price, stock,
                Field("DESCRIPTION", "PRODUCTNAME", "PARTNAME", "URUNADI", "STOKADI",
                    "ACIKLAMA", "NAME"),
                Field("BRANDNAME", "BRAND", "MARKA", "MARKAADI", "MANUFACTURERNAME",
                    "URETICIADI"),
                Field("OEMCODE", "OEMNUMBER", "OEMNO", "OEM"));
            if (Read(node, profile, received) is { } result)
                results.Add(result);
            return;
        }
    }

    private static string Value(string field, in JsonElement item)
    {
        // Strings, numbers and booleans are trimmed text. Missing fields, objects, arrays, nulls
        // and text longer than 500 characters become empty strings.
        return field is not null && item.TryGetProperty(field, out JsonElement value) &&
               value.ValueKind is JsonValueKind.String or JsonValueKind.Number
                   or JsonValueKind.True or JsonValueKind.False
            ? value.ToString().Trim() is { Length: <= 500 } text ? text : ""
            : "";
    }
    /// <summary>
    /// Read never sets Requested, so results found by mapping or discovery are never returned by
    /// Find or WaitAsync.
    /// </summary>
    internal sealed record Result(
        PortalJsonRows Mapping,
        LearnedPortalSearch.Row[] Rows,
        DateTimeOffset Received,
        IReadOnlyList<PartOffer> NativeOffers = null,
        StockCodeReport CodeReport = null,
        DateTimeOffset? Requested = null)
    {
        internal IReadOnlyList<PartOffer> Offers(string supplier, Uri page)
        {
            // Native offers are copied with the supplier and a preview image address set. Learned
            // rows are turned into offers by LearnedPortalSearch.
            return NativeOffers is null ? LearnedPortalSearch.Offers(Rows, supplier, page) : NativeOffers
                .Select(offer => offer with {
                    Supplier = supplier,
                    ProductImageAddress =
                        ProductThumbnails.PreviewAddress(offer.ProductImageLink, page)
                })
                .ToArray();
        }
    }

    internal sealed class RequestTracker
    {
        /// <summary>
        /// Holds, per key, the earliest start time and the number of requests still open.
        /// </summary>
        private readonly Dictionary<string, (DateTimeOffset Started, int Count)> pending = [];

        internal void Start(string key, DateTimeOffset started)
        {
            // A repeat start keeps the earlier time and increments the count. For example, starts
            // at 10:00 then 09:59 leave (09:59, 2).
            pending[key] = pending.TryGetValue(key, out (DateTimeOffset Started, int Count) current)
                ? (current.Started < started ? current.Started : started, current.Count + 1)
                : (started, 1);
        }

        internal DateTimeOffset? Complete(string key)
        {
            // Each completion returns the earliest start. At count 2 it decrements to 1. The last
            // completion removes the key, and an unknown key gives null.
            return pending.TryGetValue(key, out (DateTimeOffset Started, int Count) current)
                ? current.Count == 1 ? pending.Remove(key) is not false
                    ? (DateTimeOffset?)current.Started : null
                    : (pending[key] = (current.Started, current.Count - 1))
                    is var _ ? (DateTimeOffset?)current.Started : null : null;
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent. Cancelling the pending signal makes any WaitAsync in progress end
        // with cancellation.
        if (disposed) return;
        disposed = true;
        responses.Dispose();
        changed.TrySetCanceled();
        recent.Clear();
    }
}
