/*
 * Turns a chosen price and its ordered alternatives into Turkish user messages about savings.
 * SavingsMessage compares the price with the first alternative that accepts the quantity, and
 * NoSavingsMessage explains why no saving was shown.
 */
using System.Globalization;

namespace TedarikciPlus;

internal sealed record PricedOffer(PartOffer Offer, decimal Price);

internal sealed record PriceRecommendation(decimal Price, PriceBasis Basis, IReadOnlyList<PricedOffer> Alternatives)
{
    internal string? SavingsMessage(int quantity, bool confirmed = true)
    {
        // Savings, like recommendation, are whole-unit prices: no fractional divisibility is inferred.
        if (quantity <= 0 || Basis.Quantity <= 0 || Basis.Unit is not ("ADET" or "PCS")) return null;
        // A null SaleQuantity counts as accepting any quantity.
        var reference = Alternatives.FirstOrDefault(row => row.Offer.SaleQuantity?.Accepts(quantity) != false);
        if (reference is null || reference.Price <= Price) return null;

        // Prices are for Basis.Quantity units. Price 100, alternative 130, basis 4 and quantity 3
        // give 7.5 per unit and 22.50 in total, shown as '22,50 ₺' in tr-TR.
        var savingPerUnit = (reference.Price - Price) / Basis.Quantity;
        // Returns null instead of letting the multiplication overflow.
        if (savingPerUnit > decimal.MaxValue / quantity) return null;

        var total = decimal.Round(savingPerUnit * quantity, 2, MidpointRounding.AwayFromZero);
        if (total <= 0) return null;

        var currency = Basis.Currency == "TRY" ? "₺" : Basis.Currency;
        var amount = total.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + currency;
        // Before the order is accepted, do not claim that it has been saved.
        return confirmed
            ? "Arama fiyatlarına göre bu alımda " + amount + " tasarruf ettiniz."
            : $"Bir sonraki stoklu teklif ({reference.Offer.Supplier}) ile aradaki fark {amount}.";
    }

    /// <summary>
    /// Checks for an equally priced alternative that accepts the quantity, and otherwise reports
    /// that no suitable next in-stock offer exists.
    /// </summary>
    internal string NoSavingsMessage(int quantity) => Alternatives.Any(row => row.Price == Price && (row.Offer.SaleQuantity?.Accepts(quantity) != false))
        ? "Aynı fiyatta stoklu bir alternatif var."
        : "Bu adet için tasarruf hesaplamaya uygun bir sonraki stoklu teklif bulunamadı.";
}
