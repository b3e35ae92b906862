/*
 * Turns a requested part reference into supplier search text, ranks alternative stock queries, and
 * decides which returned offers count as verified matches for the requested product. The
 * constructor filters configured search and price profiles into per-integration dictionaries keyed
 * by a hashed search address. SelectQuery walks a fixed priority of resolver evidence before
 * falling back to a profile strategy or the reference itself. PlanStockSearch builds a
 * deduplicated query list on top of SelectQuery, and FindStockMatch, FindCompactStockMatch and
 * Assess judge offers against that plan or analysis. AssessPrice and Recommendations attach a
 * currency and unit basis to verified offers and group them for price recommendations.
 */
namespace TedarikciPlus;

/// <summary>Plans supplier searches and proves stock candidates with shared rules.</summary>
sealed class SmartSearchEngine
{
    readonly SmartProductCode codes;
    readonly SearchResolver? resolver;
    /// <summary>
    /// Search profiles keyed by IntegrationKey; only profiles that survive the constructor's
    /// eligibility, uniqueness and learned-review checks are kept.
    /// </summary>
    readonly Dictionary<string, SupplierSearchProfile> profiles;
    /// <summary>
    /// Price profiles keyed the same way; AssessPrice returns null for any integration missing
    /// here.
    /// </summary>
    readonly Dictionary<string, SupplierPriceProfile> priceProfiles;
    readonly IReadOnlyList<QueryExperience> queryExperiences;
    /// <summary>
    /// Null configuration lists are treated as empty. Candidates are consulted only here, to decide
    /// which learned profiles stay.
    /// </summary>
    internal SmartSearchEngine(SmartSearchConfig config, IReadOnlyList<SearchCandidate>? candidates = null,
        SearchResolver? resolver = null, IReadOnlyList<QueryExperience>? queryExperiences = null)
    {
        this.queryExperiences = queryExperiences ?? [];
        this.resolver = resolver;
        codes = new SmartProductCode(
            config.BrandPrefixes ?? Array.Empty<BrandPrefixRule>(),
            config.Products ?? Array.Empty<VerifiedProduct>());
        // A profile is eligible only when it is verified, active and has a non-blank source.
        // UniqueProfiles then drops every integration that more than one eligible profile maps to.
        profiles = UniqueProfiles(config.Profiles ?? Array.Empty<SupplierSearchProfile>(),
            profile => profile.Portal, profile => profile is { Verified: true, Active: true }
                && !string.IsNullOrWhiteSpace(profile.Source));
        // Iterates over a copy so entries can be removed during the loop. A learned profile
        // survives only if some candidate has the same strategy key, is ready for review and
        // carries the same review id. With no candidates, every learned profile is removed.
        foreach (var (integration, profile) in profiles.ToArray())
            if (profile.Approval == ProfileApproval.Learned
                && !(candidates ?? Array.Empty<SearchCandidate>()).Any(candidate =>
                        candidate.Key == KeyForProfile(integration, profile)
                        && candidate.ReadyForReview && candidate.ReviewId == profile.ReviewId))
                profiles.Remove(integration);
        // Price profiles also need a positive quantity and a non-blank unit, because AssessPrice
        // copies both into the price basis.
        priceProfiles = UniqueProfiles(config.PriceProfiles ?? Array.Empty<SupplierPriceProfile>(),
            profile => profile.Portal, profile => profile is
            {
                Verified: true, Active: true, Quantity: > 0
            } && !string.IsNullOrWhiteSpace(profile.Source)
              && !string.IsNullOrWhiteSpace(profile.Unit));
    }
    /// <summary>Chooses the first supplier spelling supplied by evidence or a verified product.</summary>
    internal SupplierQuery SelectQuery(string integration, string reference, OfferSearchMode mode,
        string? resolverIntegration = null)
    {
        // The original reference under the Original strategy is returned whenever no rule yields a
        // different spelling; OEM mode skips all rules.
        var fallback = new SupplierQuery(reference, new StrategyKey(integration, SearchStrategy.Original));
        if (mode == OfferSearchMode.Oem) return fallback;
        // resolverIntegration lets resolver lookups use another scope while the returned key still
        // names the requesting integration.
        var scope = resolverIntegration ?? integration;
        var analysis = Analyze(reference);
        var alias = resolver?.SelectSupplierAlias(scope, reference);
        // A supplier alias takes precedence over every other rule. An alias equal to the reference
        // is reported as the fallback, so the strategy stays Original.
        if (alias is not null)
            return alias == reference ? fallback : new(alias, new(integration, SearchStrategy.SupplierAlias));
        // Approvals are looked up only for unambiguous references.
        var approval = analysis.Ambiguous ? null
            : resolver?.Shared.FindApproval(scope, reference, analysis.Product!);
        if (approval is not null)
            return new(approval.StockCode, new(integration, SearchStrategy.ProductApproval));
        if (!analysis.Ambiguous && analysis.Product is { } resolvedProduct)
        {
            var selected = resolver?.Select(scope, resolvedProduct);
            if (selected is not null)
                return selected == reference ? fallback
                    : new(selected, new(integration, SearchStrategy.Resolved));
        }
        // Manual shared patterns are consulted even for ambiguous references. A pattern equal to
        // the reference is skipped and falls through to the later rules, rather than being
        // returned as the fallback.
        var shared = resolver?.Shared.SelectManual(scope, reference);
        if (shared is not null && shared != reference)
            return new(shared, new(integration, SearchStrategy.SharedPattern));
        // Every later rule needs an unambiguous analysis, so ambiguous references stop here with
        // the fallback.
        if (analysis.Ambiguous) return fallback;
        // Only the first learned stock pattern is used.
        var learned = analysis.Product is { } product
            ? resolver?.Shared.SelectLearned(scope, product).FirstOrDefault()
            : null;
        if (learned is not null) return new(learned, new(integration, SearchStrategy.LearnedStockPattern));
        // Without a retained profile for this integration there is no configured spelling to try.
        if (!profiles.TryGetValue(integration, out var profile)) return fallback;
        // Example: for a product with brand X and code 123, BaseCode yields "123" and BrandCode
        // yields "X 123", each checked by SafeSpelling. Normalized uses the normalized reference
        // only if it looks like a code and either resolved to a product or contains no space.
        var selectedText = profile.Strategy switch
        {
            SearchStrategy.BaseCode when analysis.Product is { } current => SafeSpelling(current, current.Code),
            SearchStrategy.BrandCode when analysis.Product is { } current => SafeSpelling(current, BrandCode(current)),
            SearchStrategy.BrandPrefix when analysis.Product is { } current => codes.RenderPrefix(current, profile.Prefix!, profile.Separator),
            SearchStrategy.Normalized when SmartProductCode.IsCode(analysis.Normalized)
                && (analysis.Product is not null || !analysis.Normalized.Contains(' ')) => analysis.Normalized,
            _ => null
        };
        // A profile spelling is used only if it differs from the reference and, when a product is
        // known, the resolver does not report it blocked; a null resolver never blocks.
        if (!string.IsNullOrEmpty(selectedText) && selectedText != reference
            && (analysis.Product is not { } selectedProduct
                || resolver?.IsBlocked(scope, SmartProductCode.Normalize(selectedText), selectedProduct) != true))
            return new(selectedText, KeyForProfile(integration, profile));
        return fallback;
    }

