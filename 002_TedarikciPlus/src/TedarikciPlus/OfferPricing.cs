/*
 * Applies a supplier's percentage discount to an offer by reading the amount from its displayed
 * price text, and marks the cheapest in-stock offers among TRY-priced offers for the same product.
 * ApplySupplierDiscount rewrites the price, the portal text and the labels, and LocalPrice then
 * uses the stored Price once a discount label is set. LocalRecommendations groups the priced
 * offers by a comparable product identity and a VAT basis. AddRecommendations then marks the
 * lowest-priced available offers in each group and lists the other suppliers' offers next to them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal static class OfferPricing
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly Regex DottedNumericPart = new(@"\A[0-9]+(?:\.[0-9]+)+\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// The amount is plain digits or dot-grouped thousands, with an optional comma decimal part of
    /// up to four digits. A ₺, TL or TRY token must follow it, then an optional KDV DAHİL/HARİÇ
    /// suffix.
    /// </summary>
    private static readonly Regex LocalAmount = new(
        @"\A\s*(?<amount>(?:[0-9]+|[0-9]{1,3}(?:\.[0-9]{3})+)(?:,[0-9]{1,4})?)\s*(?:₺|TL|TRY)(?:\s*\(?KDV\s*(?<vat>DAH[Iİ]L|HAR[Iİ]Ç)\)?)?\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A supplier's visible price may omit the currency or carry a
    // non-Turkish code. The discount multiplies the number actually shown;
    // it never converts that amount to TRY.
    private const string CurrencyToken =
        @"₺|TL|TRY|€|EUR|USD|GBP|CHF|JPY|CAD|AUD|CNY|RUB|AED|SAR|SEK|NOK|DKK|PLN|\$|£|¥";

    /// <summary>
    /// The currency may come before or after the amount but only once, since the conditional allows
    /// a trailing currency only when none led. The last amount alternative also accepts a dotted
    /// decimal such as "12.50".
    /// </summary>
    private static readonly Regex DiscountableAmount = new(
        @"\A\s*(?:(?<currency>" + CurrencyToken + @")\s*)?(?<amount>(?:[0-9]{1,3}(?:\.[0-9]{3})+|[0-9]+)(?:,[0-9]{1,4})?|[0-9]+\.[0-9]{1,4})(?(currency)|\s*(?<currency>" + CurrencyToken + @")?)(?:\s*\(?KDV\s*(?<vat>DAH[Iİ]L|HAR[Iİ]Ç)\)?)?\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    internal static PartOffer ApplySupplierDiscount(PartOffer offer, decimal percent)
    {
        // A percent outside (0, 100] or an offer that already carries a discount label is returned
        // unchanged, so a discount is never applied twice.
        if (percent <= 0 || percent > 100 || offer.SupplierDiscountLabel is not null) return offer;

        var text = offer.FormattedPrice;
        if (text.Length is 0 or > 100) return offer;

        Match match = DiscountableAmount.Match(text);
        if (!match.Success) return offer;

        Group number = match.Groups["amount"];
        decimal parsedBase = offer.Price ?? 0;
        // A stored Price is discounted as it stands; only when it is missing is the base read from
        // the text.
        if (!offer.Price.HasValue)
        {
            // The display is the source of truth for thousands. A single
            // dot is read as a decimal point only when it cannot group
            // thousands.
            string token = number.Value;
            int separator = token.IndexOf('.');
            // For example, "12.50" (two digits after the dot) and "1250.500" (dot after four
            // digits) parse invariantly as 12.50 and 1250.5. "1.250" parses as Turkish and gives
            // 1250.
            bool machine = !token.Contains(',') && separator >= 0 &&
                separator == token.LastIndexOf('.') &&
                (separator > 3 || token.Length - separator - 1 != 3);
            if (!decimal.TryParse(token,
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
                    machine ? CultureInfo.InvariantCulture : Turkish,
                    out parsedBase))
                return offer;
        }
        if (parsedBase <= 0) return offer;

        // For example, 4328 with percent 10 gives 3895.20, which is then shown as "3.895,20".
        decimal discounted = Decimal.Round(parsedBase * (1 - percent / 100),
            2, MidpointRounding.AwayFromZero);
        string currencyText = SmartProductCode.Normalize(match.Groups["currency"].Value);
        // "$" and "¥" are not three letters long, so they give no currency. Three-letter codes
        // pass through as written.
        string? derivedCurrency = currencyText switch
        {
            "₺" or "TL" or "TRY" => "TRY",
            "€" => "EUR",
            "£" => "GBP",
            _ when currencyText.Length == 3 => currencyText,
            _ => null
        };

        Group vat = match.Groups["vat"];
        // Only the number span of the text is replaced, so the currency and VAT wording keep their
        // place. Quote currency and VAT flag already on the offer take priority over values read
        // from the text.
        return offer with
        {
            Price = discounted,
            PortalPrice = text[..number.Index] +
                discounted.ToString("N2", Turkish) +
                text[(number.Index + number.Length)..],
            QuoteCurrency = string.IsNullOrWhiteSpace(offer.QuoteCurrency)
                ? derivedCurrency
                : offer.QuoteCurrency,
            PriceIncludesVat = offer.PriceIncludesVat ?? (vat.Success
                ? SmartProductCode.Normalize(vat.Value) == "DAHIL"
                : null),
            SupplierDiscountLabel = "%" + percent.ToString("0.##", Turkish) + " ek iskonto",
            OriginalPriceLabel = text.Trim()
        };
    }

    // Turkish workshop quotes are priced in TRY, commonly written as
    // "4.328,00 ₺ KDV HARİÇ". Prices in other currencies use their
    // supplier page and stay out of the cross-supplier local comparison.
    internal static decimal? LocalPrice(PartOffer offer)
    {
        // Only offers with a copyable stock code that are not stock suggestions take part. A price
        // with no currency token counts as local.
        if (!offer.HasCopyableStockCode || offer.IsStockSuggestion) return null;
        string? currency = SmartProductCode.Normalize(offer.QuoteCurrency);
        if (currency is not ("" or "₺" or "TL" or "TRY")) return null;
        // A discounted offer already has its final TRY amount in Price, so the displayed text is
        // not read again.
        if (offer.SupplierDiscountLabel is not null &&
            SmartProductCode.Normalize(offer.QuoteCurrency) is "₺" or "TL" or "TRY")
            return offer.Price;
        Group amount = LocalAmount.Match(offer.FormattedPrice).Groups["amount"];
        if (!amount.Success) return null;
        // A positive stored Price wins. The text is parsed only when Price is null, e.g. "4.328,00
        // ₺" gives 4328.00. A zero or negative Price yields no local price.
        if (offer.Price is > 0) return offer.Price;
        return offer.Price is null && decimal.TryParse(amount.ValueSpan,
            NumberStyles.Number, Turkish, out decimal parsedPrice) && parsedPrice > 0
            ? parsedPrice
            : null;
    }

    internal static Dictionary<PartOffer, PriceRecommendation> LocalRecommendations(IEnumerable<PartOffer> offers, string? searchedReference = null)
    {
        // Product comes only from the approved product query. Rows without a positive local price
        // are dropped before the approved set is built.
        var rows = offers.Select(offer => (Offer: offer, Price: LocalPrice(offer), Product: StockProduct(offer.ApprovedProductQuery)))
            .Where(row => row.Price is > 0)
            .ToArray();
        // Only an approved stock code is a safe basis for a supplier
        // without a visible product block. A supplier-coded or
        // manufacturer-named visible block still stands on its own.
        HashSet<ProductIdentity> approvedProducts = rows.Select(row => row.Product)
            .OfType<ProductIdentity>().ToHashSet();
        if (StockProduct(searchedReference) is { } searchedProduct) approvedProducts.Add(searchedProduct);
        var groups = rows.Select(row =>
            {
                // The approved query is used first, then the matched product, then an identity
                // inferred from the offer against the approved set.
                ProductIdentity? product = row.Product ?? row.Offer.MatchedProduct ?? LocalProduct(row.Offer, approvedProducts);
                return (row.Offer, row.Price, row.Product, Comparable: ComparableProduct(product), Vat: LocalVat(row.Offer));
            })
            .Where(row => row.Comparable is not null)
            // Group only on priced rows: a no-price row must not be able to
            // change the factual "any local price nearby?" answer.
            .GroupBy(row => (row.Comparable, row.Vat))
            .ToArray();
        int sameProductGroups = groups.Count(group => group.Any(row => row.Product is null));
        var result = new Dictionary<PartOffer, PriceRecommendation>(ReferenceEqualityComparer.Instance);
        foreach (var group in groups)
        {
            // A group gets recommendations from a single quote when it is the only group, or when
            // it is the one group containing rows without an approved product. Any other group
            // needs at least two quotes.
            bool exactLink = groups.Length == 1 || sameProductGroups == 1 && group.Any(static row => row.Product is null);
            AddRecommendations(result, group.Select(row => new PricedOffer(row.Offer, row.Price!.Value)),
                new PriceBasis("TRY", "ADET", 1, group.Key.Vat ?? false), exactLink ? 1 : 2);
        }
        return result;
    }

    private static bool? LocalVat(PartOffer offer)
    {
        // The explicit flag wins. Otherwise the KDV suffix in the text gives true for DAHİL and
        // false for HARİÇ, and null when there is none. Null stays a separate grouping key but is
        // priced on a VAT-exclusive basis.
        if (offer.PriceIncludesVat is { } explicitVat) return explicitVat;
        Group vat = LocalAmount.Match(offer.FormattedPrice).Groups["vat"];
        return vat.Success
            ? SmartProductCode.Normalize(vat.Value) == "DAHIL"
            : null;
    }

    private static ProductIdentity? StockProduct(string? reference)
    {
        // Null when the reference does not parse as a stock code.
        StockCodeShape? shape = StockCodeShape.Parse(reference);
        return shape is null ? null : new ProductIdentity(shape.Prefix, shape.BaseCode);
    }

    // A dotted numeric code is compared without its dots; the displayed
    // code itself is left unchanged.
    internal static ProductIdentity? ComparableProduct(ProductIdentity? product)
    {
        return product is not null && DottedNumericPart.IsMatch(product.Code)
            ? product with { Code = product.Code.Replace(".", "") }
            : product;
    }

    private static ProductIdentity? LocalProduct(PartOffer offer, HashSet<ProductIdentity> approvedProducts)
    {
        string brand = ProductObservation.ReportedBrand(offer);
        // A proven reference is a stronger basis than an empty supplier
        // block. It still has to agree with the supplier's reported brand,
        // or with its manufacturer when no brand is reported.
        if (approvedProducts.Count > 0 && StockCodeShape.Parse(offer.Reference) is { } stockShape)
        {
            ProductIdentity referenceProduct = new(stockShape.Prefix, stockShape.BaseCode);
            // A reference is used only when it equals an approved product and the brand or
            // manufacturer check passes. Otherwise it falls through to brand plus part code.
            if (approvedProducts.Contains(referenceProduct) && (brand.Length == 0
                    ? SharedStockRules.MatchesManufacturer(offer, stockShape.BaseCode)
                    : SharedStockRules.SupportsBrand(offer, stockShape)))
                return referenceProduct;
        }
        string partCode = ProductObservation.Code(offer.Catalog?.ManufacturerCode);
        // The catalog manufacturer code is preferred. Without it, the reference with the brand
        // removed is used. An identity is formed only when both brand and code are non-empty.
        if (partCode.Length == 0) partCode = ProductObservation.Code(OfferMatching.PartCodeWithoutBrand(offer.Reference, brand));
        return brand.Length == 0 || partCode.Length == 0 ? null : new ProductIdentity(brand, partCode);
    }

    internal static void AddRecommendations(Dictionary<PartOffer, PriceRecommendation> result, IEnumerable<PricedOffer> quotes, PriceBasis basis, int minimumQuotes = 2)
    {
        PricedOffer[] priced = quotes.ToArray();
        // The minimum counts every priced quote, including ones that are not available.
        if (priced.Length < minimumQuotes) return;
        var available = priced
            .Where(row => row.Offer.Availability == StockAvailability.Available)
            .OrderBy(row => row.Price)
            .ToArray();
        if (available.Length == 0) return;
        decimal lowestPrice = available[0].Price;
        // Each offer tied at the lowest available price gets its own entry, and a later call
        // replaces an earlier entry for the same offer.
        foreach (PricedOffer best in available.TakeWhile(row => row.Price == lowestPrice))
        {
            // The comparison list leaves out the offer itself and every offer from the same
            // supplier, compared case-insensitively. It can include other suppliers' offers at the
            // same price.
            PricedOffer[] higher = available.Where(
                row => !ReferenceEquals(row.Offer, best.Offer) &&
                       !string.Equals(row.Offer.Supplier, best.Offer.Supplier, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            result[best.Offer] = new PriceRecommendation(best.Price, basis, higher);
        }
    }
}
