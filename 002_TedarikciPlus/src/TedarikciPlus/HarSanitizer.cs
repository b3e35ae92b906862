/*
 * Turns a raw browser HAR capture into a reduced, redacted HAR that holds only requests to allowed
 * HTTPS origins. Archive drives the work: for each entry it checks the task, method and timestamp,
 * rewrites the URL through Url and Pairs, cleans request and response bodies through Body and
 * Clean, and keeps only a short allow-list of header names with their values replaced. Every text
 * value passes through Scrub, which removes the caller-supplied secrets. Field names and query
 * names go through Name. Sha256 and Canonical give a hash that does not depend on the order of
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal sealed class HarSanitizer
{
    /// <summary>
    /// Marker written in place of removed values; Parameter, ResourceUrl and Clean leave a value
    /// that already equals it as it is.
    /// </summary>
    internal const string Redacted = "[REDACTED]";
    /// <summary>
    /// Secrets to remove from all text, longest first, so a longer secret is replaced before a
    /// shorter one that it contains could break it apart.
    /// </summary>
    private readonly string[] secrets;
    /// <summary>
    /// Matched without anchors against the Key form of a name, so any name containing one of these
    /// words counts, e.g. "userName" becomes "username" and matches "user". A match that takes more
    /// than 100 ms throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex Sensitive = new(
        "pass|pwd|secret|token|cookie|authorization|session|csrf|xsrf|bearer|credential|user|login|account|customer|dealer|cari|bayi|email|mail|phone|telno|mobile|address|adres|tax|vergi|iban|balance|bakiye|contact|captcha|verification|otp|sifre|parola|identity",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Entries are lowercase and contain only letters and digits, because they are compared with
    /// Key output using the set's default case-sensitive comparer.
    /// </summary>
    private static readonly HashSet<string> ProductCodes = new() { "productcode", "stockcode", "partnumber", "partcode", "sku", "stokkodu", "stokkod", "stokno", "urunkodu", "parcano", "reference", "oem", "oemno", "oemcode", "manufacturercode" };
    private static readonly HashSet<string> PublicText = new(ProductCodes)
    { "code", "kod", "productname", "stockname", "description", "urunadi", "stokadi", "aciklama", "brand", "brandname", "marka", "markaadi", "manufacturername", "unit", "birim", "currency", "currencycode", "doviz", "warehouse", "warehousename", "depo", "depoAdi", "id", "productid", "stockid" };
    /// <summary>
    /// Clean uses these to flag an object as a product when at least two of its property keys are
    /// in this set.
    /// </summary>
    private static readonly HashSet<string> ProductSignals = new(ProductCodes) { "price", "netprice", "fiyat", "stock", "stockquantity", "stok", "quantityinstock" };
    /// <summary>
    /// A field name is kept only if it starts with a letter or underscore and has at most 100
    /// characters drawn from this set.
    /// </summary>
    private static readonly Regex SafeName = new("^[a-zA-Z_][a-zA-Z0-9_.$\\[\\]-]{0,99}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Empty and null secrets are dropped, since replacing an empty string would fail or do nothing
    /// useful; duplicates are removed before sorting by length.
    /// </summary>
    public HarSanitizer(IEnumerable<string>? secrets = null)
    {
        this.secrets = (secrets ?? [])
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct()
            .OrderByDescending(s => s.Length)
            .ToArray();
    }

    /// <summary>
    /// Decomposes accented letters and keeps only letters and digits, so "Şifre_No" becomes
    /// "sifreno" and matches the "sifre" rule.
    /// </summary>
    private static string Key(string value)
        => string.Concat(value.Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit)).ToLowerInvariant();

    internal string Scrub(string value)
    {
        // A null input becomes empty instead of throwing.
        var output = value ?? "";
        foreach (var secret in secrets)
        {
            // Secrets of four or more characters are replaced wherever they occur. A shorter
            // secret only redacts a value that equals it exactly, because replacing a short
            // substring would damage unrelated text.
            if (secret.Length >= 4) output = output.Replace(secret, Redacted, StringComparison.OrdinalIgnoreCase);
            else if (string.Equals(output, secret, StringComparison.OrdinalIgnoreCase)) return Redacted;
        }
        return output;
    }

    private string Name(string name)
    {
        // A name is replaced if it breaks the SafeName pattern, contains a secret, or looks like a
        // hex id of 24 or more characters or a token of 40 or more.
        if (!SafeName.IsMatch(name) || Scrub(name) != name ||
            Regex.IsMatch(name, "^[a-fA-F0-9]{24,}$|^[A-Za-z0-9_-]{40,}$", RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100)))
            return "redacted_field";
        return name;
    }

    internal static string[] Origins(string portalUrl, IEnumerable<string>? extra = null)
    {
        // The portal's scheme, host and any non-default port form the first allowed origin.
        var portal = new Uri(SupplierProfileIdentity.CleanUrl(portalUrl));
        var origins = new List<string> { portal.GetLeftPart(UriPartial.Authority) };
        foreach (var raw in extra ?? [])
        {
            // Extra origins must be bare https roots, with no user info, query, fragment or path
            // other than "/".
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
                uri.AbsolutePath != "/")
                throw new ArgumentException("Ek alan adları yalnız https://api.ornek.com biçiminde olabilir.");
            origins.Add(uri.GetLeftPart(UriPartial.Authority));
        }
        var distinct = origins.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The portal plus at most four distinct extras; an extra that repeats the portal does not
        // count toward the limit.
        if (distinct.Length > 5) throw new ArgumentException("En fazla dört ek API alan adı eklenebilir.");
        return distinct;
    }

    /// <summary>
    /// Comparison is on scheme, host and port, so the same host on another port or over http is out
    /// of scope.
    /// </summary>
    internal bool InScope(string url, string[] origins)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 &&
           origins.Contains(uri.GetLeftPart(UriPartial.Authority), StringComparer.OrdinalIgnoreCase);

    internal string Url(string url, string[] origins)
    {
        if (!InScope(url, origins)) throw new ArgumentException("Kayıt izin verilen toptancı alan adının dışında.");
        var uri = new Uri(url);
        var previous = "";
        // Each path segment is unescaped before it is tested, but the raw escaped text is what
        // gets kept, so segments that pass are not changed.
        var path = string.Join('/', uri.AbsolutePath.Split('/').Select(raw =>
        {
            var value = Uri.UnescapeDataString(raw);
            var key = Key(value);
            // A segment is redacted if the segment before it names an identity collection, so
            // "/customers/1234/orders" becomes "/customers/redacted/orders". Very long segments,
            // segments with '@', segments holding a secret, runs of six or more digits, hex ids of
            // 24 or more characters and token-like runs of 32 or more characters are also
            // redacted.
            var sensitive = new[] { "account", "accounts", "customer", "customers", "user", "users", "session", "sessions", "token", "tokens", "cari" }
                                .Contains(previous) || value.Length > 64 || value.Contains('@') || Scrub(value) != value ||
                            Regex.IsMatch(value, "^[0-9]{6,}$|^[a-fA-F0-9-]{24,}$|^[A-Za-z0-9_+=-]{32,}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // The key of the current segment is remembered even when the segment itself was
            // redacted, so only the segment right after the identity word is affected.
            previous = key;
            return sensitive ? "redacted" : raw;
        }));
        var pairs = Pairs(uri.Query.TrimStart('?'));
        // The query is rebuilt from the cleaned pairs and escaped again; the fragment is never
        // copied.
        return uri.GetLeftPart(UriPartial.Authority) + path + (pairs.Count > 0 ? "?" + string.Join('&', pairs.Select(p => Uri.EscapeDataString(p!["name"]!.GetValue<string>()) + "=" + Uri.EscapeDataString(p["value"]!.GetValue<string>()))) : "");
    }

    private JsonArray Pairs(string raw)
    {
        var result = new JsonArray();
        // Only the first 100 pairs are kept. A '+' becomes a space before unescaping, as in form
        // encoding.
        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries).Take(100))
        {
            var parts = pair.Split('=', 2);
            var name = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
            var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            // The original name decides how the value is treated, while the output name goes
            // through Name.
            result.Add(new JsonObject { ["name"] = Name(name), ["value"] = Parameter(name, value) });
        }
        return result;
    }

    private string Parameter(string name, string value)
    {
        // The name decides first: a sensitive name hides the value whatever it holds.
        if (Sensitive.IsMatch(Key(name))) return Redacted;
        if (value == Redacted) return value;
        // Values that look like JSON are cleaned as request bodies. Absolute http or https URLs
        // lose their query and fragment and then go through ResourceUrl. Everything else only has
        // its secrets removed.
        if (value.TrimStart().StartsWith('{') || value.TrimStart().StartsWith('[')) return Body(value, true);
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps ||
            uri.Scheme == Uri.UriSchemeHttp)
            ? ResourceUrl(uri.GetLeftPart(UriPartial.Path))
            : Scrub(value);
    }

    internal string Body(string text, bool request = false)
    {
        // Text longer than the capture limit in UTF-8 bytes is dropped entirely, as is text that
        // does not parse as JSON.
        if (Encoding.UTF8.GetByteCount(text) > SupplierCaptureLimits.MaxBodyBytes) return "";
        try
        {
            if (text.TrimStart().StartsWith('<'))
                return new HarTextSanitizer(Scrub, ResourceUrl).Clean(text, true);
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 24 });
            // A JSON null root comes back from Clean as null, which is written as the literal
            // "null".
            return Clean(document.RootElement, request, 0, false, null)?.ToJsonString() ?? "null";
        }
        catch (JsonException) { return ""; }
    }

    private HarHtmlStructure Html() => new(Scrub, ResourceUrl);

    private string ResourceUrl(string value)
    {
        // Both the marker and an already-reduced "redacted" are passed through as "redacted".
        if (value is Redacted or "redacted") return "redacted";
        try
        {
            // Relative values are resolved against a placeholder host so that Url can clean them.
            // An absolute http URL keeps its own scheme and is therefore rejected on the next
            // line.
            var uri = new Uri(new Uri("https://capture-relative.invalid/"), value);
            if (uri.Scheme != "https" || uri.UserInfo.Length != 0) return "redacted";
            // The URL's own origin is the only allowed origin here, so path and query cleaning
            // applies to any host.
            var clean = Url(uri.AbsoluteUri, new[] { uri.GetLeftPart(UriPartial.Authority) });
            // For relative input the placeholder prefix is cut off again, e.g. "/img/a.png" comes
            // back as "/img/a.png".
            return uri.Host == "capture-relative.invalid" ? clean["https://capture-relative.invalid".Length..] : clean;
        }
        catch (ArgumentException) { return "redacted"; }
    }

    private JsonNode? Clean(JsonElement element, bool request, int depth, bool product, string? field)
    {
        // Anything nested deeper than 20 levels is replaced by the marker and not walked.
        if (depth > 20) return JsonValue.Create(Redacted);
        // A sensitive property name redacts the whole value, including objects and arrays beneath
        // it.
        if (field is not null && Sensitive.IsMatch(Key(field))) return JsonValue.Create(Redacted);
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Objects tagged as the html-structure-v1 capture format are handed to
                // HarHtmlStructure for checking rather than walked here.
                if (element.TryGetProperty("_captureFormat", out var captureFormat) &&
                    captureFormat.ValueKind == JsonValueKind.String &&
                    captureFormat.GetString() == "html-structure-v1")
                    return Html().Revalidate(element);
                var result = new JsonObject();
                var productObject = element.EnumerateObject().Count(p => ProductSignals.Contains(Key(p.Name))) >= 2;
                // Only the first 100 properties are kept. When several names reduce to the same
                // output name, such as two becoming "redacted_field", the first one wins.
                foreach (var property in element.EnumerateObject().Take(100))
                {
                    var safeName = Name(property.Name);
                    if (!result.ContainsKey(safeName)) result[safeName] = Clean(property.Value, request, depth + 1, productObject, property.Name);
                }
                return result;
            case JsonValueKind.Array:
                var array = new JsonArray();
                // Only the first 25 items are kept, and each item carries the parent's field name
                // into its own checks.
                foreach (var item in element.EnumerateArray().Take(25)) array.Add(Clean(item, request, depth + 1, product, field));
                return array;
            case JsonValueKind.String:
                var text = element.GetString() ?? "";
                if (text == Redacted) return JsonValue.Create(Redacted);
                if (text.TrimStart().StartsWith('<'))
                    return JsonValue.Create(new HarTextSanitizer(Scrub, ResourceUrl).Clean(text, true));
                // In responses, strings that hold embedded JSON are parsed and cleaned as well. If
                // parsing fails, the string falls back to secret removal only.
                if (!request && (text.StartsWith('{') || text.StartsWith('[')))
                {
                    try
                    {
                        using var nested = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 20 });
                        return Clean(nested.RootElement, request, depth + 1, false, field);
                    }
                    catch (JsonException) { }
                }
                return JsonValue.Create(Scrub(text));
            case JsonValueKind.Number:
                // Numbers are parsed again from their raw text, so their exact written form is
                // kept.
                return JsonNode.Parse(element.GetRawText());
            case JsonValueKind.True:
                return JsonValue.Create(true);
            case JsonValueKind.False:
                return JsonValue.Create(false);
            default:
                // JSON null, and any other kind, becomes a null node.
                return null;
        }
    }

    /// <summary>
    /// Missing properties or properties that are not strings give an empty string. A missing child
    /// gives a default element of kind Undefined, so chained lookups return nothing instead of
    /// throwing.
    /// </summary>
    private static string Text(JsonElement node, string name)
        => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    private static JsonElement Child(JsonElement node, string name)
        => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) ? value : default;

    private static int Integer(JsonElement node, string name, int fallback = 0)
    {
        var value = Child(node, name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) ? parsed : fallback;
    }

    private static string Mime(string input)
    {
        // Parameters are removed and the type is lowercased, e.g. "Application/JSON;
        // charset=utf-8" becomes "application/json". Anything that is not a plain type/subtype
        // becomes application/octet-stream.
        var value = input.Split(';')[0].Trim().ToLowerInvariant();
        return value.Length is > 0 and <= 80 && Regex.IsMatch(value, "^[a-z0-9.+-]+/[a-z0-9.+-]+$",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
            ? value : "application/octet-stream";
    }

    private JsonArray Headers(JsonElement raw, string mime)
    {
        // Content-Type is always written first, using the normalized MIME type, even for requests
        // without a body.
        var headers = new JsonArray { new JsonObject { ["name"] = "Content-Type", ["value"] = mime } };
        var allowedNames = new[]
        {
            "authorization", "x-csrf-token", "x-xsrf-token", "requestverificationtoken",
            "x-requested-with", "accept", "set-cookie"
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (raw.ValueKind == JsonValueKind.Array)
            foreach (var item in raw.EnumerateArray().Take(100))
            {
                var name = Text(item, "name").ToLowerInvariant();
                // Only listed header names survive, each once, and always with the marker as their
                // value; all other headers are left out.
                if (!allowedNames.Contains(name) || !seen.Add(name)) continue;
                headers.Add(new JsonObject { ["name"] = name, ["value"] = Redacted });
            }
        return headers;
    }

    internal JsonElement Archive(JsonElement raw, string portalUrl, string[] allowedOrigins)
    {
        var origins = Origins(portalUrl, allowedOrigins);
        var entriesElement = Child(Child(raw, "log"), "entries");
        // A capture without a non-empty log.entries array is rejected before any work is done.
        if (entriesElement.ValueKind != JsonValueKind.Array || entriesElement.GetArrayLength() < 1)
            throw new ArgumentException("Kayıt boş.");
        var entries = new JsonArray();
        var requestBudget = 0;
        foreach (var entry in entriesElement.EnumerateArray())
        {
            var task = Text(entry, "_task");
            if (!SupplierCaptureLimits.Tasks.Contains(task)) throw new ArgumentException("Kayıt adımı geçersiz.");
            var request = Child(entry, "request");
            var response = Child(entry, "response");
            // Url throws for an entry outside the allowed origins, so a single out-of-scope
            // request rejects the whole capture.
            var url = Url(Text(request, "url"), origins);
            var method = Text(request, "method").ToUpperInvariant();
            if (method is not ("GET" or "PUT" or "POST" or "HEAD" or "PATCH" or "DELETE" or "OPTIONS"))
                throw new ArgumentException("İstek yöntemi geçersiz.");
            // Timestamps without an offset are read as UTC.
            if (!DateTimeOffset.TryParse(Text(entry, "startedDateTime"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var started))
                throw new ArgumentException("Kayıt zamanı geçersiz.");
            var post = Child(request, "postData");
            var postMime = Mime(Text(post, "mimeType"));
            JsonObject? postObject = null;
            if (post.ValueKind == JsonValueKind.Object)
            {
                var bodyText = task == "login" ? Body(Text(post, "text"), true) : Body(Text(post, "text"), true);
                postObject = new JsonObject
                {
                    ["mimeType"] = postMime,
                    ["text"] = bodyText,
                    ["comment"] = bodyText.Length == 0 ? "body_omitted" : "values_redacted"
                };
                // Form-encoded bodies also get params built from the raw text. A params array
                // present in the source then replaces them.
                if (postMime == "application/x-www-form-urlencoded") postObject["params"] = Pairs(Text(post, "text"));
                if (Child(post, "params").ValueKind == JsonValueKind.Array)
                {
                    var parameters = new JsonArray();
                    foreach (var item in Child(post, "params").EnumerateArray().Take(100))
                        parameters.Add(new JsonObject { ["name"] = Name(Text(item, "name")), ["value"] = Parameter(Text(item, "name"), Text(item, "value")) });
                    postObject["params"] = parameters;
                }
            }
            var responseBody = Child(response, "content");
            var responseMime = Mime(Text(responseBody, "mimeType"));
            // Response bodies are kept only for JSON, HTML and JavaScript types, and only when
            // they carry no encoding such as base64.
            var bodyContent = (responseMime.Contains("json") || responseMime == "text/html" || responseMime.Contains("javascript")) &&
                              Text(responseBody, "encoding") == "" ? Body(Text(responseBody, "text"), false) : "";
            // JavaScript that is within the size limit is cleaned as text, replacing the result
            // from Body; larger JavaScript stays empty.
            if (responseMime.Contains("javascript") && Text(responseBody, "encoding") == "" && Text(responseBody, "text").Length <= SupplierCaptureLimits.MaxBodyBytes)
                bodyContent = new HarTextSanitizer(Scrub, ResourceUrl)
                    .Clean(Text(responseBody, "text"), false);
            // Missing or out-of-range status codes are clamped to 0 to 599.
            var status = Math.Clamp(Integer(response, "status"), 0, 599);
            var safeRequest = new JsonObject
            {
                ["method"] = method,
                ["url"] = url,
                ["httpVersion"] = "HTTP/1.1",
                ["headers"] = Headers(Child(request, "headers"), postMime),
                ["cookies"] = new JsonArray(),
                ["queryString"] = Pairs(new Uri(url).Query.TrimStart('?')),
                ["headersSize"] = -1,
                ["bodySize"] = -1
            };
            if (postObject != null) safeRequest["postData"] = postObject;
            var safeEntry = new JsonObject
            {
                ["startedDateTime"] = started.ToUniversalTime().ToString("O"),
                ["time"] = 0,
                ["_task"] = task,
                ["request"] = safeRequest,
                ["response"] = new JsonObject
                {
                    ["status"] = status,
                    ["statusText"] = "",
                    ["httpVersion"] = "HTTP/1.1",
                    ["headers"] = Headers(Child(response, "headers"), responseMime),
                    ["cookies"] = new JsonArray(),
                    ["content"] = new JsonObject
                    {
                        ["size"] = Encoding.UTF8.GetByteCount(bodyContent),
                        ["mimeType"] = responseMime,
                        ["text"] = bodyContent,
                        ["comment"] = bodyContent.Length == 0 ? "body_omitted" : "credentials_redacted"
                    },
                    ["redirectURL"] = "",
                    ["headersSize"] = -1,
                    ["bodySize"] = -1
                },
                ["cache"] = new JsonObject(),
                ["timings"] = new JsonObject { ["send"] = 0, ["wait"] = 0, ["receive"] = 0 }
            };
            // The running total of serialized entry sizes must stay within 2 MiB; the check
            // happens before each entry is added.
            requestBudget += Encoding.UTF8.GetByteCount(safeEntry.ToJsonString());
            if (requestBudget > 2_097_152)
                throw new ArgumentException("Temizlenmiş kayıt boyut sınırını aşıyor. Daha kısa bir kayıt oluşturun.");
            entries.Add(safeEntry);
        }
        var archive = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["version"] = "1.2",
                ["creator"] = new JsonObject { ["name"] = "TedarikciPlus Safe Capture", ["version"] = "1" },
                ["comment"] = "Standard HAR integration recording; authentication values are redacted. Tasks are user-reported, not semantic verification.",
                ["entries"] = entries
            }
        };
        var serialized = JsonSerializer.SerializeToUtf8Bytes(archive);
        // The whole archive, envelope included, is checked again against the same 2 MiB limit.
        if (serialized.Length > 2_097_152)
            throw new ArgumentException("Temizlenmiş kayıt boyut sınırını aşıyor. Daha kısa bir kayıt oluşturun.");
        using var document = JsonDocument.Parse(serialized);
        // Cloning lets the returned element outlive the document, which is disposed on return.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Hashes the canonical form and returns uppercase hex, so archives that differ only in
    /// property order give the same hash.
    /// </summary>
    internal static string Sha256(JsonElement har)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Canonical(har))));

    /// <summary>
    /// Object properties are sorted by ordinal name at every level, arrays keep their order, and
    /// other values are parsed again from their raw text.
    /// </summary>
    internal static JsonNode? Canonical(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => new JsonObject(value.EnumerateObject()
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => new KeyValuePair<string, JsonNode?>(p.Name, Canonical(p.Value)))),
        JsonValueKind.Array => new JsonArray(value.EnumerateArray().Select(Canonical).ToArray()),
        _ => JsonNode.Parse(value.GetRawText())
    };
}
