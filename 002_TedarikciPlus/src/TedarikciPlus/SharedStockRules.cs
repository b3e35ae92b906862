/*
 * Resolves supplier stock codes to manufacturer product identities, using manually configured
 * patterns, confirmed pattern evidence and approved products. The constructor builds four indexes
 * once from its inputs: approvals by integration and query, a code-to-product alias lookup,
 * per-pattern progress, and a prefix-to-brand lookup. The instance methods only read these
 * indexes. Identify turns a free reference into candidate products. FindApproval, SelectManual,
 * SelectCompact and SelectLearned produce a stock code for one integration. The static predicates
 * check whether a supplier offer fits an expected brand and base code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TedarikciPlus;

// Reusable resolver definitions for supplier portal variations.
internal sealed class SharedStockRules
{
    /// <summary>
    /// Shared instance with no manual rules, evidence or approvals, so every lookup in it misses.
    /// </summary>
    internal static readonly SharedStockRules Empty = new([], [], supportsFlexibleCodes: true);
    internal SharedStockRules(IEnumerable<SharedStockPattern> manual, IEnumerable<StockPatternEvidence> evidence,
        IEnumerable<SharedProductApproval>? approvals = null,
        bool canApproveProducts = false,
        bool supportsFlexibleCodes = true)
    {
        Manual = manual.ToArray();
        CanApproveProducts = canApproveProducts;
        SupportsFlexibleCodes = supportsFlexibleCodes;
        // ToDictionary throws if two approvals share the same integration and query.
        approved = (approvals ?? []).ToDictionary(item => (item.Integration, item.Query));
        // Approvals whose query cannot be parsed are dropped here and take no part in aliases or
        // learning. Stock may still be null when the approved stock code does not fit the parsed
        // base code.
        var parsedApprovals = approved.Values
            .Select(item => new { Approval = item, Shape = StockCodeShape.Parse(item.Query, allowCompact: true, knownPrefix: item.PortalBrand) })
            .Select(row => new
            {
                row.Approval,
                Input = row.Shape,
                Stock = row.Shape is { } input ? StockCodeShape.ForBase(row.Approval.StockCode, input.BaseCode, input.Prefix) : null
            })
            .Where(row => row.Input is not null)
            .ToArray();
        // Each approval makes its query, its stock code and its product code aliases of one
        // product. A stock code reached from two different products is treated as ambiguous
        // further down.
        productAliases = parsedApprovals
            .SelectMany(row =>
            {
                var product = new ProductIdentity(row.Input!.Prefix, row.Input.BaseCode);
                return new[] { row.Approval.Query, row.Approval.StockCode, product.Code }
                    .Select(code => (Code: code, Product: product));
            })
            .ToLookup(row => row.Code, row => row.Product, StringComparer.Ordinal);
        // An approval becomes learned evidence only if three things hold. All approvals for the
        // same product in that integration name one stock code. That stock code aliases exactly
        // one product. The portal brand is empty or matches the parsed prefix.
        var learnedApprovals = parsedApprovals
            .GroupBy(row => (row.Approval.Integration, row.Input!.Prefix, row.Input.BaseCode))
            .Where(group => group.Select(row => row.Approval.StockCode)
                .Distinct(StringComparer.Ordinal).Count() == 1)
            .SelectMany(group => group)
            .Where(row => row.Stock is not null
                && productAliases[row.Approval.StockCode].Distinct().Count() == 1
                && (row.Approval.PortalBrand.Length == 0
                    || BrandMatches(row.Approval.PortalBrand, row.Input!.Prefix)))
            .Select(row => new StockPatternEvidence(row.Approval.Integration,
                row.Input!.Prefix, row.Input.BaseCode,
                row.Stock!.Prefix, row.Stock.Separator, true));
        // Only confirmed evidence counts. The number stored per pattern is distinct canonical base
        // codes, so repeated evidence for one product counts once.
        Progress = evidence.Concat(learnedApprovals)
            .Where(item => item.Confirmed)
            .GroupBy(item => (item.Integration, item.Brand, item.Prefix, item.Separator))
            .Select(group => new StockPatternProgress(group.Key.Integration, group.Key.Brand,
                group.Key.Prefix, group.Key.Separator,
                group.Select(item => ManufacturerCodeIdentity.Canonical(item.Brand, item.BaseCode))
                    .Distinct(StringComparer.Ordinal).Count(), false))
            .ToArray();
        learned = Progress.Where(item => item.Active)
            .ToLookup(item => (item.Integration, item.Brand));
        // Maps a reference prefix to its brand. Sources are active learned patterns, manual rules,
        // and each active brand or approved prefix followed by a space or a hyphen. For example,
        // approved prefix "AB" adds "AB " and "AB-". Empty prefixes are skipped so they cannot
        // match every reference.
        prefixBrands = Progress.Where(item => item.Active && (item.Prefix + item.Separator).Length > 0)
            .Select(item => (Prefix: item.Prefix + item.Separator, Brand: item.Brand))
            .Concat(Manual.Where(item => (item.Prefix + item.Separator).Length > 0)
                .Select(item => (Prefix: item.Prefix + item.Separator, Brand: item.Brand)))
            .Concat(Progress.Where(item => item.Active)
                .SelectMany(item =>
                    new[] { " ", "-" }.Select(separator =>
                        (Prefix: item.Brand + separator, Brand: item.Brand))))
            .Concat(parsedApprovals.SelectMany(row =>
                new[] { " ", "-" }.Select(separator =>
                    (Prefix: row.Input!.Prefix + separator, row.Input.Prefix))))
            .ToLookup(item => item.Item1, item => item.Item2, StringComparer.Ordinal);
    }

    internal IReadOnlyList<SharedStockPattern> Manual { get; }
    internal IReadOnlyCollection<SharedProductApproval> Approvals => approved.Values;
    internal bool CanApproveProducts { get; }
    internal bool SupportsFlexibleCodes { get; }
    internal IReadOnlyList<StockPatternProgress> Progress { get; }

    /// <summary>
    /// Tries three routes in order: an exact alias, then a compact form that is itself a known
    /// alias, then prefix matching. The result is a deferred sequence and may hold several brands.
    /// </summary>
    internal IEnumerable<ProductIdentity> Identify(string reference)
    {
        var normalized = SmartProductCode.Normalize(reference);
        var learned = productAliases[normalized];
        if (learned.Any()) return learned;
        var compact = ManufacturerCodeIdentity.TrustedCompact(normalized);
        if (compact is not null && productAliases[compact.Code].Contains(compact))
            return [compact];
        // The reference must be longer than the prefix so that a base code remains after it.
        var brands = prefixBrands.Where(group => normalized.StartsWith(group.Key, StringComparison.Ordinal)
                && normalized.Length > group.Key.Length)
            .ToArray();
        // With no matching prefix, Max over the default 0 leaves no groups, and the result is
        // empty. When "AB-" and "AB-X" both match, only the four-character prefix is used.
        var longest = brands.Select(group => group.Key.Length).DefaultIfEmpty().Max();
        return brands.Where(group => group.Key.Length == longest)
            .SelectMany(group => group.Select(brand =>
                new ProductIdentity(
                    brand,
                    ManufacturerCodeIdentity.Canonical(brand,
                        normalized[group.Key.Length..]))))
            .Where(product => ProductObservation.Code(product.Code).Length > 0);
    }

    /// <summary>
    /// With an identity, both the space-joined and hyphen-joined brand and code forms are looked
    /// up, plus any approval whose query parses to the same prefix and an equivalent base code.
    /// </summary>
    internal SharedProductApproval? FindApproval(string integration, string reference,
        ProductIdentity? identity = null)
    {
        var key = identity is null ? SmartProductCode.Normalize(reference)
            : identity.Brand + " " + identity.Code;
        var direct = approved.GetValueOrDefault((integration, key));
        var product = identity is null ? null
            : approved.GetValueOrDefault((integration,
                identity.Brand + "-" + identity.Code));
        var input = StockCodeShape.Parse(key);
        var equivalent = input is null ? Enumerable.Empty<SharedProductApproval>()
            : approved.Values.Where(item => item.Integration == integration
                && StockCodeShape.Parse(item.Query, allowCompact: true,
                    knownPrefix: item.PortalBrand) is { } shape
                && shape.Prefix == input.Prefix
                && ManufacturerCodeIdentity.Equivalent(input.Prefix,
                    shape.BaseCode, input.BaseCode));
        // Approvals whose stock code aliases more than one product are discarded. Copies agreeing
        // on stock code, portal brand and catalog id collapse to one. Any remaining disagreement
        // yields null rather than a guess.
        var approvals = new[] { direct, product }.OfType<SharedProductApproval>()
            .Concat(equivalent)
            .Where(item => productAliases[item.StockCode].Distinct().Count() == 1)
            .DistinctBy(item => (item.StockCode, item.PortalBrand, item.CatalogId))
            .ToArray();
        return approvals.Length == 1 ? approvals[0] : null;
    }

    /// <summary>
    /// A rule with an empty separator wins over the others. After that, the first manual rule in
    /// list order whose brand equals the parsed prefix renders the code.
    /// </summary>
    internal string? SelectManual(string integration, string reference)
    {
        var compact = SelectCompact(integration, reference);
        if (compact is not null) return compact;
        var input = StockCodeShape.Parse(reference, allowCompact: true);
        return input is null ? null
            : Manual.FirstOrDefault(rule =>
                    rule.Integration == integration && rule.Brand == input.Prefix)
                ?.Render(input.BaseCode);
    }

    /// <summary>
    /// Candidates are ordered by confirmed product count, highest first, with ordinal prefix and
    /// separator as tie-breakers. Codes that do not parse back to the product's base code are
    /// dropped.
    /// </summary>
    internal IEnumerable<string> SelectLearned(string integration, ProductIdentity product) =>
        learned[(integration, product.Brand)]
            .OrderByDescending(item => item.ConfirmedProducts)
            .ThenBy(item => item.Prefix, StringComparer.Ordinal)
            .ThenBy(item => item.Separator, StringComparer.Ordinal)
            .Select(item => item.Prefix + item.Separator
                + ManufacturerCodeIdentity.Canonical(product.Brand, product.Code))
            .Where(code => StockCodeShape.ForBase(code, product.Code, product.Brand) is not null);

    /// <summary>
    /// The offer must equal one learned code exactly and also carry the product's brand and a
    /// matching manufacturer code.
    /// </summary>
    internal bool MatchesLearned(string integration, ProductIdentity product, PartOffer offer) =>
        SelectLearned(integration, product)
            .Any(code => ExactStock(offer, code))
        && SupportsBrand(offer, new StockCodeShape(product.Brand, " ", product.Code));

    /// <summary>
    /// Parses without compact forms and accepts only a manual rule whose separator is empty.
    /// </summary>
    internal string? SelectCompact(string integration, string reference)
    {
        var input = StockCodeShape.Parse(reference, allowCompact: false);
        return input is not null && Manual.FirstOrDefault(rule =>
                rule.Integration == integration && rule.Brand == input.Prefix
                    && rule.Separator.Length == 0) is { } compact
            ? compact.Render(input.BaseCode) : null;
    }

    /// <summary>
    /// Adds to SupportsBrand a direct equivalence test between the offer's manufacturer code and
    /// the base code.
    /// </summary>
    internal static bool HasManufacturerIdentity(PartOffer offer, StockCodeShape input) =>
        SupportsBrand(offer, input)
        && ManufacturerCodeIdentity.Equivalent(input.Prefix,
            ProductObservation.Code(offer.Catalog?.ManufacturerCode), input.BaseCode);

    internal static bool SupportsSpelling(PartOffer offer, StockCodeShape input) =>
        MatchesManufacturer(offer, input.BaseCode) && SupportsReportedBrand(offer, input);

    /// <summary>
    /// An offer that reports no brand passes. In SupportsBrand, an empty reported brand fails
    /// unless the expected prefix is also empty.
    /// </summary>
    internal static bool SupportsReportedBrand(PartOffer offer, StockCodeShape input)
    {
        var reported = ProductObservation.ReportedBrand(offer);
        return reported.Length == 0 || BrandMatches(reported, input.Prefix);
    }

    internal static bool SupportsBrand(PartOffer offer, StockCodeShape input) =>
        MatchesManufacturer(offer, input.BaseCode)
        && BrandMatches(ProductObservation.ReportedBrand(offer), input.Prefix);

    /// <summary>
    /// Matches whole space-separated words only. For example, reported "AB CD" matches expected
    /// "AB" because " AB CD " contains " AB ". Reported "ABC" does not match "AB".
    /// </summary>
    private static bool BrandMatches(string reported, string expected) =>
        reported == expected
        || ($" {reported} ").Contains($" {expected} ", StringComparison.Ordinal);

    /// <summary>
    /// An offer without a catalog manufacturer code does not block a match.
    /// </summary>
    internal static bool MatchesManufacturer(PartOffer offer, string baseCode)
    {
        var code = ProductObservation.Code(offer.Catalog?.ManufacturerCode);
        return code.Length == 0
            || ManufacturerCodeIdentity.Equivalent(ProductObservation.ReportedBrand(offer), code,
                baseCode);
    }

    /// <summary>
    /// Offers whose code is not in the Available state never match, whatever their reference.
    /// </summary>
    internal static bool ExactStock(PartOffer offer, string code) =>
        offer.CodeState == StockCodeState.Available
        && SmartProductCode.Normalize(offer.Reference) == SmartProductCode.Normalize(code);

    internal static PartOffer? FindExact(StockCodeShape input, string code,
        IReadOnlyList<PartOffer> offers)
    {
        // Take(2) is enough to tell a single match from an ambiguous one. Two matches, or a
        // reference that does not parse to the input base code, give null.
        var matches = offers.Where(offer => ExactStock(offer, code)).Take(2).ToArray();
        return matches.Length != 1
            || StockCodeShape.ForBase(matches[0].Reference, input.BaseCode, input.Prefix) is null
            ? null : matches[0];
    }

    /// <summary>
    /// Keyed by integration and approval query exactly as stored.
    /// </summary>
    private readonly Dictionary<(string Integration, string Query), SharedProductApproval> approved;
    /// <summary>
    /// Ordinal lookup from any approved query, stock code or product code to the products it names.
    /// </summary>
    private readonly ILookup<string, ProductIdentity> productAliases;
    /// <summary>
    /// Ordinal lookup from a reference prefix, including its separator, to candidate brands.
    /// </summary>
    private readonly ILookup<string, string> prefixBrands;
    /// <summary>
    /// Active progress patterns grouped by integration and brand, read by SelectLearned.
    /// </summary>
    private readonly ILookup<(string Integration, string Brand), StockPatternProgress> learned;
}

public sealed record WarehouseStock(string Warehouse, string Detail);
