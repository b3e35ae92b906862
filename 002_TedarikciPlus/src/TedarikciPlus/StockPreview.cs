/*
 * Turns a free-text supplier stock string into an overall availability verdict plus one row per
 * warehouse. Read splits the text into segments and reads an optional "name: value" label from
 * each. It then classifies each value either as a quantity matched by the Quantity pattern or
 * against fixed in-stock and out-of-stock words.
 */
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal static class StockPreview
{
    /// <summary>
    /// The pattern, tested on the normalized value, accepts shapes such as "&gt; 10+" or "5 PCS"
    /// and captures only the digits.
    /// </summary>
    private static readonly Regex Quantity = new(
        @"^>?\s*([0-9]+)(?:\+)?(?:\s*(?:ADET|PCS))?$");

    /// <summary>Reads warehouse availability from known supplier stock shapes.</summary>
    internal static (StockAvailability Availability, WarehouseStock[] Warehouses) Read(string stock)
    {
        var any = false;
        var none = false;
        var warehouses = new List<WarehouseStock>();
        foreach (var part in stock.Split(
            ['·', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part is "—" or "-") continue;
            var colon = part.IndexOf(':');
            var warehouse = colon > 0 ? part[..colon].Trim() : "Genel stok";
            var value = colon > 0 ? part[(colon + 1)..].Trim() : part;
            if (value.Length == 0) continue;
            var normalizedValue = SmartProductCode.Normalize(value);
            var match = Quantity.Match(normalizedValue);
            // A digit run too long for int fails TryParse and falls to the word lists, where it
            // matches nothing and sets neither flag.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var quantity))
            {
                any |= quantity > 0;
                none |= quantity == 0;
                // Only a bare number gets the " adet" suffix; "5+" or "5 PCS" keep their text.
                if (int.TryParse(value, out _)) value += " adet";
            }
            else
            {
                any |= normalizedValue is "STOKTA VAR" or "STOK VAR" or "MEVCUT" or "IN STOCK" or "VAR"
                    or "TRUE" or "✓" or "✔" or "✅";
                none |= normalizedValue is "STOKTA YOK" or "STOK YOK" or "YOK" or "OUT OF STOCK" or "FALSE"
                    or "✕" or "✗" or "❌";
            }
            warehouses.Add(new WarehouseStock(warehouse, value));
        }
        // A positive count wins, so "A: 0 · B: 3" is Available; Unavailable needs a zero or
        // out-of-stock word with no positive, else Unknown.
        return (any ? StockAvailability.Available : none ? StockAvailability.Unavailable : StockAvailability.Unknown, [.. warehouses]);
    }
}
