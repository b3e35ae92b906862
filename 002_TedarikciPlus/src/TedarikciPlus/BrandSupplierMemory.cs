/*
 * Learns which supplier carries a brand from completed searches and suggests sending brand-led
 * queries to that one supplier. Observe turns stocked, non-conflicting offers into
 * brand/supplier/product/day rows, keeps them in a set and saves them as JSON when something new
 * appears. FindRoute reads the leading brand token of a query. Fixed exclusive rules win outright;
 * otherwise a learned route needs recent evidence that is consistent. BrandSupplierRoute then
 * tells callers which accounts to use and whether an outcome actually found the brand in stock.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TedarikciPlus;

/// <summary>
/// Exclusive is true only for routes built from the fixed rule table; learned routes carry false.
/// </summary>
internal sealed record BrandSupplierRoute(string Brand, string SupplierKey, bool Exclusive)
{
    internal bool Matches(SupplierAccount account) => SupplierRuleFiles.SupplierKey(account) == SupplierKey;
    internal bool Skips(SupplierAccount account) => !Matches(account);

    /// <summary>
    /// This is true only for a completed result holding an available, non-conflicting offer whose
    /// reported brand equals Brand. For coded queries, the offer must also be the stock match or
    /// have a copyable code matching the reference.
    /// </summary>
    internal bool HasStockedMatch(SupplierSearch.Outcome outcome, string reference)
    {
        if (!outcome.Result.Completed) return false;
        HashSet<PartOffer> conflicts = ProductObservation.ConflictingOffers(outcome.Result.Offers);
        // A query with no digits, such as "KRAFTVOLL", counts as a name search, so any stocked
        // offer of the brand qualifies.
        bool nameSearch = !reference.Any(char.IsDigit);
        return outcome.Result.Offers.Any(offer =>
            !conflicts.Contains(offer)
            && offer.Availability == StockAvailability.Available
            && ProductObservation.ReportedBrand(offer) == Brand
            && (nameSearch || ReferenceEquals(offer, outcome.Stock?.Match)
                || (offer.HasCopyableStockCode && OfferMatching.MatchesPartReference(offer.Reference, Brand, reference))));
    }
}

internal sealed class BrandSupplierMemory
{
    internal sealed record Observation(string Brand, string Supplier, string Product, DateOnly Day);
    /// <summary>
    /// This caps the rows kept; Recent keeps the newest ones and drops the oldest first.
    /// </summary>
    private const int MaxObservations = 8000;
    /// <summary>
    /// Brands in this table are always routed to their listed supplier and are never learned from
    /// observations.
    /// </summary>
    private static readonly Dictionary<string, string> ExclusiveRules = new(StringComparer.Ordinal)
    {
        ["KRAFTVOLL"] = "dinamik",
        ["MGA"] = "martas"
    };

    private readonly string path;
    private readonly TimeProvider clock;
    /// <summary>
    /// Each prune in Observe replaces this set with a new one rather than editing it in place.
    /// </summary>
    private HashSet<Observation> observations;

    internal BrandSupplierMemory(string directory, TimeProvider? clock = null)
    {
        path = Path.Combine(directory, "brand-supplier-memory.json");
        this.clock = clock ?? TimeProvider.System;
        // A missing result or a read error that is not a JSON problem leaves the memory empty.
        // Loaded rows pass through Recent, so stale or malformed rows are discarded at startup.
        try { observations = Recent(SupplierRuleFiles.Read<Observation[]>(path) ?? Array.Empty<Observation>()).ToHashSet(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { Trace.TraceWarning("Brand supplier memory read: {0}", exception.GetType().Name); observations = new(); }
    }

    private DateOnly Today => DateOnly.FromDateTime(clock.GetLocalNow().DateTime);

    internal BrandSupplierRoute? FindRoute(string reference, OfferSearchMode mode)
    {
        // OEM searches are never routed.
        if (mode == OfferSearchMode.Oem) return null;
        string query = SmartProductCode.Normalize(reference);
        if (query.Length is 0 or > 128) return null;
        ILookup<string, Observation> recent = Recent(observations).ToLookup(row => row.Brand);
        string[] brands = ExclusiveRules.Keys.Concat(recent.Select(group => group.Key)).ToArray();
        // Exclusive brands are checked first; otherwise the longest learned brand that forms a
        // whole leading token wins. For example, "MGA 1234" gives prefix MGA and the route (MGA,
        // martas, exclusive), while "MGA1234" matches nothing because no boundary follows MGA.
        string? prefix = ExclusiveRules.Keys.FirstOrDefault(brand => StartsWithBrand(query, brand))
            ?? brands.Where(brand => StartsWithBrand(query, brand)).MaxBy(brand => brand.Length);
        // A second known brand appearing as a whole token later in the query makes the target
        // ambiguous, so no route is given.
        if (prefix is null || IsMultiBrandQuery(query, prefix, brands)) return null;
        if (ExclusiveRules.TryGetValue(prefix, out string? supplier)) return new(prefix, supplier, true);
        Observation[] rows = recent[prefix].ToArray();
        // A learned route requires exactly one supplier, at least three distinct products and at
        // least two distinct days. Anything weaker returns null.
        return rows.Select(row => row.Supplier).Distinct().Count() != 1
            || rows.Select(row => row.Product).Distinct().Take(3).Count() != 3
            || rows.Select(row => row.Day).Distinct().Take(2).Count() != 2
            ? null
            : new(prefix, rows[0].Supplier, false);
    }

    /// <summary>
    /// The brand must be followed by the end of the query or a separator, so "ABC" does not match
    /// "ABCD 1".
    /// </summary>
    private static bool StartsWithBrand(string query, string brand) =>
        query.StartsWith(brand, StringComparison.Ordinal) && (query.Length == brand.Length || IsBoundary(query[brand.Length]));

    private static bool IsMultiBrandQuery(string query, string first, IEnumerable<string> brands)
    {
        // Only text after the leading brand is searched. Every occurrence is checked, because an
        // early hit may sit inside a longer token while a later one stands alone.
        string rest = query[first.Length..];
        foreach (string brand in brands.Where(brand => brand != first))
        {
            int index = rest.IndexOf(brand, StringComparison.Ordinal);
            while (index >= 0)
            {
                int end = index + brand.Length;
                if ((index == 0 || IsBoundary(rest[index - 1])) && (end == rest.Length || IsBoundary(rest[end]))) return true;
                index = rest.IndexOf(brand, index + brand.Length, StringComparison.Ordinal);
            }
        }
        return false;
    }

    private static bool IsBoundary(char character) => character is ' ' or '-' or '_' or '/' or '.' or '+' or ':' or '&' or ',';

    internal void Observe(SupplierSearch.Outcome outcome)
    {
        // Incomplete or empty results teach nothing.
        if (!outcome.Result.Completed || outcome.Result.Offers.Count == 0) return;
        string supplier = SupplierRuleFiles.SupplierKey(outcome.Account);
        DateOnly day = Today;
        HashSet<PartOffer> conflicts = ProductObservation.ConflictingOffers(outcome.Result.Offers);
        bool changed = false;
        foreach (PartOffer offer in outcome.Result.Offers.Where(offer => offer.HasCopyableStockCode && !conflicts.Contains(offer)))
        {
            string brand = ProductObservation.ReportedBrand(offer);
            // Brands with no letters and exclusive brands are not recorded.
            if (brand.Length == 0 || !brand.Any(char.IsLetter) || ExclusiveRules.ContainsKey(brand)) continue;
            string product = ProductObservation.Code(offer.Catalog?.ManufacturerCode);
            // If the catalogue has no manufacturer code, the code falls back to the offer
            // reference with the brand stripped off.
            if (product.Length == 0) product = ProductObservation.Code(OfferMatching.PartCodeWithoutBrand(offer.Reference, brand));
            if (product.Length == 0) continue;
            // Set semantics mean repeat sightings on the same day add nothing, so only distinct
            // days and products build evidence.
            changed |= observations.Add(new(brand, supplier, product, day));
        }
        if (!changed) return;
        // The set is pruned and saved only when a row was added. A failed save is logged, and the
        // in-memory rows are still used.
        observations = Recent(observations).ToHashSet();
        try { SupplierRuleFiles.Save(path, observations); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Trace.TraceWarning("Brand supplier memory save: {0}", exception.GetType().Name); }
    }

    private IEnumerable<Observation> Recent(IEnumerable<Observation> rows)
    {
        DateOnly today = Today;
        DateOnly minimum = today.AddDays(-90);
        // Rows with empty fields, rows older than 90 days and rows dated after today are dropped;
        // the rest are sorted newest first before the cap applies.
        return rows.Where(row => row is { Brand.Length: > 0, Supplier.Length: > 0, Product.Length: > 0 } && row.Day >= minimum && row.Day <= today)
            .OrderByDescending(row => row.Day).Take(MaxObservations);
    }
}
