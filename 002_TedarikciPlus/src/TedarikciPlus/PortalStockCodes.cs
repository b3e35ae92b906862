using System.Text.Json;

namespace TedarikciPlus;

// Reads the stock code of a portal's native product rows. A local profile file (portal-stock-codes.json) names
// the row fields that hold the code for a portal's search address and their encoding; without an active profile
// the usual code fields are read. Codes read through a profile the user has not verified stay unverified.
internal static class PortalStockCodes
{
    /// <summary>
    /// Web defaults: camelCase names, and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Used only without a profile; the first of these fields that holds text decides.
    /// </summary>
    private static readonly StockCodeField[] DefaultFields = [new("/ProductCode"), new("/StockCode"), new("/Code")];

    internal static string ConfigPath => Path.Combine(AccountStore.DirectoryPath, "portal-stock-codes.json");

    /// <summary>
    /// Returns the first active profile for the portal that has fields. A missing or unreadable
    /// file gives null, which means the default fields are used.
    /// </summary>
    internal static PortalStockProfile? Load(string portal, string path)
    {
        try
        {
            return JsonSerializer.Deserialize<PortalStockProfile[]>(File.ReadAllText(path), Json)?
                .FirstOrDefault(profile => profile.Active && profile.Portal == portal && profile.Fields is { Length: > 0 });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    // Adds an inactive entry for each search address the file doesn't hold yet, for the user to fill in.
    internal static void CreateTemplate(string path, string[] pages)
    {
        // Unlike Load, a corrupt file throws here rather than being replaced by the template.
        var profiles = File.Exists(path) ? JsonSerializer.Deserialize<PortalStockProfile[]>(File.ReadAllText(path), Json) ?? [] : [];
        var added = pages.Distinct(StringComparer.Ordinal).Where(page => profiles.All(profile => profile.Portal != page))
            .Select(page => new PortalStockProfile(page, "ProductSearch", Fields: [new("/ProductCode")])).ToArray();
        // A missing file is still created, as an empty array, even when there are no pages.
        if (added.Length == 0 && File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(profiles.Concat(added), Json));
    }

    // A value that is itself JSON text (such as ResultDetailedJSON) is read as the JSON it holds.
    internal static JsonElement ExpandJson(JsonElement value)
    {
        // Only strings whose trimmed text starts with { or [ are parsed. Clone keeps the element
        // valid after the document is disposed.
        if (value.ValueKind != JsonValueKind.String || value.GetString()?.TrimStart() is not ['{' or '[', ..] text) return value;
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        catch (JsonException) { return value; }
    }

    internal static JsonElement AtPath(JsonElement root, string path)
    {
        // Empty segments are skipped, so "/A//B" reads A then B, and "" returns the root. A
        // missing step yields default (Undefined).
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            root = ExpandJson(root);
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out root)) return default;
        }
        return root;
    }

    // The paths of the lists (arrays) or of the scalar fields under the given nodes, for the stock-code report.
    internal static string[] DiscoverPaths(IEnumerable<JsonElement> nodes, bool arrays, string prefix)
    {
        var paths = new SortedSet<string>(StringComparer.Ordinal);
        void Walk(JsonElement node, string path, int depth)
        {
            node = ExpandJson(node);
            if (node.ValueKind == JsonValueKind.Array && arrays) paths.Add(path);
            // Arrays are recorded but not walked into. Depth beyond 4 stops the walk. The 64-path
            // cap is checked only before each object, so the result can run slightly past it.
            if (node.ValueKind != JsonValueKind.Object || depth > 4 || paths.Count >= 64) return;
            foreach (var property in node.EnumerateObject())
            {
                var child = path + "/" + property.Name;
                // In field mode only string and number leaves are recorded.
                if (!arrays && property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number) paths.Add(child);
                Walk(property.Value, child, depth + 1);
            }
        }
        foreach (var node in nodes) Walk(node, prefix, 0);
        return [.. paths];
    }

    internal static StockCodeValue Read(JsonElement product, string brand, PortalStockProfile? profile)
    {
        var codes = new List<string>();
        var unreadable = false;
        foreach (var field in profile?.Fields ?? DefaultFields)
        {
            var value = AtPath(product, field.Path);
            var text = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString()!.Trim(),
                JsonValueKind.Number => value.GetRawText(),
                _ => ""
            };
            if (text.Length == 0) continue;
            var code = Decode(text, brand, field.Format);
            if (code is null) unreadable = true;
            else codes.Add(code.Trim());
            // Without a profile the first default field with text decides. With a profile every
            // field is read and compared.
            if (profile is null) break;
        }
        var distinct = codes.Distinct(StringComparer.Ordinal).ToArray();
        // Differing codes give Conflicting with the first. No code gives Unreadable if a decode
        // failed, otherwise Missing. One code plus a failed decode also gives Conflicting.
        // Otherwise the state is Unverified for an unverified profile and Available in all other
        // cases.
        return distinct.Length > 1 ? new(distinct[0], StockCodeState.Conflicting)
            : distinct.Length == 0 ? new("", unreadable ? StockCodeState.Unreadable : StockCodeState.Missing)
            : unreadable ? new(distinct[0], StockCodeState.Conflicting)
            : new(distinct[0], profile is { Verified: false } ? StockCodeState.Unverified : StockCodeState.Available);
    }

    /// <summary>
    /// A null result marks the text unreadable. Auto reads a marked code first, then a recognised
    /// legacy code, and otherwise keeps the text as written.
    /// </summary>
    private static string? Decode(string text, string brand, StockCodeFormat format) => format switch
    {
        StockCodeFormat.Plain => text,
        StockCodeFormat.MarkedBase64 => B2bStockCode.ReadMarked(text),
        StockCodeFormat.Legacy or StockCodeFormat.LegacyHex or StockCodeFormat.LegacyDecimal => B2bStockCode.ReadLegacy(text, brand, format).Code,
        _ when B2bStockCode.HasMarker(text) => B2bStockCode.ReadMarked(text),
        _ => B2bStockCode.ReadLegacy(text, brand, format) is { IsLegacy: true } legacy ? legacy.Code : text
    };
}
