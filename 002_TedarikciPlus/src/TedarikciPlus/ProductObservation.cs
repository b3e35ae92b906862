/*
 * Turns one supplier offer into a ProductObservation of normalized codes, and separately marks
 * groups of offers whose identifiers contradict each other. Every code passes through SafeId and
 * then SmartProductCode.Normalize, and manufacturer codes are further canonicalized against the
 * reported brand. Because the conflict checks reuse the same helpers, a code compared inside a
 * group matches the code stored in an observation. Create also derives a SHA-256 fingerprint from
 * the six identifying fields and flags whether the product name or description names the
 * identifying code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

/// <summary>
/// A privacy-safe observation of a public supplier catalog product. It stores codes and structured
/// references, not names or descriptions, so that the same part that different supplier integrations
/// publish under different proprietary stock numbers can be correlated.
/// </summary>
internal sealed record ProductObservation(
    string Integration,
    string Fingerprint,
    string SupplierRaw,
    string SupplierCode,
    string Brand,
    string ManufacturerRaw,
    string ManufacturerCode,
    string BrandCode,
    string ProductId,
    string Gtin,
    string[] Oem,
    string[] Equivalents,
    string Category,
    bool NameMentionsCode,
    bool DescriptionMentionsCode,
    string Source,
    DateTimeOffset Seen,
    // The part of the supplier's own code after the brand, when the code is "<brand> <number>".
    string BrandedCodeHint)
{
    /// <summary>
    /// Splits on runs of characters that are not letters, decimal digits or . _ + / -, so a code
    /// such as "12.34/A" stays one token.
    /// </summary>
    private static readonly Regex Boundary = new(@"[^\p{L}\p{Nd}._+/-]+", RegexOptions.NonBacktracking);

    /// <summary>
    /// Returns null when the offer yields no supplier code, manufacturer code, barcode or product
    /// id. A brand code alone is not enough.
    /// </summary>
    internal static ProductObservation? Create(string integration, PartOffer offer, DateTimeOffset seen,
        bool includeBarcode = true)
    {
        var catalog = offer.Catalog;
        // The offer's reference counts as a supplier code only when its state is Available;
        // otherwise the supplier code is empty.
        var supplierCode = offer.CodeState == StockCodeState.Available ? SafeId(offer.Reference) : "";
        var manufacturerRaw = SafeId(catalog?.ManufacturerCode);
        var supplier = Code(supplierCode);
        var manufacturer = ManufacturerCodeIdentity.Canonical(ReportedBrand(offer), Code(manufacturerRaw));
        var product = SmartProductCode.Normalize(SafeId(catalog?.ProductId));
        // When includeBarcode is false the GTIN is empty, which also changes the fingerprint.
        var gtin = includeBarcode ? GtinOf(catalog?.Barcode) : "";
        var brand = ReportedBrand(offer);
        if (supplier.Length == 0 && manufacturer.Length == 0 && gtin.Length == 0 && product.Length == 0) return null;

        var brandCode = SmartProductCode.Normalize(SafeId(catalog?.BrandCode));
        var brandedHint = BrandedCodeHintFor(brand, supplier);
        // The mention flags test the manufacturer code, or the branded hint when there is no
        // manufacturer code.
        var identity = manufacturer.Length > 0 ? manufacturer : brandedHint;
        // Hashing a JSON array keeps field boundaries unambiguous: ["ab","c"] and ["a","bc"]
        // serialize differently. The result is 64 uppercase hex characters.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize<string[]>(
            [supplier, manufacturer, brand, product, brandCode, gtin]))));
        return new ProductObservation(
            integration,
            fingerprint,
            supplier.Length == 0 ? "" : supplierCode,
            supplier,
            brand,
            manufacturer.Length == 0 ? "" : manufacturerRaw,
            manufacturer,
            brandCode,
            product,
            gtin,
            RelatedCodes(catalog?.OemCodes ?? offer.OemReference),
            RelatedCodes(catalog?.EquivalentCodes),
            SafeId(catalog?.Category),
            MentionsCode(catalog?.ProductName ?? offer.Description, identity),
            MentionsCode(catalog?.Description, identity),
            catalog?.Source switch { "native" => "native", "json" => "json", "dom" => "dom", _ => "common" },
            seen,
            brandedHint);
    }

    /// <summary>The remainder of a "&lt;brand&gt; &lt;code&gt;" identifier, or empty when it is not one.</summary>
    private static string BrandedCodeHintFor(string brand, string supplier)
    {
        // Example: brand "ABC" and supplier "ABC-123" pass, because the length 7 exceeds 4 and the
        // character at index 3 is '-'. The hint is then canonicalized from "123". There must be at
        // least one character after the separator.
        if (brand.Length == 0 || supplier.Length <= brand.Length + 1 ||
            !supplier.StartsWith(brand, StringComparison.Ordinal) ||
            supplier[brand.Length] is not (' ' or '-' or '_' or '.' or '+' or '/')) return "";
        var hint = Code(supplier[(brand.Length + 1)..]);
        return ManufacturerCodeIdentity.Canonical(brand, hint);
    }

    internal static string BrandOf(string? value)
    {
        // Values over 128 characters are rejected before normalization. The result must contain no
        // control characters and at least one letter or digit.
        var brand = value is { Length: <= 128 } ? SmartProductCode.Normalize(value) : "";
        return brand.Length > 0 && !brand.Any(char.IsControl) && brand.Any(char.IsLetterOrDigit) ? brand : "";
    }

    internal static string ReportedBrand(PartOffer offer)
    {
        var specific = BrandOf(offer.Catalog?.BrandName ?? offer.Brand);
        // Without a catalog brand name, the offer's own brand is dropped when it only repeats the
        // catalog brand code.
        return offer.Catalog?.BrandName == null && specific == BrandOf(offer.Catalog?.BrandCode) ? "" : specific;
    }

    /// <summary>
    /// Offers whose identifiers contradict one another. Only a whole disagreeing group is evidence
    /// against its producer, never one member or the producer's other products.
    /// </summary>
    internal static HashSet<PartOffer> ConflictingOffers(IEnumerable<PartOffer> offers)
    {
        // Materialized with ToArray because both groupings below enumerate the rows.
        var rows = offers.Where(offer => offer.CodeState == StockCodeState.Available)
            .Select(offer => (Offer: offer, Code: Code(offer.Reference), Brand: ReportedBrand(offer),
                Manufacturer: ManufacturerCodeIdentity.Canonical(ReportedBrand(offer), Code(offer.Catalog?.ManufacturerCode)),
                Product: SmartProductCode.Normalize(SafeId(offer.Catalog?.ProductId)))).ToArray();
        // Membership goes by object identity, not by any value equality PartOffer may define.
        var conflicting = new HashSet<PartOffer>(ReferenceEqualityComparer.Instance);
        foreach (var group in rows.Where(row => row.Code.Length > 0).GroupBy(row => row.Code))
        {
            // A supplier code group is flagged as a whole when its non-empty brands, manufacturer
            // codes or product ids differ.
            if (!Disagrees(group.Select(row => row.Brand)) && !Disagrees(group.Select(row => row.Manufacturer)) &&
                !Disagrees(group.Select(row => row.Product))) continue;
            conflicting.UnionWith(group.Select(row => row.Offer));
        }
        // A product record carrying one product id under contradictory brands or manufacturer
        // codes supplies no trustworthy identity of its own.
        foreach (var group in rows.Where(row => row.Product.Length > 0).GroupBy(row => row.Product))
        {
            // Product id groups are flagged only for brand or manufacturer disagreement.
            if (!Disagrees(group.Select(row => row.Brand)) && !Disagrees(group.Select(row => row.Manufacturer)))
                continue;
            conflicting.UnionWith(group.Select(row => row.Offer));
        }
        return conflicting;
    }

    /// <summary>
    /// Offers sharing one barcode but disagreeing on the brand or the manufacturer code. Only a
    /// whole such group is labelled.
    /// </summary>
    internal static HashSet<PartOffer> ConflictingBarcodes(IEnumerable<PartOffer> offers)
    {
        var rows = offers.Select(offer => (Offer: offer, Gtin: GtinOf(offer.Catalog?.Barcode)));
        var conflicting = new HashSet<PartOffer>(ReferenceEqualityComparer.Instance);
        foreach (var group in rows.Where(row => row.Gtin.Length > 0).GroupBy(row => row.Gtin))
        {
            if (!Disagrees(group.Select(row => ReportedBrand(row.Offer))) &&
                !Disagrees(group.Select(row => ManufacturerCodeIdentity.Canonical(ReportedBrand(row.Offer),
                    Code(row.Offer.Catalog?.ManufacturerCode))))) continue;
            conflicting.UnionWith(group.Select(row => row.Offer));
        }
        return conflicting;
    }

    /// <summary>
    /// Empty values are ignored: ["A","","A"] does not disagree, while ["A","B"] does.
    /// </summary>
    private static bool Disagrees(IEnumerable<string> values) => values.Where(value => value.Length > 0).Distinct().Skip(1).Any();

    internal static string Code(string? value)
    {
        var code = SmartProductCode.Normalize(SafeId(value));
        // A code made only of punctuation, such as "--", becomes empty.
        return code.Any(char.IsLetterOrDigit) ? code : "";
    }

    /// <summary>
    /// Trimming happens after the length check, so whitespace-only input trims to empty.
    /// </summary>
    private static string SafeId(string? value) => value is null || value.Length is <= 0 or > 128 || value.Any(char.IsControl) ? "" : value.Trim();

    // A code counts as mentioned only as a whole bounded token, never as a substring.
    private static bool MentionsCode(string? text, string code) => code.Length != 0 && text is { Length: <= 500 }
        && Boundary.Split(SmartProductCode.Normalize(text)).Contains(code, StringComparer.Ordinal);

    /// <summary>
    /// Input over 1000 characters yields nothing. Otherwise the first 24 distinct non-empty codes
    /// are kept, in their original order.
    /// </summary>
    private static string[] RelatedCodes(string? text) => text is not { Length: <= 1000 } ? [] : text
        .Split([',', ';', '|', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(Code)
        .Where(code => code.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .Take(24)
        .ToArray();

    private static string GtinOf(string? value)
    {
        var code = value?.Trim() ?? "";
        // Accepts only the GTIN-8, 12, 13 and 14 lengths, in ASCII digits, and not all zeros.
        if (code.Length is not (8 or 12 or 13 or 14) || !code.All(char.IsAsciiDigit) || code.All(digit => digit == '0')) return "";
        var total = 0;
        for (var index = 0; index < code.Length; index++)
        {
            // Weights count from the rightmost digit (the check digit) as 1, 3, 1, 3 and so on.
            // For "96385074" the sum is 4+21+0+15+8+9+6+27=90, which is divisible by 10, so the
            // code is valid.
            var weight = index % 2 == 0 ? 1 : 3;
            total += (code[^(index + 1)] - '0') * weight;
        }
        // Padding to 14 digits lets the same item in its 8, 12 or 13 digit form compare equal.
        // Leading zeros add nothing to the sum, so the check still holds: "96385074" becomes
        // "00000096385074".
        return total % 10 != 0 ? "" : code.PadLeft(14, '0');
    }
}
