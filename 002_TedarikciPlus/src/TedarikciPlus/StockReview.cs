/*
 * Decides which supplier offers become stock-code suggestions, grades them for administrator
 * review and gathers approvals. ForOffer gates an offer against the parsed input and builds a key
 * through Create, which normalizes the query, stock code and catalog id so that keys compare by
 * value. A key later rates an offer through EvaluateConfidence, a chain of checks whose first
 * failure supplies the reason text. BulkApprovals turns high-confidence suggestions into
 * approvals, and the remaining records shape approvals for listing.
 */
using System.Text.Json;

namespace TedarikciPlus;

/// <summary>Reference fields that identify the product observed in a stock sheet.</summary>
internal sealed record StockSuggestionKey(
    string Integration,
    string Query,
    string StockCode,
    string Brand,
    string CatalogId)
{
    internal static StockSuggestionKey? ForOffer(
        string integration,
        StockCodeShape input,
        PartOffer offer,
        bool conflicting)
    {
        // The query joins prefix and base code with a space; Create stores it normalized.
        var query = input.Prefix + " " + input.BaseCode;
        // Returns null when the offer is conflicting or its code state is not Available. It also
        // returns null when neither the spelling nor the reported brand, backed by a close
        // manufacturer code that splits under the prefix, supports it, or when ExactStock holds.
        // The last case is a reference that neither splits to the input base under its prefix nor
        // lies one slip away, directly or after parsing.
        if (conflicting
            || offer.CodeState != StockCodeState.Available
            || (!SharedStockRules.SupportsSpelling(offer, input)
                && (!SharedStockRules.SupportsReportedBrand(offer, input)
                    || !CloseCode(input.BaseCode, ProductObservation.Code(offer.Catalog?.ManufacturerCode))
                    || StockCodeShape.ForBase(
                        offer.Reference,
                        ProductObservation.Code(offer.Catalog?.ManufacturerCode),
                        input.Prefix)
                        is null))
            || SharedStockRules.ExactStock(offer, query)
            || (StockCodeShape.ForBase(offer.Reference, input.BaseCode, input.Prefix) is null
                && !CloseCode(input.BaseCode, offer.Reference)
                && (StockCodeShape.Parse(offer.Reference, false, input.Prefix)
                    is not { } candidate
                || !CloseCode(input.BaseCode, candidate.BaseCode)))) return null;

        return Create(integration, query, offer);
    }

    /// <summary>True only for the human slip: same letters, one code gap.</summary>
    internal static bool CloseCode(string expected, string candidate)
    {
        // Codes under six characters, lengths differing by more than one, or differing leading
        // letter runs are rejected before any edit is counted.
        expected = SmartProductCode.Normalize(expected);
        candidate = SmartProductCode.Normalize(candidate);
        if (Math.Min(expected.Length, candidate.Length) < 6
            || Math.Abs(expected.Length - candidate.Length) > 1
            || !expected.TakeWhile(char.IsLetter).SequenceEqual(candidate.TakeWhile(char.IsLetter))) return false;
        var n = 0;
        var c = 0;
        var edits = 0;
        // On a mismatch the longer code skips a character, or both do when lengths are equal,
        // counting one edit. "ABC12345" against "ABC1245" mismatches at 3 versus 4, skips the 3,
        // then matches to the end: one edit.
        while (n < expected.Length && c < candidate.Length)
        {
            if (expected[n] == candidate[c])
            {
                n++; c++;
                continue;
            }
            if (++edits > 1) return false;
            if (expected.Length >= candidate.Length) n++;
            if (candidate.Length >= expected.Length) c++;
        }
        // Leftover characters count as edits too: "ABC1234" against "ABC12345" ends with zero
        // edits and one leftover, still true.
        return edits + expected.Length - n + candidate.Length - c <= 1;
    }

    /// <summary>True when the brand, the manufacturer code or a shared OEM number confirms the match.</summary>
    internal bool IsHighConfidence(
        PartOffer offer,
        IReadOnlySet<string>? referenceOems = null) =>
        EvaluateConfidence(offer, referenceOems).HighConfidence;

    /// <summary>Short administrator-facing explanation for the confidence signal.</summary>
    internal string ConfidenceReason(
        PartOffer offer,
        IReadOnlySet<string>? referenceOems = null) =>
        EvaluateConfidence(offer, referenceOems).Reason;

    /// <summary>
    /// Checks run in order and the first failing one returns its reason. The stored query is parsed
    /// with the key's brand as prefix.
    /// </summary>
    private (bool HighConfidence, string Reason) EvaluateConfidence(
        PartOffer offer,
        IReadOnlySet<string>? referenceOems)
    {
        if (offer.CodeState != StockCodeState.Available)
            return (false, "Toptancı stok kodu doğrulanamadı.");

        var requested = StockCodeShape.Parse(Query, false, Brand);
        if (requested is null)
            return (false, "Aranan ürünün marka ve kodu ayrıştırılamadı.");

        if (!SharedStockRules.MatchesManufacturer(offer, requested.BaseCode))
            return (false, "Bildirilen üretici kodu aranan kodla uyuşmuyor.");

        if (!SharedStockRules.SupportsReportedBrand(offer, requested))
            return (false, "Bildirilen marka aranan markayla uyuşmuyor.");

        var actual = StockCodeShape.ForBase(offer.Reference, requested.BaseCode, requested.Prefix);
        if (actual is null)
            return (false, "Ön ek ayrıldığında ürün kodu birebir eşleşmiyor.");

        // OEM keys from the offer and its catalog are pooled with ordinal comparison; a common OEM
        // counts only when reference OEMs were supplied.
        var offerOems = OfferMatching.OemKeys(offer.OemReference)
            .Concat(OfferMatching.OemKeys(offer.Catalog?.OemCodes))
            .ToHashSet(StringComparer.Ordinal);
        var commonOem = referenceOems is { Count: > 0 } && offerOems.Overlaps(referenceOems);

        // Any one of the three signals below gives high confidence; brand support is tried first,
        // so it supplies the reason when several hold.
        if (SharedStockRules.SupportsBrand(offer, requested))
            return (true, "Marka ve ön ekten ayrılan ürün kodu aynı. Yönetici onayı bekleniyor.");

        if (ManufacturerCodeIdentity.Equivalent(
            requested.Prefix,
            ProductObservation.Code(offer.Catalog?.ManufacturerCode),
            requested.BaseCode))
            return (true, "Üretici kodu ve toptancı kodunun ürün bölümü aynı. Yönetici onayı bekleniyor.");

        if (commonOem)
            return (true, "Ürün kodu aynı ve doğrulanmış sonuçla ortak OEM var. Yönetici onayı bekleniyor.");

        // The wording separates "both OEM sets present but disjoint" from "one of them empty".
        return (false, referenceOems is { Count: > 0 } && offerOems.Count > 0
            ? "Ürün kodu aynı; marka/üretici kodu eksik ve ortak OEM bulunamadı."
            : "Ürün kodu aynı; yüksek güven için marka, üretici kodu veya ortak OEM bilgisi eksik.");
    }

    /// <summary>
    /// Two offers for one query pointing to different stock codes leave a group of two, so neither
    /// is approved. Two offers yielding identical approvals collapse into one and pass.
    /// </summary>
    internal static SharedProductApproval[] BulkApprovals(IEnumerable<PartOffer> offers) =>
        // Only queries left with a single distinct approval are approved in bulk.
        offers.Where(static offer => offer.IsHighConfidenceSuggestion)
            .Select(static offer => offer.StockSuggestion is { } key
                ? SharedProductApproval.FromSuggestion(key)
                : null)
            .OfType<SharedProductApproval>()
            .DistinctBy(static item => (item.Integration, item.Query, item.StockCode, item.PortalBrand, item.CatalogId))
            .GroupBy(static item => (item.Integration, item.Query))
            .Where(static group => group.Count() == 1)
            .Select(static group => group.Single())
            .ToArray();

    /// <summary>
    /// Normalized fields make keys from equally normalizing inputs equal under record equality,
    /// which the rejection list's hash set depends on.
    /// </summary>
    internal static StockSuggestionKey Create(string integration, string query, PartOffer offer) => new(
        integration,
        SmartProductCode.Normalize(query),
        SmartProductCode.Normalize(offer.Reference),
        ProductObservation.ReportedBrand(offer),
        SmartProductCode.Normalize(offer.Catalog?.ProductId));
}