    /// <summary>
    /// Returns null when the resolver cannot approve products, in OEM mode, for ambiguous
    /// references, or when neither a product nor a parsed shape is available.
    /// </summary>
    internal StockSearchPlan? PlanStockSearch(
        string integration, string scope, string reference, OfferSearchMode mode)
    {
        if (resolver?.Shared.CanApproveProducts != true || mode == OfferSearchMode.Oem) return null;
        var analysis = Analyze(reference);
        if (analysis.Ambiguous) return null;
        var identity = analysis.Product;
        var shape = identity is null
            ? StockCodeShape.Parse(reference, false)
            : new StockCodeShape(identity.Brand, " ", identity.Code);
        if (shape is null) return null;
        // Without a resolved product, the identity comes from the parsed shape's prefix and base
        // code.
        identity ??= new(shape.Prefix, shape.BaseCode);
        var brandCode = identity.Brand + " " + identity.Code;
        // SelectQuery receives the scope as its resolver integration, so its lookups agree with
        // the ones below.
        var planned = SelectQuery(integration, reference, mode, scope);
        var queries = new List<SupplierQuery>();
        // Queries are deduplicated by normalized text, and the first strategy to add a spelling
        // keeps it. The Add order is therefore the priority before ranking.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string text, SearchStrategy strategy)
        {
            if (seen.Add(SmartProductCode.Normalize(text)))
                queries.Add(new(text, new(integration, strategy)));
        }
        // resolver is non-null here because the early return required CanApproveProducts to be
        // true.
        var alias = resolver.SelectSupplierAlias(scope, reference);
        if (alias is not null) Add(alias, SearchStrategy.SupplierAlias);
        var selected = resolver.Select(scope, identity);
        if (selected is not null) Add(selected, SearchStrategy.Resolved);
        if (planned.Key.Strategy != SearchStrategy.Original)
            Add(planned.Text, planned.Key.Strategy);
        // Manual shared patterns are looked up by the "brand code" spelling rather than by the raw
        // reference.
        var shared = resolver.Shared.SelectManual(scope, brandCode);
        if (shared is not null) Add(shared, SearchStrategy.SharedPattern);
        foreach (var learned in resolver.Shared.SelectLearned(scope, identity)
            .Where(code => !resolver.IsBlocked(scope, code, identity)))
            Add(learned, SearchStrategy.LearnedStockPattern);
        // If no evidence produced a query, the original reference goes first; otherwise the base
        // code comes before it. Example: with only an alias, the list is alias, base code,
        // reference.
        if (queries.Count == 0) Add(reference, SearchStrategy.Original);
        Add(identity.Code, SearchStrategy.BaseCode);
        Add(reference, SearchStrategy.Original);
        // The final order comes from QueryExperience.Rank, which is given a predicate that rejects
        // spellings the resolver blocks for this identity.
        var orderedQueries = QueryExperience.Rank(
            queryExperiences, scope, identity, reference, queries.ToArray(),
            value => !resolver.IsBlocked(scope, SmartProductCode.Normalize(value), identity));
        return new(scope, shape, orderedQueries) { UserInput = reference };
    }

