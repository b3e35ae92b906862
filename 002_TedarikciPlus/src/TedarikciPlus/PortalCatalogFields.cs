/*
 * Extracts catalog attributes from a JSON product row by matching its normalized field names
 * against lists of known names. CatalogValues flattens the top-level fields, together with
 * selected fields of nested brand or manufacturer objects, into name–value pairs. Read groups
 * these pairs and keeps an attribute only when exactly one distinct text value is found. Text
 * turns strings, numbers and short arrays into trimmed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TedarikciPlus;

internal static class PortalCatalogFields
{
    internal static CatalogFields Read(JsonElement row, string source, params string[] used)
    {
        // WebView2 may expose Turkish source names with decomposed marks; compare only their ASCII key.
        var fields = CatalogValues(row, used).ToLookup(field => field.Name, field => field.Value, StringComparer.Ordinal);
        // A brand identifier comes only from an explicit scalar/nested field; never infer it from visible manufacturer text.
        string? First(string[] names) { var values = names.SelectMany(name => fields[name]).Select(Text).Where(value => value is not null).Distinct(StringComparer.Ordinal).Take(2).ToArray(); return values.Length == 1 ? values[0] : null; }
        // A conflicting attribute becomes null rather than being chosen. For example, MPN "A1" and
        // URETICIKODU "A1" give "A1", but "A1" and "B2" give null.
        return new(First(["MANUFACTURERCODE", "MANUFACTURERPARTNUMBER", "MANUFACTURERSTOCKCODE", "MPN", "URETICIKODU", "URETICIPARCANO", "URETICISTOKKODU", "MARKASTOKKODU"]),
            First(["BRANDCODE", "MARKAKODU", "MANUFACTURERBRANDCODE"]), First(["PRODUCTID", "PRODUCTIDENTIFIER", "URUNID", "STOKID"]),
            First(["EAN", "EAN13", "GTIN", "GTIN14", "BARCODE", "BARKOD", "BARKODNO", "UPC"]), First(["CATEGORY", "CATEGORYNAME", "KATEGORI", "URUNGRUBU", "PRODUCTGROUP"]),
            First(["EQUIVALENTCODES", "CROSSREFERENCES", "MUADILKODLAR", "ESDEGERKODLAR"]), First(["PRODUCTNAME", "PARTNAME", "URUNADI", "NAMEPTYPE"]),
            First(["DESCRIPTION", "PRODUCTDESCRIPTION", "ACIKLAMA", "URUNACIKLAMASI"]), source,
            First(["BRANDNAME", "MARKAADI", "MANUFACTURERNAME", "URETICIADI"]),
            First(["OEMCODES", "OEMNUMBERS", "OEMCODE", "OEMNUMBER", "OEMNO", "OEMNR", "OEM"]));
    }

    /// <summary>
    /// Fields named in used are skipped by exact original name. The nested object itself is still
    /// yielded, and Text later turns it into null.
    /// </summary>
    private static IEnumerable<(string Name, JsonElement Value)> CatalogValues(JsonElement row, string[] used)
    {
        foreach (var field in row.EnumerateObject())
        {
            if (used.Contains(field.Name, StringComparer.Ordinal)) { continue; }
            // Key replaces dotless ı with i, decomposes the text, and drops combining marks and
            // every non-alphanumeric character before uppercasing. So "Üretici Kodu" becomes
            // "URETICIKODU" and "marka_adı" becomes "MARKAADI".
            var key = Key(field.Name);
            yield return (key, field.Value);
            if (field.Value.ValueKind != JsonValueKind.Object || key is not ("BRAND" or "MARKA" or "MANUFACTURER" or "URETICI")) { continue; }
            foreach (var nested in field.Value.EnumerateObject())
            {
                // {"marka":{"adi":"X","kodu":"7"}} adds BRANDNAME "X" and BRANDCODE "7". A part
                // number is taken only from a manufacturer object, and any other nested field is
                // dropped.
                var name = Key(nested.Name) switch { "NAME" or "ADI" => "BRANDNAME", "CODE" or "KODU" when key is "BRAND" or "MARKA" => "BRANDCODE", "MPN" or "PARTNUMBER" or "STOCKCODE" when key is "MANUFACTURER" or "URETICI" => "MPN", _ => null };
                if (name is not null) { yield return (name, nested.Value); }
            }
        }
    }

    /// <summary>
    /// Scalars must trim to between 1 and 500 characters. An array of up to 24 items keeps its
    /// scalar items of 1 to 128 characters, joined with "|" to at most 1000 characters, so ["A1","
    /// B2 ",3] gives "A1|B2|3". Every other value gives null.
    /// </summary>
    private static string? Text(JsonElement value) => value.ValueKind is JsonValueKind.String or JsonValueKind.Number
        ? value.ToString().Trim() is { Length: > 0 and <= 500 } text ? text : null
        : value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 24 ? string.Join("|", value.EnumerateArray().Where(item => item.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            .Select(item => item.ToString().Trim()).Where(item => item.Length is > 0 and <= 128)) is { Length: > 0 and <= 1000 } joined ? joined : null
        : null;

    // Separator marks may not be stable after WebView2 string transport, so they are removed rather than mapped to underscores.
    internal static string Key(string field) => string.Concat(field.Replace('\u0131', 'i').Normalize(System.Text.NormalizationForm.FormD)
        .Where(character => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character))).ToUpperInvariant();
}
