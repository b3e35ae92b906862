/*
 * Records here hold learned supplier-search knowledge, and QueryExperience.Rank uses past query
 * outcomes to reorder a supplier's candidate queries. Rank puts the best matching past query first
 * as a SuccessfulQuery. If no past query qualifies, it may move a BaseCode candidate first when
 * the brand's history shows a consistent canonical-code pattern. Either way, entries whose
 * normalized text repeats are dropped and the first occurrence is kept.
 */
namespace TedarikciPlus;

internal sealed record SearchQueryAttempt(
    string Query,
    bool Completed,
    bool VerifiedHit)
{
    /// <summary>
    /// Each new instance gets a fresh Guid, and a with-copy keeps the same Id.
    /// </summary>
    internal Guid Id { get; init; } = Guid.NewGuid();
}

internal sealed record QueryExperience(
    string Scope,
    ProductIdentity Product,
    string UserInput,
    string Query,
    int VerifiedHits,
    int WithoutVerifiedHit,
    DateTimeOffset Updated)
{
    /// <summary>
    /// The candidates come back unchanged when the array is empty or when neither rule below
    /// applies.
    /// </summary>
    internal static SupplierQuery[] Rank(
        IReadOnlyList<QueryExperience> history,
        string scope,
        ProductIdentity product,
        string userInput,
        SupplierQuery[] candidates,
        Func<string, bool>? allowed = null)
    {
        var now = DateTimeOffset.UtcNow;
        var input = SmartProductCode.Normalize(userInput);
        if (candidates.Length == 0)
        {
            return candidates;
        }

        // A record qualifies if its query is 1 to 128 characters long, it has more verified hits
        // than misses, it is under 30 days old and at most 5 minutes in the future. Ranking
        // favours an exact match on normalized input, then net hits, then recency: hits 5 and
        // misses 2 (net 3) beats hits 2 and misses 0 (net 2).
        var chosen = history
            .Where(h => h is not null
                && h.Product is { Brand: not null, Code: not null }
                && h.Query is not null
                && h.UserInput is not null
                && h.Scope == scope
                && h.Product.Brand == product.Brand
                && ManufacturerCodeIdentity.Equivalent(product.Brand, h.Product.Code, product.Code)
                && h.Query.Length is > 0 and <= 128
                && h.VerifiedHits > 0
                && h.WithoutVerifiedHit < h.VerifiedHits
                && h.Updated <= now.AddMinutes(5)
                && now - h.Updated < TimeSpan.FromDays(30)
                && (allowed?.Invoke(h.Query) ?? true))
            .ToArray()
            .OrderByDescending(h => h.UserInput == input)
            .ThenByDescending(h => h.VerifiedHits - h.WithoutVerifiedHit)
            .ThenByDescending(h => h.Updated)
            .FirstOrDefault();

        if (chosen is null)
        {
            // Fallback history is the records whose normalized query equals the product's
            // canonical code, with no hit threshold.
            var canonicalHistory = history
                .Where(h => h is not null
                    && h.Product is { Brand: not null, Code: not null }
                    && h.Query is not null
                    && h.Scope == scope
                    && h.Product.Brand == product.Brand
                    && h.Updated <= now.AddMinutes(5)
                    && now - h.Updated < TimeSpan.FromDays(30)
                    && SmartProductCode.Normalize(h.Query) == ManufacturerCodeIdentity.Canonical(
                        h.Product.Brand, h.Product.Code))
                .ToArray();
            var independentCanonicalCodes = canonicalHistory
                .Where(h => h.VerifiedHits > 0)
                .Select(h => ManufacturerCodeIdentity.Canonical(
                    h.Product.Brand, h.Product.Code))
                .Distinct(StringComparer.Ordinal)
                .Count();
            var baseCodeCandidate = candidates.FirstOrDefault(q =>
                q.Key.Strategy == SearchStrategy.BaseCode
                && (allowed?.Invoke(q.Text) ?? true));
            // For example, three distinct canonical codes each found with no recorded miss promote
            // the BaseCode candidate. A single miss anywhere blocks it.
            if (independentCanonicalCodes >= 3
                && canonicalHistory.All(h => h.WithoutVerifiedHit == 0)
                && baseCodeCandidate is not null)
            {
                return new[] { baseCodeCandidate }.Concat(candidates)
                    .DistinctBy(q => SmartProductCode.Normalize(q.Text))
                    .ToArray();
            }
            return candidates;
        }
        // Candidates is non-empty here, so index 0 is safe.
        var integration = candidates[0].Key.Integration;
        var learned = new SupplierQuery(
            chosen.Query,
            new StrategyKey(integration, SearchStrategy.SuccessfulQuery));
        // DistinctBy keeps the first entry, so a candidate with the same normalized text as the
        // learned query is dropped.
        return new[] { learned }.Concat(candidates)
            .DistinctBy(q => SmartProductCode.Normalize(q.Text))
            .ToArray();
    }
}

internal sealed record LearnedProduct(
    string Integration,
    ProductIdentity Product,
    string Code,
    string Status,
    string? RawCode = null);

internal sealed record LearnedPattern(
    string Integration,
    string Brand,
    string Prefix,
    string Separator,
    string Status,
    string? RawStem = null);

/// <summary>
/// Links a supplier code to a brand and manufacturer code within one integration.
/// </summary>
internal sealed record SupplierCodeClaim(
    string Integration,
    string SupplierCode,
    string Brand,
    string ManufacturerCode);