    /// <summary>Finds one product without promoting the requested code into a different part.</summary>
    internal PartOffer? FindStockMatch(
        StockSearchPlan plan, SupplierQuery sent, string original, IReadOnlyList<PartOffer> offers)
    {
        // Offers that ProductObservation flags as conflicting are excluded from both the exact and
        // the inexact path.
        var conflicts = ProductObservation.ConflictingOffers(offers);
        var approval = resolver?.Shared.FindApproval(plan.Scope, original, plan.Product);
        var alias = resolver?.SelectSupplierAlias(plan.Scope, original);
        var learned = resolver?.Shared.SelectCompact(plan.Scope, plan.CanonicalQuery);
        // The exact offer for the sent text needs manufacturer support plus one of the following:
        // a matching approval, a stock code equal to the alias or learned compact code, spelling
        // support with the canonical query or the same prefix, or brand support when the query
        // came from a shared or learned pattern.
        var exact = SharedStockRules.FindExact(plan.Input, sent.Text, offers);
        if (exact is not null && !conflicts.Contains(exact)
            && SharedStockRules.MatchesManufacturer(exact, plan.Input.BaseCode)
            && (approval?.Matches(exact) == true || SharedStockRules.ExactStock(exact, alias ?? "")
                || SharedStockRules.ExactStock(exact, learned ?? "")
                || (SharedStockRules.SupportsSpelling(exact, plan.Input)
                    && (SharedStockRules.ExactStock(exact, plan.CanonicalQuery)
                        || StockCodeShape.Parse(exact.Reference, false)?.Prefix == plan.Input.Prefix))
                || (SharedStockRules.SupportsBrand(exact, plan.Input)
                    && sent.Key.Strategy is SearchStrategy.SharedPattern or SearchStrategy.LearnedStockPattern)))
            return exact;
        // Otherwise each non-conflicting, available offer is a candidate if it has any of these:
        // an approval, a manufacturer identity, an equivalent base code under the same prefix, an
        // exact base code with brand support, or a Verified result from Assess.
        var inexact = offers.Where(offer =>
            !conflicts.Contains(offer)
            && (approval?.Matches(offer) == true
                || SharedStockRules.HasManufacturerIdentity(offer, plan.Input)
                || (StockCodeShape.Parse(offer.Reference, false) is { } otherShape
                    && otherShape.Prefix == plan.Input.Prefix
                    && ManufacturerCodeIdentity.Equivalent(
                        plan.Input.Prefix, otherShape.BaseCode, plan.Input.BaseCode)
                    && SharedStockRules.SupportsSpelling(offer, plan.Input))
                || (SharedStockRules.ExactStock(offer, plan.Input.BaseCode)
                    && SharedStockRules.SupportsBrand(offer, plan.Input))
                || Assess(sent.Key.Integration, offer,
                    new(original, SmartProductCode.Normalize(original),
                        plan.Product, false), OfferSearchMode.PartCode, false, plan.Scope).Match == ProductMatch.Verified))
            .Where(offer => offer.CodeState == StockCodeState.Available)
            .Take(2)
            .ToArray();
        // Take(2) is enough to tell one candidate from several. Two or more candidates give null,
        // so the requested code is never promoted to a different part.
        return inexact is [var match] ? match : null;
    }

