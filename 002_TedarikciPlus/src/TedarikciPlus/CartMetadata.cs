/*
 * Turns loosely shaped cart data into Turkish display text. Actor finds who added a row in a JSON
 * object and cleans the name through ActorText. LineTotal and Money compute and format single
 * amounts, and Summary and QuantitySummary combine a list of CartItem rows into one line, falling
 * back to plainer text when the rows cannot be combined.
 */
using System.Globalization;
using System.Text.Json;
using static TedarikciPlus.RequestPortal;

namespace TedarikciPlus;

internal static class CartMetadata
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Lookups strip underscores from the JSON name and ignore case, so "added_by" and "ADDEDBY"
    /// both match "addedBy".
    /// </summary>
    private static readonly HashSet<string> ActorFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "addedBy", "addedByName", "addedByUserName", "createdBy", "createdByName", "createdByUserName",
        "createdUserName", "addUserName", "insertUserName", "ekleyen", "ekleyenAdi", "ekleyenKullanici",
        "ekleyenKullaniciAdi", "sepeteAtan", "sepeteEkleyen"
    };

    internal static string? ActorText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // A null separator array splits on any whitespace, so "  Ali \t Veli " collapses to "Ali
        // Veli".
        var compact = string.Join(' ', value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // Text longer than 160 characters, text containing "REDACTED", and the placeholders "-",
        // "—" or "null" count as no actor.
        return compact is { Length: > 0 and <= 160 }
               && !compact.Contains("REDACTED", StringComparison.OrdinalIgnoreCase)
               && compact is not ("-" or "—" or "null")
            ? compact
            : null;
    }

    internal static string? Actor(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in row.EnumerateObject())
        {
            if (!ActorFields.Contains(property.Name.Replace("_", "")))
                continue;
            if (property.Value.ValueKind == JsonValueKind.String && ActorText(property.Value.GetString())
                    is { } direct)
                return direct;
            if (property.Value.ValueKind == JsonValueKind.Object)
                foreach (var preferred in new[] { "displayName", "fullName", "name", "userName" })
                    foreach (var nested in property.Value.EnumerateObject())
                        if (nested.Name.Equals(preferred, StringComparison.OrdinalIgnoreCase)
                            && nested.Value.ValueKind == JsonValueKind.String
                            && ActorText(nested.Value.GetString()) is { } value)
                            return value;
        }

        return null;
    }
    internal static decimal? LineTotal(decimal? price, int quantity)
    {
        try
        {
            // Price must be zero or more and quantity at least one, so 12.50 and 4 give 50.00. A
            // null price, quantity 0 or an overflowing product gives null.
            return price is >= 0 && quantity > 0 ? price.Value * quantity : null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    internal static string Money(decimal? price, string currency) =>
        price is >= 0
            ? price.Value.ToString("N2", Turkish) + (currency is "TRY" or "TL" ? " ₺" : string.IsNullOrWhiteSpace(currency) ? "" : " " + currency)
            : "—";

    internal static string Summary(IReadOnlyList<CartItem> rows)
    {
        if (rows.Count == 0) return "Toplam —";
        var currencies = rows.Select(row => row.Currency).Distinct().ToArray();
        // A total is shown only when every line has a total, all rows share one non-blank currency
        // and all agree on IncludesVat. Otherwise the fixed text is returned.
        if (rows.Any(row => row.LineTotal is null)
            || currencies.Length != 1
            || string.IsNullOrWhiteSpace(currencies[0])
            || rows.Select(row => row.IncludesVat).Distinct().Count() != 1)
            return "Toplam hesaplanamıyor";
        decimal total;
        try
        {
            total = rows.Sum(row => row.LineTotal!.Value);
        }
        catch (OverflowException)
        {
            return "Toplam hesaplanamıyor";
        }
        return "Toplam " + Money(total, currencies[0]);
    }

    internal static string QuantitySummary(IReadOnlyList<CartItem> rows)
    {
        var lines = rows.Count + " ürün satırı";
        // "ad.", "adet" and "pcs" all become "adet", so rows of 2 "Adet", 5 "pcs" and 1 "ad." give
        // "3 ürün satırı · 8 adet".
        var units = rows.Select(row => row.Unit.Trim().ToLowerInvariant() is "ad." or "adet" or "pcs"
                ? "adet"
                : row.Unit.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The quantity sum is added only when there is exactly one non-empty unit, and it is
        // summed as long. An empty list yields just "0 ürün satırı".
        return rows.Count > 0 && units.Length == 1 && units[0].Length > 0
            ? $"{lines} · {rows.Sum(row => (long)row.Quantity)} {units[0]}"
            : lines;
    }
}
