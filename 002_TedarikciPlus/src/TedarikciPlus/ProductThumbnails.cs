/*
 * Turns product image addresses found on a supplier portal page into WPF bitmaps, trying several
 * sources in turn. FindOnResultPageAsync runs a script inside the loaded result page to pair each
 * requested code with a single image source. LoadAsync fetches addresses through the page itself
 * with FetchScript, then falls back to image bytes the page already holds in its DevTools resource
 * tree, and for previews finally downloads directly with a cookie-less HttpClient. Each later
 * stage only fills entries the earlier ones left empty, and all decoding goes through
 * PortalLogo.Decode.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus {
    /// <summary>
    /// Keeps no per-call state; PreviewClient is the only shared object and is reused by every
    /// preview download.
    /// </summary>
    internal static class ProductThumbnails {
        /// <summary>
        /// Script text that ends with an open function; callers append "(origin, urls, preview)".
        /// Up to four workers take indices from a shared counter. Each fetch sends credentials only
        /// to the page's own origin, refuses redirects and skips unlisted content types and bodies
        /// over 2 MiB. Each image is scaled so its longest side is at most 160 (1200 for previews),
        /// drawn on white and re-encoded as JPEG base64 without the data: prefix. For example,
        /// 2000x1000 gives scale 0.08 and a 160x80 canvas. Failed slots stay null, so the array
        /// keeps the input order that DecodeImages relies on.
        /// </summary>
        internal const string FetchScript = "(async (origin, urls, preview) => {\n" + @"    if (location.origin !== origin) return [];
    const results = Array(urls.length).fill(null);
    const controller = new AbortController();
    const deadline = setTimeout(() => controller.abort(), preview ? 3800 : 1800);
    const byteLimit = 2 * 1024 * 1024;
    let index = 0;
    try {
        async function worker() {
            while (index < urls.length && !controller.signal.aborted) {
                const position = index++;
                try {
                    const url = new URL(urls[position]);
                    if (url.protocol !== 'https:' || url.username || url.password) continue;
                    const local = url.origin === origin;
                    const image = await fetch(url, { credentials: local ? 'same-origin' : 'omit',
                        mode: local ? 'same-origin' : 'cors', referrerPolicy: 'no-referrer',
                        redirect: 'error', signal: controller.signal });
                    const type = (image.headers.get('content-type') || '').split(';')[0].trim();
                    if (!image.ok || !image.body || !['image/png','image/jpeg','image/gif','image/webp'].includes(type)
                        || Number(image.headers.get('content-length')) > byteLimit) continue;
                    const reader = image.body.getReader();
                    let size = 0;
                    const chunks = [];
                    while (true) {
                        const { value, done } = await reader.read();
                        if (done) {
                            if (location.origin !== origin) break;
                            const bitmap = await createImageBitmap(new Blob(chunks, { type }));
                            try {
                                const side = preview ? 1200 : 160;
                                const scale = Math.min(1, side / Math.max(bitmap.width, bitmap.height));
                                const canvas = document.createElement('canvas');
                                canvas.width = Math.max(1, Math.round(bitmap.width * scale));
                                canvas.height = Math.max(1, Math.round(bitmap.height * scale));
                                const context = canvas.getContext('2d', { alpha: false });
                                context.fillStyle = 'white';
                                context.fillRect(0, 0, canvas.width, canvas.height);
                                context.drawImage(bitmap, 0, 0, canvas.width, canvas.height);
                                const data = canvas.toDataURL('image/jpeg', preview ? .86 : .82).split(',', 2)[1];
                                if (data?.length <= 350000) results[position] = data;
                            } finally { bitmap.close(); }
                            break;
                        }
                        size += value.length;
                        if (size > byteLimit) {
                            await reader.cancel();
                            break;
                        }
                        chunks.push(value);
                    }
                } catch { }
            }
        }
        await Promise.all(Array.from({ length: Math.min(4, urls.length) }, worker));
        return results;
    } finally {
        clearTimeout(deadline);
    }
})";

        /// <summary>
        /// Cookies and automatic redirects are off, so a 3xx answer fails the success check in
        /// DownloadPreviewAsync instead of being followed.
        /// </summary>
        private static readonly HttpClient PreviewClient = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

        /// <summary>
        /// Compared case-insensitively against Path.GetExtension output, which includes the dot, so
        /// ".JPG" matches.
        /// </summary>
        private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) {
            ".jpg", ".jpeg", ".png", ".webp", ".gif" };

        /// <summary>
        /// A keyword must be bounded by a separator or the path ends on both sides.
        /// "/catalog/product-image/42" matches, but "/imagesets/x" does not, because the letter
        /// after "images" is not a separator.
        /// </summary>
        private static readonly Regex ImageRoute = new(
            @"(?:^|[/_-])(?:images?|photos?|pictures?|media|thumbnails?|gorsel|fotograf|productimage|productphoto)(?:$|[/_.-])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

        internal static bool CanFetch(Uri uri)
            => uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
                && !IsPlaceholder(uri) && (HasImageExtension(uri.AbsolutePath) || ImageRoute.IsMatch(uri.AbsolutePath));

        /// <summary>
        /// An address without an extension yields an empty string, which is not in the set.
        /// AbsolutePath excludes the query, so "?v=2" does not hide ".png".
        /// </summary>
        internal static bool HasImageExtension(string path) => Extensions.Contains(Path.GetExtension(path));

        /// <summary>
        /// Resolves a link against the page, where an absolute link replaces it. It returns null
        /// for null, empty or longer-than-2048 links, for plain http results even on an https page,
        /// and for placeholder paths.
        /// </summary>
        internal static Uri? PreviewAddress(string? link, Uri page)
            => link is { Length: > 0 and <= 2048 } && Uri.TryCreate(page, link, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && !IsPlaceholder(uri) ? uri : null;

        /// <summary>
        /// Uses the same boundary rule as ImageRoute. "/img/no-image.png" is a placeholder, while
        /// "/blanket.jpg" is not, because "blank" is followed by a letter.
        /// </summary>
        internal static bool IsPlaceholder(Uri uri)
            => Regex.IsMatch(uri.AbsolutePath,
                   @"(?:^|[/_.-])(?:loading|loader|preloader|spinner|ajax[-_]?loader|placeholder|no[-_]?(?:image|photo|picture)|spacer|blank)(?:$|[/_.-])",
                   RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Accepts only base64 PNG or JPEG data URLs of at most 350000 characters, the same cap the
        /// page scripts apply to the strings they return.
        /// </summary>
        internal static BitmapSource? DecodeInline(string? data) {
            if (data is not { Length: > 0 } || data.Length > 350000)
                return null;
            var comma = data.IndexOf(',');
            // The prefix comparison is exact and case-sensitive, so "data:image/PNG;base64" and
            // GIF or WebP data URLs give null.
            if (comma < 0 || data[..comma] is not ("data:image/png;base64" or "data:image/jpeg;base64"))
                return null;
            try {
                // Everything after the first comma is the payload; Convert.FromBase64String throws
                // FormatException on bad input, which becomes null below.
                using var stream = new MemoryStream(Convert.FromBase64String(data[(comma + 1)..]));
                return PortalLogo.Decode(stream, 2048, 512);
            } catch (FormatException) {
                return null;
            }
        }

        internal static async Task<IReadOnlyDictionary<string, string>> FindOnResultPageAsync(
            B2bPortalSearch.ResultPage page, B2bPortalAddress address, string[] codes, CancellationToken token) {
            if (codes.Length == 0)
                return new Dictionary<string, string>();
            try {
                // Checked here to avoid running the script on a foreign page; the script checks
                // the origin again because navigation can happen before it runs.
                if (!address.IsSameOrigin(page.Browser.Source))
                    return new Dictionary<string, string>();
                // The script gives {} unless timeOrigin and href still equal page.Stamp, so a
                // reload or navigation yields nothing. It scans up to 3000 visible, non-header
                // rows and takes a row only if it has exactly one distinct wanted code. A code is
                // returned only if exactly one row matched it, that row has at most one image
                // column, and one distinct source is found there; a code seen in two rows is
                // omitted. Arguments are JSON-serialized, so they arrive as literals.
                var result = await page.Browser.ExecuteScriptAsync(@"((origin, stamp, codes) => {
    if (location.origin !== origin || window !== window.top
        || String(performance.timeOrigin) + '|' + location.href !== stamp) return {};
    const visible = element => element.getClientRects().length > 0
    && !element.closest('[hidden],[inert],[aria-hidden=true]')
    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
        ?? getComputedStyle(element).visibility === 'visible');
    function productRowImage(row, imageCell) {
    const marked = 'img[itemprop=image],.product-image,.product-photo,.product-thumbnail,[data-product-image]';
    const mediaPath = /(?:\.(?:jpe?g|png|gif|webp)$|[/_-](?:images?|photos?|pictures?|media|thumbnails?|gorsel|fotograf|productimage|productphoto)(?:$|[/_.-]))/i;
    const markedItems = [...row.querySelectorAll(marked)];
    const images = imageCell ? [imageCell, ...imageCell.querySelectorAll('img,a[href],[data-image-url],[data-photo-url]')]
        : markedItems.length ? markedItems : [...row.querySelectorAll('img')].filter(img =>
            img.naturalWidth >= 48 && img.naturalHeight >= 48 && img.getBoundingClientRect().width >= 24);
    const pick = element => {
        if (element.matches('[aria-hidden=true]')) return null;
        const declared = ['data-src','data-original','data-original-src','data-lazy-src','data-image-url',
            'data-photo-url','data-full-image','data-product-image']
            .map(name => element.getAttribute(name));
        const css = element.style?.backgroundImage?.match(/^url\([""']?(.*?)[""']?\)$/i)?.[1];
        const linked = element.getAttribute('href');
        const candidates = [...declared, element.currentSrc, element.getAttribute('src'), css, linked];
        for (const value of candidates) {
            if (!value || /(?:no[-_ ]?(?:image|photo|picture)|placeholder|spacer|blank|logo|icon|spinner|loading|preloader|ajax[-_]?loader|(?:^|[/_.-])loader(?:$|[/_.-]))/i.test(value.slice(0, 250))) continue;
            if (/^data:image\/(png|jpeg);base64,/.test(value) && value.length <= 350000) return value;
            if (value.length > 2048) continue;
            try {
                const url = new URL(value, document.baseURI);
                if (url.protocol === 'https:' && !url.username && !url.password
                    && (value !== linked || mediaPath.test(url.pathname))) return url.href;
            } catch {}
        }
        return null;
    };
    const rendered = images.filter(element => element.matches('img')).map(pick).filter(Boolean);
    const sources = [...new Set(rendered.length ? rendered : images.map(pick).filter(Boolean))];
    return sources.length === 1 ? sources[0] : null;
}
    function exactPhotoRows(codes) {
    const key = value => String(value ?? '').normalize('NFKC').trim().replace(/\s+/g, ' ')
        .replace(/[\p{Pd}\u2212]/gu, '-').replace(/[İı]/g, 'I').toUpperCase();
    const label = value => key(value).normalize('NFD').replace(/\p{M}/gu, '')
        .replace(/[^A-Z0-9 ]+/g, ' ').trim();
    const stockLabel = /^(?:KODU|STOK ?KODU|URUN ?KODU|PARCA ?KODU|STOK ?NO|URUN ?NO|PRODUCT ?CODE|STOCK ?CODE|PART ?CODE|ITEM ?CODE|SKU)$/;
    const imageLabel = /^(?:GORSEL|FOTOGRAF|RESIM|FOTO|URUN ?GORSELI|URUN ?FOTOGRAFI|URUN ?RESMI|IMAGE|PHOTO|PRODUCT ?IMAGE|PICTURE|THUMBNAIL)$/;
    const oemLabel = /^(?:OEM|OEM ?(?:KODU|NO|CODE|NUMBER)|ORIJINAL ?(?:KOD|NO))$/;
    const attributes = cell => ['data-field', 'data-title', 'data-label', 'aria-label', 'itemprop']
        .map(name => label(cell.getAttribute(name)));
    const wanted = new Set(codes);
    const matches = new Map();
    const headersByGrid = new Map();
    const gridSelector = 'table,[role=grid],[role=table],.dx-datagrid,.k-grid,ngx-datatable';
    const gridOf = element => element.closest('.dx-datagrid,.k-grid,ngx-datatable') ?? element.closest(gridSelector);
    const rowSelector = 'tr,[role=row],article,[itemtype*=Product]';
    for (const row of [...document.querySelectorAll(rowSelector)].slice(0, 3000)) {
        if (row.closest('thead,.dx-datagrid-headers,[aria-busy=true]') || !visible(row)) continue;
        // Grids can wrap cells in pinned/scrollable groups. Only accept
        // cells owned by this row, excluding nested detail-table rows.
        const cells = [...row.querySelectorAll('td,[role=cell],[role=gridcell]')]
            .filter(cell => cell.closest(rowSelector) === row);
        const grid = gridOf(row);
        if (grid && !headersByGrid.has(grid)) {
            const headers = [...grid.querySelectorAll('thead tr:last-child > th,thead tr:last-child > td,[role=columnheader],.dx-header-row > td')]
                .filter(header => gridOf(header) === grid);
            headersByGrid.set(grid, headers);
        }
        const headers = headersByGrid.get(grid) ?? [];
        const field = (cell, index, test) => {
            const header = cell.hasAttribute('aria-colindex')
                ? headers.find(item => item.getAttribute('aria-colindex') === cell.getAttribute('aria-colindex'))
                : headers.length === cells.length ? headers[index] : null;
            return attributes(cell).some(value => test.test(value))
                || (header && (test.test(label(header.innerText)) || attributes(header).some(value => test.test(value))));
        };
        const foundCodes = ['data-stock-code','data-product-code','data-sku'].map(name => key(row.getAttribute(name)));
        const stockCells = cells.filter((cell, index) => field(cell, index, stockLabel));
        if (stockCells.length === 1) {
            const cell = stockCells[0];
            const declaredCode = key(cell.getAttribute('data-stock-code') ?? cell.getAttribute('title'));
            foundCodes.push(key(cell.innerText), declaredCode);
        } else if (stockCells.length === 0) {
            const exactCells = cells.filter((cell,index) => !field(cell,index,oemLabel)
                && wanted.has(key(cell.innerText)));
            if (exactCells.length === 1)
                foundCodes.push(key(exactCells[0].innerText));
        }
        for (const item of row.querySelectorAll('[itemprop=sku],[data-stock-code],[data-product-code],[data-sku]')) {
            if (item.closest(rowSelector) !== row) continue;
            foundCodes.push(key(item.getAttribute('data-stock-code') ?? item.getAttribute('data-product-code')
                ?? item.getAttribute('data-sku') ?? item.getAttribute('content') ?? item.innerText));
        }
        const codesInRow = [...new Set(foundCodes.filter(code => wanted.has(code)))];
        if (codesInRow.length !== 1) continue;
        const code = codesInRow[0];
        const imageCells = cells.filter((cell, index) => field(cell, index, imageLabel));
        if (!matches.has(code)) matches.set(code, []);
        matches.get(code).push({row, imageCells});
    }
    return matches;
}
    const rows = exactPhotoRows(codes);
    return Object.fromEntries([...rows].flatMap(([code, items]) => {
        if (items.length !== 1) return [];
        const {row, imageCells} = items[0];
        const source = imageCells.length <= 1 ? productRowImage(row, imageCells[0]) : null;
        return source ? [[code, source]] : [];
    }));
})(" + JsonSerializer.Serialize(address.Origin) + "," + JsonSerializer.Serialize(page.Stamp) + "," + JsonSerializer.Serialize(codes) + ")")
                    .WaitAsync(TimeSpan.FromSeconds(2), token);
                // ExecuteScriptAsync returns JSON text; a literal null deserializes to null and
                // becomes an empty map.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(result) ?? new();
            } catch (Exception ex) when (ex is COMException or InvalidOperationException or TimeoutException or JsonException) {
                // Script, timeout and JSON failures give an empty map; cancellation through token
                // is not in the filter and propagates.
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Loads a single address at thumbnail size and gives null when no stage produced a bitmap
        /// for it.
        /// </summary>
        internal static async Task<BitmapSource?> DownloadAsync(CoreWebView2 browser, B2bPortalAddress address, Uri image,
            CancellationToken token) => (await LoadAsync([image], address, browser, token)).GetValueOrDefault(image);

        internal static async Task<IReadOnlyDictionary<Uri, BitmapSource>> LoadAsync(
            IEnumerable<Uri> addresses, B2bPortalAddress address, CoreWebView2 browser, CancellationToken token,
            bool preview = false) {
            // Distinct uses Uri equality; at most 16 addresses are kept, or 1 for a preview, and
            // the rest are dropped.
            var candidates = addresses.Where(uri => uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps
                && uri.UserInfo.Length == 0 && !IsPlaceholder(uri)).Distinct().Take(preview ? 1 : 16).ToArray();
            if (candidates.Length == 0) return new Dictionary<Uri, BitmapSource>();
            try {
                // Only addresses that pass CanFetch are fetched by the page script; the others can
                // still be found in the resource tree below.
                var fetchable = candidates.Where(CanFetch).ToArray();
                var images = new Dictionary<Uri, BitmapSource>();
                if (fetchable.Length > 0) {
                    // Appends the argument list; the origin and addresses are JSON literals and
                    // preview becomes a JavaScript boolean.
                    var script = FetchScript + "(" + JsonSerializer.Serialize(address.Origin) + "," + JsonSerializer.Serialize(fetchable.Select(uri => uri.AbsoluteUri))
                        + "," + (preview ? "true" : "false") + ")";
                    try {
                        // awaitPromise and returnByValue return the script's finished array
                        // inline. The 3 or 5 second wait is longer than the script's own 1.8 or
                        // 3.8 second abort, so partial results normally arrive first.
                        var result = await browser.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new {
                            expression = script, awaitPromise = true, returnByValue = true }))
                            .WaitAsync(TimeSpan.FromSeconds(preview ? 5 : 3), token);
                        // Decoding runs on the thread pool. A failure in this stage leaves images
                        // empty and the fallbacks still run.
                        images = await Task.Run(() => DecodeImages(fetchable, result, preview), token);
                    } catch (Exception ex) when (ex is COMException or InvalidOperationException or TimeoutException or JsonException) {
                    }
                }
                // Falls back only when some candidate is still missing and the browser still shows
                // the portal origin.
                if (images.Count != candidates.Length && address.IsSameOrigin(browser.Source)) {
                    // Linked to the caller's token, with an extra 2 second limit for the whole
                    // resource-tree pass.
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(2));
                    try {
                        // A timeout from this deadline is swallowed, keeping whatever was added so
                        // far; caller cancellation is excluded by the filter and propagates.
                        await ReadLoadedImagesAsync(browser, address, candidates, images, preview, deadline.Token);
                    } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                    } catch (Exception ex) when (ex is COMException or InvalidOperationException or TimeoutException or JsonException) {
                    }
                }
                // Preview only: a direct request without page cookies for each fetchable address
                // still missing, each limited to 4 seconds. Since previews keep one candidate,
                // this is at most one request.
                if (preview && address.IsSameOrigin(browser.Source)) {
                    foreach (var uri in candidates.Where(uri => !images.ContainsKey(uri) && CanFetch(uri))) {
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                        deadline.CancelAfter(TimeSpan.FromSeconds(4));
                        try {
                            // Network and stream errors skip the address; only a decoded bitmap is
                            // stored.
                            if (await DownloadPreviewAsync(uri, PreviewClient, deadline.Token) is { } image)
                                images[uri] = image;
                        } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                        } catch (Exception ex) when (ex is HttpRequestException or IOException) {
                        }
                    }
                }
                // May hold only some candidates; callers must treat missing keys as not found.
                return images;
            } catch (Exception ex) when (ex is COMException or InvalidOperationException or TimeoutException or JsonException) {
                // Any listed failure outside the guarded stages discards partial results and
                // returns an empty map.
                return new Dictionary<Uri, BitmapSource>();
            }
        }

        internal static async Task<BitmapSource?> DownloadPreviewAsync(Uri uri, HttpClient client, CancellationToken token) {
            // Repeats the CanFetch check because callers can pass any address.
            if (!CanFetch(uri)) return null;
            // Reading only headers first lets the size and type checks reject a response before
            // its body is read.
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            // A missing Content-Length compares as false, so such responses pass here and are
            // capped by the read loop instead.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 2 * 1024 * 1024
                || response.Content.Headers.ContentType?.MediaType is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp"))
                return null;
            await using var source = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            while (true) {
                var read = await source.ReadAsync(chunk, token);
                if (read == 0) break;
                // Running cap of 2,097,152 bytes. With 2,090,000 buffered and a 16,384-byte read,
                // the total of 2,106,384 is over the cap, so the download is dropped.
                if (buffer.Length + read > 2 * 1024 * 1024) return null;
                buffer.Write(chunk, 0, read);
            }
            // Rewinds the buffer, since writing left its position at the end.
            buffer.Position = 0;
            // Uses the same arguments DecodeBytes passes for previews.
            return PortalLogo.Decode(buffer, 4096, 1200);
        }

        /// <summary>
        /// Reads images the page has already loaded from its DevTools resource tree and adds them
        /// to the shared images dictionary. Only the top frame's own resources are read, not those
        /// of child frames.
        /// </summary>
        private static async Task ReadLoadedImagesAsync(
            CoreWebView2 browser, B2bPortalAddress address, Uri[] candidates,
            Dictionary<Uri, BitmapSource> images, bool preview, CancellationToken token) {
            using var tree = JsonDocument.Parse(await browser.CallDevToolsProtocolMethodAsync(
                "Page.getResourceTree", "{}").WaitAsync(TimeSpan.FromSeconds(2), token));
            // Returns quietly if the reply lacks the expected shape or the top frame is no longer
            // on the portal origin.
            if (!tree.RootElement.TryGetProperty("frameTree", out var frameTree)
                || !frameTree.TryGetProperty("resources", out var resources)
                || !frameTree.TryGetProperty("frame", out var frame) || !frame.TryGetProperty("id", out var frameId)
                || !frame.TryGetProperty("url", out var frameUrl) || !address.IsSameOrigin(frameUrl.GetString())) return;
            // Removing each URL from this set on first sight means every candidate is fetched at
            // most once, and images.Add below cannot meet a duplicate key.
            var missing = candidates.Where(candidate => !images.ContainsKey(candidate)).ToHashSet();
            foreach (var item in resources.EnumerateArray()) {
                // && binds tighter than ||, so the last three terms form one test: a resource is
                // skipped for a reported contentSize over 1.5e6, while an absent size does not
                // skip it.
                if (!item.TryGetProperty("type", out var resourceType) || resourceType.GetString() != "Image"
                    || !item.TryGetProperty("url", out var resourceUrl)
                    || !Uri.TryCreate(resourceUrl.GetString(), UriKind.Absolute, out var uri)
                    || !missing.Remove(uri) || !item.TryGetProperty("mimeType", out var mimeType)
                    || mimeType.GetString() is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp")
                    || item.TryGetProperty("contentSize", out var contentSize)
                    && contentSize.TryGetDouble(out var size) && size > 1.5e6) continue;
                // Page.getResourceContent needs both the frame id and the exact URL reported in
                // the tree.
                var message = JsonSerializer.Serialize(new { frameId = frameId.GetString(), url = resourceUrl.GetString() });
                using var content = JsonDocument.Parse(await browser.CallDevToolsProtocolMethodAsync(
                    "Page.getResourceContent", message).WaitAsync(TimeSpan.FromSeconds(2), token));
                // Only base64-encoded bodies of 1 to 2,000,000 characters are decoded; text bodies
                // are ignored.
                if (content.RootElement.TryGetProperty("base64Encoded", out var base64Encoded)
                    && base64Encoded.ValueKind == JsonValueKind.True
                    && content.RootElement.TryGetProperty("content", out var body)
                    && body.GetString() is { Length: > 0 and <= 2_000_000 } data
                    && DecodeBytes(data, preview) is { } image)
                    images.Add(uri, image);
            }
        }

        /// <summary>
        /// Maps the script's result array back to candidates by position, so a missing value or a
        /// length mismatch returns no images. Malformed JSON throws JsonException, which LoadAsync
        /// catches.
        /// </summary>
        private static Dictionary<Uri, BitmapSource> DecodeImages(Uri[] candidates, string result, bool preview) {
            var images = new Dictionary<Uri, BitmapSource>();
            using var document = JsonDocument.Parse(result);
            if (!document.RootElement.TryGetProperty("result", out var cdpResult) || !cdpResult.TryGetProperty("value", out var value)
                || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != candidates.Length) return images;
            // Null slots from failed fetches and strings over 350000 characters are skipped.
            for (var index = 0; index < candidates.Length; index++)
                if (value[index].ValueKind == JsonValueKind.String && value[index].GetString() is { Length: > 0 and <= 350000 } data
                    && DecodeBytes(data, preview) is { } image) images[candidates[index]] = image;
            return images;
        }

        /// <summary>
        /// Decodes raw base64 without a data: prefix, passing 1200 for previews and 160 for
        /// thumbnails as the last Decode argument.
        /// </summary>
        private static BitmapSource? DecodeBytes(string data, bool preview) {
            try {
                using var buffer = new MemoryStream(Convert.FromBase64String(data));
                return PortalLogo.Decode(buffer, 4096, preview ? 1200 : 160);
            } catch (Exception ex) when (ex is FormatException or COMException) {
                // Both caught exception types mean an unusable image, which leaves that address
                // out of the result.
                return null;
            }
        }
    }
}
