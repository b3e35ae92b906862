/*
 * Polls a WebView2 portal page after a search until a new, settled result appears, and decides
 * whether result rows match a sought product code. WaitForResultsAsync reads the page repeatedly.
 * IsNewResult rejects reads that still equal the pre-search snapshot or lack the sample. A read is
 * returned only when the next read agrees with it on document, revision, columns, DOM rows,
 * emptiness and visible rows. Sample matching compares normalized codes and falls back to their
 * letters and digits only.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static partial class LearnedPortalSearch
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The only exit is a return or the cancellation that Task.Delay throws. A read counts as null
    /// when the route cannot be resolved or differs from expectedResultRoute.
    /// </summary>
    internal static async Task<Snapshot> WaitForResultsAsync(CoreWebView2 browser, B2bPortalAddress address,
        Snapshot before, PortalSearchLayout layout, string? expectedResultRoute,
        CancellationToken cancellation, string? sample = null, bool requireSampleMatch = true)
    {
        Snapshot? first = null;
        while (true)
        {
            // The first poll waits 100 ms and the confirming poll waits 140 ms.
            await Task.Delay(first == null ? 100 : 140, cancellation);
            var currentRoute = PortalSearchProfiles.Route(address, browser.Source, true);
            var current = currentRoute == null || expectedResultRoute is not null && currentRoute != expectedResultRoute
                ? null : await ReadAsync(browser, address, currentRoute, cancellation, layout, null, true, false, sample);
            // Any read that is not a new result discards the candidate, so two consecutive equal
            // new reads are needed.
            if (!IsNewResult(before, current, sample, requireSampleMatch)) { first = null; continue; }
            if (first != null && current.Document == first.Document && current.Revision == first.Revision &&
                current.Columns == first.Columns && SameDomRows(current.DomRows, first.DomRows) && current.Empty == first.Empty && SameVisibleRows(current.Rows, first.Rows))
                return current;
            first = current;
        }
    }

    /// <summary>
    /// A new result needs found columns, an empty flag or at least one row, and the sample when one
    /// is required. It must also differ from before in some way. Only the first before.RowLimit
    /// rows of current are compared. With the default of 250, rows appended past the 250th alone do
    /// not count as a change.
    /// </summary>
    internal static bool IsNewResult(Snapshot before, [NotNullWhen(true)] Snapshot? current,
        string? sample = null, bool requireSampleMatch = true) =>
        current is { Columns: not null } &&
        (current.Empty || current.Rows.Length != 0) &&
        (!requireSampleMatch || sample is null || ContainsSample(current, sample)) &&
        (before.Document != current.Document || before.Revision != current.Revision ||
         !SameVisibleRows(before.Rows, current.Rows.Take(before.RowLimit)) || before.Empty != current.Empty);

    /// <summary>
    /// Row order matters, and catalog, image and sale-quantity fields are ignored.
    /// </summary>
    private static bool SameVisibleRows(IEnumerable<Row> first, IEnumerable<Row> second) =>
        first.Select(row => (row.Code, row.Price, row.Stock, row.Description, row.Brand, row.Oem))
            .SequenceEqual(second.Select(row => (row.Code, row.Price, row.Stock, row.Description, row.Brand, row.Oem)));

    // The worker table is richer than the visible columns, and its text content is not enough to
    // identify a refreshed result. Compare the local warehouse DOM wholesale so the portal's
    // final list refresh cannot be mistaken for the stale page that existed immediately after the
    // click.
    private static bool SameDomRows(PortalDomRows? first, PortalDomRows? second) =>
        first is not null && second is not null
            ? first with { Warehouses = null } == second with { Warehouses = null } &&
              (first.Warehouses ?? []).SequenceEqual(second.Warehouses ?? [])
            : first == second;

    /// <summary>
    /// A sample shorter than three characters after normalization never matches.
    /// </summary>
    internal static bool ContainsSample(Snapshot result, string sample)
    {
        var code = SmartProductCode.Normalize(sample);
        return code.Length >= 3 && result.Rows.Any(row => MatchesSample(row, code));
    }

    internal static bool MatchesSample(Row row, string normalized) => MatchesSample(row.Code, row.Oem, normalized, row.Brand);

    /// <summary>
    /// For example, if the sample normalizes to "AB-123", compact is "AB123". A visible "AB 123"
    /// lacks "AB-123", but if normalization keeps its letters and digits, its compact form "AB123"
    /// contains it, so it matches.
    /// </summary>
    internal static bool MatchesSample(string? code, string? oem, string normalized, string? brand = null)
    {
        normalized = SmartProductCode.Normalize(normalized);
        var compact = new string(normalized.Where(char.IsLetterOrDigit).ToArray());
        if (compact.Length < 3) return false;
        // Removing the brand changed the sample, so the sample includes the brand. Matching is
        // then left entirely to the OfferMatching part and OEM reference checks.
        if (!string.IsNullOrWhiteSpace(brand) && OfferMatching.PartCodeWithoutBrand(normalized, brand) != normalized)
            return code is not null && OfferMatching.MatchesPartReference(code, brand, normalized) ||
                   OfferMatching.MatchesOemReference(oem, normalized);
        bool Matches(string? value)
        {
            var visible = SmartProductCode.Normalize(value);
            if (visible.Contains(normalized, StringComparison.Ordinal)) return true;
            // The compact fallback needs at least four characters, so three-character samples must
            // match as a direct substring.
            return compact.Length >= 4 && new string(visible.Where(char.IsLetterOrDigit).ToArray()).Contains(compact, StringComparison.Ordinal);
        }
        return Matches(code) || Matches(oem);
    }

    internal sealed record Controls(PortalSearchField Field, PortalSearchField Command,
        bool UseEnter = false, bool AutoSearch = false);
    /// <summary>
    /// Row values are kept as the strings read from the page, so price and stock are compared
    /// textually.
    /// </summary>
    internal sealed record Row(string Code, string Price, string Stock, string Description, string Brand, string Oem,
        CatalogFields? Catalog = null, string? ImageUrl = null, string? SaleMinimum = null, string? SaleMultiple = null,
        PortalSaleQuantity? SaleQuantity = null);
    internal sealed record Columns(string? Code, string? Price, string? Stock, string? Description, string? Brand, string? Oem, string? Warehouses = null);
    internal sealed partial record Snapshot(Controls Controls, Columns Columns, Row[] Rows, bool Empty, double Document, int Revision,
        bool Submitted, string Route, int RowLimit = 250, PortalDomRows? DomRows = null, string? ReplayStatus = null);
}
