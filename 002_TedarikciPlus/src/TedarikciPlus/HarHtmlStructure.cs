/*
 * Turns an HTML body taken from a HAR capture into a flat JSON list of nodes, keeping only
 * allow-listed tags, selected attributes, handler function names and placeholder text. Parse scans
 * the raw markup with a hand-written tag scanner and a stack of open node indexes, so each node
 * records its parent's index. Revalidate takes JSON that was already produced and rebuilds it with
 * the same allow-lists. Both paths cap output at 1500 nodes and return the "html-structure-v1"
 * shape. The injected scrub delegate acts as a filter: a value is kept only if scrub returns it
 * unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

/// <summary>
/// HAR içinden çıkarılan HTML gövdesini yeniden sınırlandırıp temizler. Bu tarayıcıdan
/// bağımsız bir bağıntı modelidir; ham body deseni/HAR/tarayıcı durumu klonlanmaz.
/// </summary>
internal sealed class HarHtmlStructure
{
    /// <summary>
    /// Only these tags become nodes; text inside other tags still goes to the nearest open allowed
    /// node.
    /// </summary>
    private static readonly HashSet<string> Tags = new(new[]{"html","body","form","table","thead","tbody","tfoot","tr","td","th","div","span","p","a","button","input","select","option","label","img","ul","li","section"});
    /// <summary>
    /// An opening tag from this set makes Parse jump straight to the matching "&lt;/tag", so none
    /// of its content is read.
    /// </summary>
    private static readonly HashSet<string> Skip = new(new[]{"script","style","iframe","object","svg","template"});
    /// <summary>
    /// Entries are lowercase because text is lowercased before lookup, and Revalidate expects
    /// labels already in that form.
    /// </summary>
    private static readonly HashSet<string> Labels = new(new[]{"stok kodu","stok adı","ürün kodu","ürün adı","marka","fiyat","net fiyat","birim fiyat","stok","adet","miktar","birim","sepet","sepete ekle","sil","ürün sil","fotoğraf","resim","giriş","giriş yap","kullanıcı adı","şifre","cari kodu"});
    /// <summary>
    /// Matches an attribute name with an optional value in double quotes, single quotes or
    /// unquoted, captured in groups 2, 3 and 4 respectively.
    /// </summary>
    private static readonly Regex Attributes = new("([a-zA-Z_:][a-zA-Z0-9_:.-]*)\\s*(?:=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+)))?", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(150));

    private readonly Func<string, string> scrub;
    private readonly Func<string, string> publicUrl;

    public HarHtmlStructure(Func<string, string> scrub, Func<string, string> url)
    {
        this.scrub = scrub;
        publicUrl = url;
    }

    /// <summary>
    /// Accepts a decoded value only if it is at most 120 characters, unchanged by scrub, made of
    /// letters, digits, '_', ':', '.', space or '-' after a leading letter or underscore, and free
    /// of long hex, digit or token runs; otherwise it returns "redacted". For example "urun_12" is
    /// kept, while "row12345678" has eight digits in a row and becomes "redacted".
    /// </summary>
    private string Identifier(string value)
    {
        value = System.Net.WebUtility.HtmlDecode(value);
        return value.Length <= 120
                && scrub(value) == value
                && Regex.IsMatch(value, "^[a-zA-Z_][a-zA-Z0-9_:. -]{0,119}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
                && !Regex.IsMatch(value, "[a-fA-F0-9]{24,}|[0-9]{8,}|[A-Za-z0-9_-]{40,}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
            ? value
            : "redacted";
    }

    /// <summary>
    /// Normalises one attribute value by name; any name without a rule here, including every data-*
    /// attribute, gets HarSanitizer.Redacted.
    /// </summary>
    private string Attribute(string key, string value)
    {
        if (key is "id" or "name" or "class" or "for")
            return Identifier(value);
        if (key == "type")
        {
            var type = value.ToLowerInvariant();
            return new[]
            {
                "text", "password", "hidden", "number", "submit", "button",
                "checkbox", "radio", "email", "search"
            }.Contains(type) ? type : "redacted";
        }
        if (key is "href" or "src" or "action") return publicUrl(System.Net.WebUtility.HtmlDecode(value));
        // Every method value other than post, including an empty one, is recorded as "get".
        if (key == "method")
            return value.Equals("post", StringComparison.OrdinalIgnoreCase) ? "post" : "get";
        // Span values outside 1 to 99 or non-numeric fall back to "1": "5" stays "5", while "0" or
        // "abc" become "1".
        if (key is "colspan" or "rowspan")
            return int.TryParse(value, out var i) && i is > 0 and < 100 ? i.ToString() : "1";
        return HarSanitizer.Redacted;
    }

    internal JsonObject Parse(string html)
    {
        var nodes = new JsonArray();
        var stack = new List<int>();
        var index = 0;
        while (index < html.Length && nodes.Count < 1500)
        {
            var start = html.IndexOf('<', index);
            if (start < 0) break;
            // Text is recorded only while some allowed node is open, and each later text run
            // overwrites that node's label or sample.
            if (stack.Count > 0 && start > index)
            {
                var text = System.Net.WebUtility.HtmlDecode(html[index..start]).Trim();
                if (text.Length > 0)
                {
                    var target = nodes[stack[^1]]!.AsObject();
                    if (Labels.Contains(text.ToLowerInvariant()) && scrub(text) == text)
                        target["label"] = text.ToLowerInvariant();
                    else target["sample"] = Regex.IsMatch(text, "^[0-9., %₺$€+-]+$") ? "0" : "[TEXT]";
                }
            }
            // An unterminated comment consumes the rest of the input.
            if (html.AsSpan(start).StartsWith("<!--"))
            { var end = html.IndexOf("-->", start + 4, StringComparison.Ordinal); index = end < 0 ? html.Length : end + 3; continue; }
            // Finds the closing '>' while ignoring any '>' inside quoted attribute values; if no
            // '>' is found, parsing stops.
            var close = start + 1; char quote = '\0';
            while (close < html.Length)
            {
                var c = html[close];
                if (quote != 0) { if (c == quote) quote = '\0'; }
                else if (c is '"' or '\'') quote = c;
                else if (c == '>') break;
                close++;
            }
            if (close >= html.Length) break;
            index = close + 1;
            var body = html[(start + 1)..close].Trim();
            var closing = body.StartsWith('/');
            if (closing) body = body[1..].TrimStart();
            var nameEnd = 0;
            while (nameEnd < body.Length && char.IsAsciiLetterOrDigit(body[nameEnd])) nameEnd++;
            // Declarations such as "<!DOCTYPE html>" start with '!', so the name length is zero
            // and they are skipped.
            if (nameEnd == 0) continue;
            var tag = body[..nameEnd].ToLowerInvariant();
            // The index stops at "</tag" rather than past it; the next pass reads that closing
            // tag, finds it absent from Tags and ignores it.
            if (Skip.Contains(tag) && !closing)
            { var end = html.IndexOf("</" + tag, index, StringComparison.OrdinalIgnoreCase); index = end < 0 ? html.Length : end; continue; }
            if (!Tags.Contains(tag)) continue;
            if (closing)
            {
                // Pops back to the nearest open node with the same tag, closing any unclosed nodes
                // inside it. A closing tag with no open match is ignored.
                for (var i = stack.Count - 1; i >= 0; i--)
                    if (nodes[stack[i]]!["tag"]!.GetValue<string>() == tag)
                    { stack.RemoveRange(i, stack.Count - i); break; }
                continue;
            }
            var attrObject = new JsonObject();
            var eventObject = new JsonObject();
            foreach (Match match in Attributes.Matches(body[nameEnd..]))
            {
                var name = match.Groups[1].Value.ToLowerInvariant();
                if (!(new[]{"onclick","colspan","rowspan","onchange","id","name","type","href","class","for","src","action","method"}.Contains(name)
                        || name.StartsWith("data-")))
                    continue;
                // Attribute names longer than 80 characters, changed by scrub, or containing long
                // hex or token runs are dropped.
                if (name.Length > 80 || scrub(name) != name
                        || Regex.IsMatch(name, "[a-fA-F0-9]{24,}|[A-Za-z0-9_-]{40,}"))
                    continue;
                // For a bare attribute none of the value groups succeed, so the value is the empty
                // string.
                var raw = match.Groups[2].Success ? match.Groups[2].Value
                    : match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
                // Only the called function's name is kept: "return addToCart(12)" yields
                // "addToCart", which then goes through Identifier. A handler that does not start
                // with a call is omitted.
                if (name is "onclick" or "onchange")
                {
                    var call = Regex.Match(System.Net.WebUtility.HtmlDecode(raw),
                        "^\\s*(?:return\\s+)?([a-zA-Z_$][a-zA-Z0-9_$.]{0,60})\\s*\\(",
                        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    if (call.Success) eventObject[name] = Identifier(call.Groups[1].Value);
                }
                else attrObject[name] = Attribute(name, raw);
            }
            // A node's id is its position in the array, and parent holds that position, or -1 at
            // top level.
            var id = nodes.Count;
            nodes.Add(new JsonObject
            {
                ["tag"] = tag,
                ["parent"] = stack.Count > 0 ? stack[^1] : -1,
                ["attributes"] = attrObject,
                ["events"] = eventObject
            });
            // Input and img elements, and any tag ending in '/', cannot contain children, so they
            // are never pushed.
            if (tag is not ("input" or "img") && !body.EndsWith('/')) stack.Add(id);
            // Caps the stack at 64 by removing the node just pushed; deeper elements then attach
            // to the 64th open node.
            if (stack.Count > 64) stack.RemoveAt(stack.Count - 1);
        }
        return new JsonObject { ["_captureFormat"] = "html-structure-v1", ["nodes"] = nodes };
    }

    /// <summary>
    /// Rebuilds the node list from stored JSON with the same filters Parse applies. Nodes whose tag
    /// is not allowed are dropped, so a parent must point to an index already emitted, otherwise it
    /// becomes -1. Only the first 30 attributes per node are read, and event values pass through
    /// Identifier again.
    /// </summary>
    internal JsonObject Revalidate(JsonElement root)
    {
        var nodes = new JsonArray();
        if (!(root.TryGetProperty("nodes", out var source) && source.ValueKind == JsonValueKind.Array))
            return new JsonObject { ["_captureFormat"] = "html-structure-v1", ["nodes"] = nodes };
        foreach (var item in source.EnumerateArray().Take(1500))
        {
            if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("tag", out var tagValue)
                    || tagValue.ValueKind != JsonValueKind.String
                    || !Tags.Contains(tagValue.GetString()!))
                continue;
            var attributes = new JsonObject();
            if (item.TryGetProperty("attributes", out var attrs) && attrs.ValueKind == JsonValueKind.Object)
                foreach (var pair in attrs.EnumerateObject().Take(30))
                {
                    var name = pair.Name.ToLowerInvariant();
                    if (!(pair.Value.ValueKind == JsonValueKind.String
                            && scrub(name) == name
                            && !Regex.IsMatch(name, "[a-fA-F0-9]{24,}|[A-Za-z0-9_-]{40,}")
                            && (name is "id" or "name" or "type" or "href" or "class" or "for" or "src" or "action" or "method" or "colspan" or "rowspan" || name.StartsWith("data-"))))
                        continue;
                    // A name must also be lowercase ASCII of at most 80 characters to be stored.
                    if (Regex.IsMatch(name, "^[a-z][a-z0-9-]{0,79}$"))
                        attributes[name] = Attribute(name, pair.Value.GetString()!);
                }
            var parent = item.TryGetProperty("parent", out var parentValue)
                    && parentValue.TryGetInt32(out var rawParent)
                    && rawParent >= -1 && rawParent < nodes.Count
                ? rawParent : -1;
            var node = new JsonObject
            {
                ["tag"] = tagValue.GetString(),
                ["parent"] = parent,
                ["attributes"] = attributes,
                ["events"] = new JsonObject()
            };
            // A label is kept only if it exactly matches a lowercase entry in Labels, and a sample
            // only if it is one of the two placeholders Parse writes.
            if (item.TryGetProperty("label", out var label) && label.ValueKind == JsonValueKind.String
                    && Labels.Contains(label.GetString()!) && scrub(label.GetString()!) == label.GetString())
                node["label"] = label.GetString();
            if (item.TryGetProperty("sample", out var sample) && sample.ValueKind == JsonValueKind.String
                    && sample.GetString() is "0" or "[TEXT]")
                node["sample"] = sample.GetString();
            if (item.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Object)
                foreach (var pair in events.EnumerateObject())
                    if (pair.Name is "onclick" or "onchange" && pair.Value.ValueKind == JsonValueKind.String)
                        node["events"]![pair.Name] = Identifier(pair.Value.GetString()!);
            nodes.Add(node);
        }
        return new JsonObject { ["_captureFormat"] = "html-structure-v1", ["nodes"] = nodes };
    }
}