    /// <summary>
    /// When an alias exists, the offer must carry exactly that stock code. Otherwise an approval
    /// for an unambiguous query decides, and a null resolver yields false.
    /// </summary>
    internal bool MatchesSupplierAlias(string integration, CodeAnalysis query, PartOffer offer)
    {
        var alias = resolver?.SelectSupplierAlias(integration, query.Normalized);
        if (alias is not null) return SharedStockRules.ExactStock(offer, alias);
        return !query.Ambiguous
            && resolver?.Shared.FindApproval(integration, query.Normalized, query.Product)
                ?.Matches(offer) == true;
    }

    /// <summary>Finds the selected supplier's unique separator-free manufacturer match.</summary>
    internal PartOffer? FindCompactStockMatch(string integration, string scope, string reference,
        OfferSearchMode mode, IReadOnlyList<PartOffer> offers)
    {
        // Returns null without a resolver, in OEM mode, or when the reference does not parse as a
        // shape.
        if (resolver is null || mode == OfferSearchMode.Oem
            || StockCodeShape.Parse(reference, true) is not { } original) return null;
        var planned = SelectQuery(integration, reference, mode, scope);
        // The planned text must parse with an empty separator, must not come from a learned
        // pattern or an alias, and must have an exact offer. Approval plans then need the approval
        // to match that offer. Other plans need the shared compact code to equal the planned text
        // and the offer to match the manufacturer base code.
        if (StockCodeShape.Parse(planned.Text, true) is not { Separator.Length: 0 }
            || planned.Key.Strategy is SearchStrategy.LearnedStockPattern or SearchStrategy.SupplierAlias
            || SharedStockRules.FindExact(original, planned.Text, offers) is not { } match
            || planned.Key.Strategy != SearchStrategy.ProductApproval
            && (resolver.Shared.SelectCompact(scope, reference) != planned.Text
                || !SharedStockRules.MatchesManufacturer(match, original.BaseCode))
            || planned.Key.Strategy == SearchStrategy.ProductApproval
            && (resolver.Shared.FindApproval(scope, reference, Analyze(reference).Product)
                ?.Matches(match) != true))
            return null;
        return match;
    }

