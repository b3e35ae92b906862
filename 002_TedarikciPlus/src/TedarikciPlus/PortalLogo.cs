/*
 * GetAsync tries three sources in turn and returns the first frame that decodes. They are the
 * on-disk cache, a bundled resource named after the host, and a network lookup that fetches the
 * page, collects its icon links, adds "/favicon.ico" and tries at most five candidates. Every
 * request goes through Download, which follows redirects by hand only while each hop stays on the
 * portal's origin, and which caps bodies at ByteLimit. GetAsync only reads the cache; files get
 * there only through Save. Decode is shared by all three sources and always returns a frozen
 * bitmap or null.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TedarikciPlus;

/// <summary>Resolves a portal's own icon: the on-disk cache, bundled logos,
/// then a small HTTPS-only lookup (the portal's link icons plus its favicon).</summary>
internal static class PortalLogo
{
    /// <summary>
    /// Automatic redirects are off so Download can check the origin of every hop itself.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
    private static readonly Regex Tags = new("<(?<tag>base|link)\\b[^>]*>", RegexOptions.IgnoreCase);
    /// <summary>
    /// All three alternatives fill the same "value" group, so double-quoted, single-quoted and bare
    /// values are read alike.
    /// </summary>
    private static readonly Regex Attributes = new(
        """(?<key>[a-z][\w:-]*)\s*=\s*(?:"(?<value>[^"]*)"|'(?<value>[^']*)'|(?<value>[^\s>]+))""",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// This is 1 MiB. It is checked against the declared Content-Length and again against the bytes
    /// actually read.
    /// </summary>
    private const int ByteLimit = 1_048_576;

    internal static async Task<BitmapSource?> GetAsync(Uri address, CancellationToken cancellation)
    {
        if (ReadCached(address) is { } cached) return cached;

        // Only HTTPS on the default port is looked up, so the host alone names the resource, e.g.
        // "portal.example" gives "TedarikciPlus.Assets.SupplierLogos.portal.example.png".
        if (address.Scheme == Uri.UriSchemeHttps && address.IsDefaultPort)
        {
            var bundled = $"TedarikciPlus.Assets.SupplierLogos.{address.IdnHost}.png";
            using var embedded = typeof(PortalLogo).Assembly.GetManifestResourceStream(bundled);
            // A missing resource yields a null stream, which Decode turns into null, so the lookup
            // falls through to the network.
            if (Decode(embedded) is { } local) return local;
        }

        // One linked source gives the page and all candidates a shared seven-second budget, which
        // the caller's token can also end early.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(7));
        try
        {
            // The page is fetched without query or fragment. The returned Uri is the one after
            // redirects, so relative links resolve against where the page landed.
            var host = await Download(new Uri(address.GetLeftPart(UriPartial.Path)), address, deadline.Token).ConfigureAwait(false);
            // The HTML is always read as UTF-8, whatever charset the page declares.
            var references = host is null ? [] : IconAddresses(host.Value.Uri, Encoding.UTF8.GetString(host.Value.Bytes));
            // The favicon is appended last, so link icons are tried first. Its path is taken from
            // the root of the original address, and duplicates count only once.
            foreach (var uri in references.Append(new Uri(address, "/favicon.ico")).Distinct().Take(5))
            {
                // A failed or oversized candidate is skipped, but a thrown request error ends the
                // whole loop through the catch below.
                if (await Download(uri, address, deadline.Token).ConfigureAwait(false) is not { } file) continue;
                using var stream = new MemoryStream(file.Bytes);
                if (Decode(stream) is { } logo) return logo;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException) { }
        // A timeout, a cancellation by the caller, and no usable icon all end here with null
        // rather than an exception.
        return null;
    }

    /// <summary>
    /// The key is the uppercase hex SHA-256 of the address up to its path. Scheme, host, port and
    /// path change the file name, but query and fragment do not.
    /// </summary>
    private static string CachePath(Uri address) => Path.Combine(
        AccountStore.DirectoryPath, "PortalLogos",
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(address.GetLeftPart(UriPartial.Path)))) + ".png");

    private static BitmapSource? ReadCached(Uri address)
    {
        // A missing file throws FileNotFoundException, an IOException, so an empty cache returns
        // null.
        try { using var stream = File.OpenRead(CachePath(address)); return Decode(stream); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static void Save(Uri address, BitmapSource logo)
    {
        var destination = CachePath(address);
        // The GUID keeps concurrent saves from sharing a temporary file. The PNG is written in
        // full before it takes the cache name.
        var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(logo));
            using (var stream = File.Create(temporary))
                encoder.Save(stream);
            File.Move(temporary, destination, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // File.Delete does not throw for a missing file, so this works whether or not the
            // temporary file was created. Save never reports that caching failed.
            try { File.Delete(temporary); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The page's same-origin icon and apple-touch-icon links, resolved against its base element; SVGs are skipped.</summary>
    internal static IReadOnlyList<Uri> IconAddresses(Uri page, string html)
    {
        var tags = Tags.Matches(html)
            .Select(tag => (Name: tag.Groups["tag"].Value, Value: tag.Value)).ToArray();
        var address = page;
        // Only the first base tag counts. With no base tag, the default tuple has a null Value and
        // the page address stays.
        if (tags.FirstOrDefault(tag => tag.Name.Equals("base", StringComparison.OrdinalIgnoreCase)).Value is { } baseTag
            && Uri.TryCreate(page, Attribute(baseTag, "href"), out var trusted)) address = trusted;
        var references = new List<Uri>();
        foreach (var tag in tags.Where(tag => tag.Name.Equals("link", StringComparison.OrdinalIgnoreCase)))
        {
            // Splitting on whitespace lets "shortcut icon" match through its "icon" token.
            var relationships = Attribute(tag.Value, "rel")?
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (relationships is null || !relationships.Any(value =>
                    value.Equals("icon", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("apple-touch-icon", StringComparison.OrdinalIgnoreCase))) continue;
            var raw = Attribute(tag.Value, "href");
            // Links resolve against the base address but must share the origin of the page, so a
            // base that points elsewhere yields no icons. AbsolutePath ignores the query, so
            // "logo.svg?v=2" is still skipped.
            if (raw is { Length: > 0 } && Uri.TryCreate(address, raw, out var uri)
                && SameOrigin(uri, page) && !uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                references.Add(uri);
        }
        return references;
    }

    /// <summary>
    /// The first attribute with a matching name wins. Its value is HTML-decoded, e.g. "&amp;amp;"
    /// becomes "&amp;", and a missing attribute gives null.
    /// </summary>
    private static string? Attribute(string tag, string name) =>
        Attributes.Matches(tag).FirstOrDefault(match =>
            match.Groups["key"].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
            is { } attribute ? WebUtility.HtmlDecode(attribute.Groups["value"].Value) : null;

    /// <summary>
    /// The target must be HTTPS, so for an http address every Download returns null without sending
    /// a request.
    /// </summary>
    private static bool SameOrigin(Uri target, Uri address) => target.Scheme == Uri.UriSchemeHttps
        && target.UserInfo.Length == 0 && target.IdnHost.Equals(address.IdnHost, StringComparison.OrdinalIgnoreCase)
        && target.Port == address.Port;

    private static async Task<(Uri Uri, byte[] Bytes)?> Download(Uri uri, Uri origin, CancellationToken cancellation)
    {
        // The loop sends at most three requests, so content can come after two redirects at most.
        // A third redirect, or any hop that leaves the origin, ends the loop with null.
        for (var redirect = 0; redirect < 3 && SameOrigin(uri, origin); redirect++)
        {
            // Reading only the headers first lets the length check run before the body is read.
            using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            // A 3xx status without a Location header falls through to the success check and
            // returns null.
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                uri = new Uri(uri, location);
                continue;
            }
            // A missing Content-Length compares as false, so the read loop below enforces the
            // limit alone.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > ByteLimit) return null;
            using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var buffer = new byte[8192];
            while (await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false) is var count and > 0)
            {
                // A body of exactly 1,048,576 bytes is accepted, and one byte more returns null.
                if (bytes.Length + count > ByteLimit) return null;
                bytes.Write(buffer, 0, count);
            }
            return (uri, bytes.ToArray());
        }
        return null;
    }

    /// <summary>The frame nearest 32 pixels wide within maxDimension; optionally scaled down to thumbnailSize, then frozen.</summary>
    internal static BitmapSource? Decode(Stream? stream, int maxDimension = 256, int? thumbnailSize = null)
    {
        if (stream is null) return null;
        try
        {
            // OnLoad loads the pixels here, so callers may dispose the stream afterwards. OrderBy
            // keeps file order on ties, e.g. with frames 16, 32 and 48 it picks 32, and with 16
            // and 48 only, the one listed first wins.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad).Frames
                .Where(frame => frame.PixelWidth > 0 && frame.PixelWidth <= maxDimension
                    && frame.PixelHeight > 0 && frame.PixelHeight <= maxDimension)
                .OrderBy(frame => Math.Abs(frame.PixelWidth - 32)).FirstOrDefault();
            if (frame is null) return null;
            BitmapSource logo = frame;
            // The bitmap is only ever scaled down, e.g. 200×100 with thumbnailSize 64 uses scale
            // 0.32 and gives 64×32.
            if (thumbnailSize.HasValue && Math.Max(frame.PixelWidth, frame.PixelHeight) is var longest && longest > thumbnailSize)
            {
                var scale = (double)thumbnailSize.Value / longest;
                logo = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            }
            // Freezing lets the bitmap cross threads, which the ConfigureAwait(false)
            // continuations in GetAsync need.
            logo.Freeze();
            return logo;
        }
        catch (Exception exception) when (exception is FileFormatException or NotSupportedException
                                              or ArgumentException or IOException)
        {
            // Only the decode errors listed above give null; any other exception reaches the
            // caller.
            return null;
        }
    }
}
