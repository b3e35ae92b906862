using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal sealed record StockCodeShape(string Prefix, string Separator, string BaseCode)
{
    // A code written without a separator leaves its brand/base split to the pattern; a separated one is a stock code.
    internal InputMode Mode => Separator.Length == 0 ? InputMode.FlexibleCode : InputMode.StockCode;

    /// <summary>
    /// Separated: a first token without spaces or hyphens, then one space or hyphen, then the rest.
    /// Compact: 2 to 16 capitals, then 7 to 24 digits and up to 3 letters. Its empty group keeps
    /// the separator empty, so "AB1234567X" gives "AB", "", "1234567X".
    /// </summary>
    static readonly Regex Separated = new(@"\A([^\s-]+)([ -])(.+)\z", RegexOptions.NonBacktracking);
    static readonly Regex Compact = new(@"\A([A-Z]{2,16})()([0-9]{7,24}[A-Z]{0,3})\z", RegexOptions.NonBacktracking);

    // A code that starts with the known prefix is split at that prefix. Trusted compact codes are
    // accepted when compact codes are allowed or when their brand is the known prefix; otherwise
    // the separated shape is required, with the compact shape as a fallback when allowed.
    internal static StockCodeShape? Parse(string raw, bool allowCompact = false, string? knownPrefix = null)
    {
        string input = SmartProductCode.Normalize(raw);
        string known = SmartProductCode.Normalize(knownPrefix);
        // Known-prefix checks come first so a prefix that itself contains a space or hyphen still
        // splits at its end.
        if (known.Length > 0 && input.StartsWith(known + " ", StringComparison.Ordinal))
            return new StockCodeShape(known, " ",
                ManufacturerCodeIdentity.Canonical(known, input[(known.Length + 1)..]));
        if (known.Length > 0 && input.StartsWith(known + "-", StringComparison.Ordinal))
            return new StockCodeShape(known, "-",
                ManufacturerCodeIdentity.Canonical(known, input[(known.Length + 1)..]));
        if (ManufacturerCodeIdentity.TrustedCompact(input) is { } trusted && (allowCompact || known == trusted.Brand))
            return new StockCodeShape(trusted.Brand, "", trusted.Code);
        Match? match = Separated.Match(input);
        if (!match.Success && allowCompact)
            match = Compact.Match(input);
        // A base that reduces to no code characters rejects the shape.
        return match.Success
            && ProductObservation.Code(match.Groups[3].Value).Length > 0
            ? new StockCodeShape(match.Groups[1].Value, match.Groups[2].Value,
                ManufacturerCodeIdentity.Canonical(match.Groups[1].Value, match.Groups[3].Value))
            : null;
    }

    /// <summary>
    /// Finds the prefix and separator in front of a known base code at the end of the input. For
    /// example, "AB-123456" with base "123456" gives "AB" and "-".
    /// </summary>
    internal static StockCodeShape? ForBase(string raw, string baseCode, string? brand = null)
    {
        string input = SmartProductCode.Normalize(raw);
        string code = ManufacturerCodeIdentity.Canonical(brand, ProductObservation.Code(baseCode));
        // A six-digit code written with a space after its third digit is joined back into the
        // canonical form when the brand treats both spellings as equivalent.
        if (code.Length == 6 && code.All(char.IsAsciiDigit) && ManufacturerCodeIdentity.Equivalent(brand, code[..3] + " " + code[3..], code)
            && input.EndsWith(code[..3] + " " + code[3..], StringComparison.Ordinal))
            input = input[..^(code.Length + 1)] + code;
        if (code.Length == 0 || !input.EndsWith(code, StringComparison.Ordinal))
            return null;
        string remainder = input[..^code.Length];
        // A remainder ending in a digit means the base is only the tail of a longer number, as in
        // "AB1123456" for "123456".
        if (remainder.Length > 0 && char.IsDigit(remainder[^1]))
            return null;
        int splitAt = remainder.Length;
        // Trailing non-alphanumeric characters form the separator, so "AB -" splits into "AB" and
        // " -".
        while (splitAt > 0 && !char.IsLetterOrDigit(remainder[splitAt - 1]))
            splitAt--;
        return new StockCodeShape(remainder[..splitAt], remainder[splitAt..], code);
    }
}

// A stock-card number pattern scoped to one integration and brand.
internal sealed record SharedStockPattern(
    string Integration, string Brand, string Prefix, string Separator,
    bool NumericFallback = false)
{
    internal string Render(string code) => Prefix + Separator + code;
}

internal sealed record StockPatternEvidence(
    string Integration, string Brand, string BaseCode,
    string Prefix, string Separator, bool Confirmed)
{
    internal string StockCode => Prefix + Separator + BaseCode;
}

// A purchaser-approved link between a queried dealer code and a shared stock code.
internal sealed record SharedProductApproval(
    Guid Id, string Integration, string Query, string StockCode, string PortalBrand, string CatalogId)
{
    internal static SharedProductApproval? FromSuggestion(StockSuggestionKey key)
    {
        // Approval needs a query that parses with the portal brand, a stock code with code
        // characters, and a query different from that code.
        if (StockCodeShape.Parse(key.Query, knownPrefix: key.Brand) is null
            || ProductObservation.Code(key.StockCode).Length == 0
            || key.Query == key.StockCode)
            return null;
        return new SharedProductApproval(
            Guid.NewGuid(), key.Integration, key.Query, key.StockCode, key.Brand,
            key.CatalogId.Length <= 128 ? key.CatalogId : "");
    }

    /// <summary>
    /// Brand and catalog are checked only when stored non-empty. The offer must match the stock
    /// code exactly, and either its manufacturer matches the query's base, or its manufacturer code
    /// is close to that base and ends the stock code.
    /// </summary>
    internal bool Matches(PartOffer offer)
    {
        string catalogId = SmartProductCode.Normalize(offer.Catalog?.ProductId);
        return SharedStockRules.ExactStock(offer, StockCode)
            && (PortalBrand.Length == 0 || PortalBrand == ProductObservation.ReportedBrand(offer))
            && (CatalogId.Length == 0 || CatalogId == catalogId)
            && (SharedStockRules.MatchesManufacturer(
                    offer, StockCodeShape.Parse(Query, knownPrefix: PortalBrand)?.BaseCode)
                || (StockSuggestionKey.CloseCode(
                        StockCodeShape.Parse(Query, knownPrefix: PortalBrand)?.BaseCode
                            ?? "",
                        ProductObservation.Code(offer.Catalog?.ManufacturerCode))
                    && StockCodeShape.ForBase(
                        StockCode,
                        ProductObservation.Code(offer.Catalog?.ManufacturerCode),
                        PortalBrand) is not null));
    }
}

internal sealed record StockPatternProgress(
    string Integration, string Brand, string Prefix, string Separator,
    int ConfirmedProducts, bool Conflicting)
{
    internal const int Required = 3;
    /// <summary>
    /// For example, "AB-… 2/3". The count is capped at Required for display.
    /// </summary>
    internal string LengthPattern => $"{Prefix}{Separator}… {Math.Min(ConfirmedProducts, Required)}/{Required}";
    /// <summary>
    /// A pattern applies only after three confirmed products and no conflict.
    /// </summary>
    internal bool Active => !Conflicting && ConfirmedProducts >= Required;
}