    internal AssessedOffer Assess(string integration, PartOffer offer, CodeAnalysis query,
        OfferSearchMode mode, bool conflictingResponse = false, string? resolverIntegration = null)
    {
        // With a resolver the brand comes from ProductObservation.ReportedBrand, otherwise from
        // the normalized offer brand. Both the code analysis and the brand comparison below use
        // it.
        var raw = resolver is null
            ? SmartProductCode.Normalize(offer.Brand)
            : ProductObservation.ReportedBrand(offer);
        var code = codes.Analyze(offer.Reference, raw);
        // First path: an approval or learned match for the query's product verifies the offer
        // directly. This path is skipped for conflicting responses, ambiguous queries or OEM mode.
        if (!conflictingResponse && !query.Ambiguous && mode != OfferSearchMode.Oem
            && query.Product is { } approvedProduct && resolver is not null
            && (resolver.Shared.FindApproval(
                   resolverIntegration ?? integration, query.Normalized, approvedProduct)
                ?.Matches(offer) == true
                || resolver.Shared.MatchesLearned(
                   resolverIntegration ?? integration, approvedProduct, offer)))
            return new(offer, ProductMatch.Verified, approvedProduct,
                AssessPrice(integration, offer));
        // Second path: the offer brand must equal the product brand exactly.
        if (!conflictingResponse && mode != OfferSearchMode.Oem && query.Product is { } product
            && raw == product.Brand)
        {
            var manufacturerCode = ProductObservation.Code(offer.Catalog?.ManufacturerCode);
            // matchesQuery holds when the offer's own code resolves to the same product or, with
            // no product resolved, its normalized code equals the product code.
            var matchesQuery = !code.Ambiguous && (code.Product == product
                || code.Product is null && code.Normalized == product.Code);
            var scopedIntegration = resolverIntegration ?? integration;
            // Without a resolver, matchesQuery decides alone. With one, the offer must be
            // available, have a non-empty code and not be blocked. A catalog manufacturer code
            // must then equal the product code; if there is none, a resolver match suffices, or
            // matchesQuery when the raw query itself resolves to this product.
            if (resolver is null ? matchesQuery
                : offer.CodeState == StockCodeState.Available
                    && ProductObservation.Code(code.Normalized).Length > 0
                    && !resolver.IsBlocked(scopedIntegration, code.Normalized, product)
                    && (manufacturerCode.Length > 0 ? manufacturerCode == product.Code
                        : (resolver.Matches(scopedIntegration, code.Normalized, product)
                        || codes.Analyze(query.Original, null).Product == product
                            && matchesQuery)))
                return new(offer, ProductMatch.Verified, product, AssessPrice(integration, offer));
        }
        // Unverified offers can still be Possible in two cases: the same normalized code as a
        // code-like query when there is no product or no brand, or, outside PartCode mode, a
        // matching OEM reference. Neither case carries a product or price basis.
        var verbatimStock = mode != OfferSearchMode.Oem && SmartProductCode.IsCode(query.Normalized)
            && query.Normalized == code.Normalized && (query.Product is null || raw.Length == 0);
        var verbatimCatalog = mode != OfferSearchMode.PartCode
            && OfferMatching.MatchesOemReference(offer.OemReference, query.Original);
        return new(offer, verbatimStock || verbatimCatalog ? ProductMatch.Possible : ProductMatch.Unverified,
            null, null);
    }
    internal CodeAnalysis Analyze(string reference)
    {
        // The resolver may refine the code analysis; without a resolver, or when it returns null,
        // the plain analysis is used.
        var analysis = codes.Analyze(reference, null);
        return resolver?.Analyze(analysis) ?? analysis;
    }

    internal SearchMeasurement Measure(
        SupplierQuery sent, CodeAnalysis query, bool completed, bool verified)
    {
        // A strategy observation is recorded only for a completed, verified search that sent the
        // untouched original text. The product is attached only when such an observation exists.
        var observation = completed && verified && sent.Key.Strategy == SearchStrategy.Original
            && sent.Text == query.Original
            ? ObserveOriginal(sent.Key.Integration, query)
            : null;
        return new(sent.Key, completed, verified, observation, observation is null ? null : query.Product);
    }

    /// <summary>
    /// Classifies how the user's own spelling relates to the product: bare code, "brand code", or a
    /// prefix rendering that reproduces it exactly. Anything else gives null.
    /// </summary>
    StrategyKey? ObserveOriginal(string integration, CodeAnalysis query)
    {
        if (query.Product is not { } product) return null;
        if (query.Original == product.Code)
            return new(integration, SearchStrategy.BaseCode);
        if (query.Original == BrandCode(product))
            return new(integration, SearchStrategy.BrandCode);
        return query.Prefix is { } prefix && query.Separator is { } separator
            && query.Original == codes.RenderPrefix(product, prefix, separator)
            ? new(integration, SearchStrategy.BrandPrefix, prefix, separator)
            : null;
    }