/// <summary>Stock code reported for a query, with how often it was reported.</summary>
internal sealed record StockReviewItem(string Integration, string Query, string StockCode, long Reports);

// One approved match in the approvals list. A stale one no longer reads as a code of its brand.
internal sealed record StockApprovalItem(string Label, StockApprovalItem.Entry Approval)
{
    internal sealed record Entry(SharedProductApproval Value, string Label, bool Stale);

    internal static StockApprovalItem FromRecord(SharedProductApproval approval)
    {
        // The brand suffix is appended only when non-empty; Stale is set when the query no longer
        // parses with that brand as prefix.
        var label = $"{approval.Query} → {approval.StockCode}" + (approval.PortalBrand.Length > 0 ? $" · {approval.PortalBrand}" : "");
        return new(label, new(approval, label, StockCodeShape.Parse(approval.Query, false, approval.PortalBrand) is null));
    }
}

// The approved matches of one integration; HasErrors when the shared knowledge couldn't be read lately.
internal sealed class ProductApprovalRecords(IReadOnlyList<SharedProductApproval> items, bool hasErrors) : IEnumerable<SharedProductApproval>
{
    internal bool HasErrors => hasErrors;
    /// <summary>
    /// Enumeration yields the wrapped list in its order; the error flag hides nothing.
    /// </summary>
    public IEnumerator<SharedProductApproval> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