    internal static Dictionary<PartOffer, PriceRecommendation> Recommendations(
        IEnumerable<AssessedOffer> offers)
    {
        // Reference equality keys results by offer instance, so offers with equal values stay
        // separate entries.
        var result = new Dictionary<PartOffer, PriceRecommendation>(ReferenceEqualityComparer.Instance);
        // Evidence is every verified row with a product and price basis whose offer price is
        // either positive or zero with a discount label.
        var evidence = offers.Where(row => row is
        {
            Match: ProductMatch.Verified, Product: not null, PriceBasis: not null
        } && row.Offer is { Price: > 0 } or { Price: 0, SupplierDiscountLabel: not null });
        // Offers are compared only within a group that has the same comparable product and an
        // equal price basis.
        foreach (var group in evidence.GroupBy(row =>
            (OfferPricing.ComparableProduct(row.Product!), row.PriceBasis!)))
            OfferPricing.AddRecommendations(result,
                group.Select(row => new PricedOffer(row.Offer, row.Offer.Price!.Value)),
                group.Key.Item2);
        return result;
    }
    /// <summary>Verifies that a supplier price has the same currency and unit basis as native offers.</summary>
    internal PriceBasis? AssessPrice(string integration, PartOffer offer)
    {
        // Requires a positive price, a known VAT flag and a retained price profile for the
        // integration.
        if (offer.Price is not > 0m || offer.PriceIncludesVat is not { } includesVat
            || !priceProfiles.TryGetValue(integration, out var profile)) return null;
        var currency = SmartProductCode.Normalize(offer.QuoteCurrency);
        // An empty quote currency falls back to the profile's local currency only when the offer
        // says it uses the local price.
        if (currency.Length == 0 && offer.QuoteUsesLocalPrice)
            currency = SmartProductCode.Normalize(profile.LocalCurrency);
        // Lira spellings are mapped to the ISO code. Anything that is not three uppercase ASCII
        // letters afterwards yields no price basis.
        if (currency is "TL" or "₺") currency = "TRY";
        if (currency.Length != 3 || !currency.All(char.IsAsciiLetterUpper)) return null;
        return new(currency, SmartProductCode.Normalize(profile.Unit),
            profile.Quantity, includesVat);
    }
    static string BrandCode(ProductIdentity product) => product.Brand + " " + product.Code;
    /// <summary>
    /// A spelling counts only if it looks like a code and analyzes unambiguously to no product or
    /// to this same product, so it cannot redirect the search to another part.
    /// </summary>
    string? SafeSpelling(ProductIdentity product, string value)
    {
        var analysis = codes.Analyze(value, null);
        return SmartProductCode.IsCode(value) && !analysis.Ambiguous
            && (analysis.Product is null || analysis.Product == product)
            ? value : null;
    }
    /// <summary>
    /// BrandPrefix keys carry the normalized prefix and separator, so different prefix renderings
    /// are distinct strategies. The constructor compares candidate keys against this form.
    /// </summary>
    static StrategyKey KeyForProfile(string integration, SupplierSearchProfile profile)
        => profile.Strategy == SearchStrategy.BrandPrefix
            ? new(integration, profile.Strategy,
                SmartProductCode.Normalize(profile.Prefix), profile.Separator)
            : new(integration, profile.Strategy);
    /// <summary>
    /// Keeps eligible values whose portal yields an integration key, and drops every key shared by
    /// two or more of them rather than choosing one. Example: two eligible profiles for the same
    /// portal leave that integration with no profile.
    /// </summary>
    static Dictionary<string, T> UniqueProfiles<T>(
        IEnumerable<T> values, Func<T, string> portal, Func<T, bool> eligible)
        => values.Where(eligible).Select(value => (Key: IntegrationKey(portal(value)), Value: value))
            .Where(item => item.Key is not null)
            .GroupBy(item => item.Key!, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().Value, StringComparer.Ordinal);
    /// <summary>
    /// The key is the uppercase hex SHA-256 of the UTF-8 search integration address, so portals
    /// with the same address share a key. Portals that cannot be parsed give null.
    /// </summary>
    internal static string? IntegrationKey(string portal)
        => SupplierAccount.TryPortalUri(portal, out var uri)
            ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(
                    new B2bPortalAddress(uri).SearchIntegrationAddress)))
            : null;
}
