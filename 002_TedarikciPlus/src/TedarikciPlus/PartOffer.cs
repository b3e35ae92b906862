using System.Globalization;
using static TedarikciPlus.RequestPortal;

namespace TedarikciPlus;

/// <summary>
/// One supplier's offer for the requested part, as shown in the results grid.
/// </summary>
public sealed partial record PartOffer(
    string Supplier,
    string Brand,
    string Description,
    string Reference,
    decimal? Price,
    string Stock,
    string LeadTime,
    string? PortalPrice = null,
    string? OemReference = null)
{
    // Display prices follow Turkish convention regardless of the host
    // machine's culture.
    private static readonly CultureInfo Turkish =
        CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>The price as the supplier's system returned it, or else the
    /// numeric price in Turkish format.</summary>
    public string FormattedPrice =>
        PortalPrice ?? (Price?.ToString("N2", Turkish) + " ₺");

    /// <summary>True when the result carries a value safe to copy.</summary>
    public bool HasCopyableStockCode =>
        CodeState == StockCodeState.Available &&
        !string.IsNullOrWhiteSpace(Reference);

    /// <summary>
    /// The exact, canonical display value rather than an ambiguous sentinel.
    /// </summary>
    public string StockCodeDisplay => CodeState switch
    {
        StockCodeState.Missing => "Stok kodu bildirilmedi",
        StockCodeState.Unreadable => "Stok kodu okunamadı",
        StockCodeState.Conflicting => "Stok kodu alanları farklı",
        StockCodeState.Unverified => "Stok kodu doğrulanamadı",
        _ => Reference
    };

    /// <summary>
    /// Only Available together with a non-blank Reference makes the code copyable. Missing,
    /// Unreadable, Conflicting and Unverified each display a fixed Turkish message instead of
    /// Reference. Any other state, Available included, displays Reference as it is, even when it
    /// cannot be copied.
    /// </summary>
    internal StockCodeState CodeState { get; init; }

    /// <summary>
    /// Structured OEM/supplier/brand identity fields. They influence
    /// acceptance, ranking, and status, but are never display text.
    /// </summary>
    internal CatalogFields Catalog { get; init; }

    internal PortalSaleQuantity SaleQuantity { get; init; }

    /// <summary>
    /// This is the portal product this row was requested for. It is kept apart from MatchedProduct,
    /// which holds the server-provided identity of the row itself.
    /// </summary>
    internal RequestPortal.Product RequestProduct { get; init; }

    /// <summary>
    /// How the row connected to the request. Empty for an exact, manufacturer,
    /// or equivalent; a synonym means an approved manual search-term mapping;
    /// and "Alternatif" identifies supplier-sourced alternative replacements.
    /// A stock suggestion is independent of this accepted-result label.
    /// </summary>
    public string MatchLabel { get; init; }

    /// <summary>
    /// This is true for every portal-proposed key, including one that matches the original search.
    /// IsStockSuggestion is the narrower test, which excludes keys where
    /// StockSuggestionMatchesSearch is set.
    /// </summary>
    public bool HasStockSuggestion => StockSuggestion is not null;

    /// <summary>
    /// True only for a portal-proposed key that is distinct from the original
    /// request. Exact/equivalent rows and approved synonym rows are original
    /// results, even when a backup code also exists in a different warehouse.
    /// </summary>
    public bool IsStockSuggestion =>
        HasStockSuggestion && !StockSuggestionMatchesSearch;

    /// <summary>
    /// True for a portal-proposed key that reports the same original request.
    /// It remains a stock suggestion because it carries a backup code.
    /// </summary>
    internal bool StockSuggestionMatchesSearch { get; init; }

    /// <summary>
    /// Row-derived confidence proven independently of query and list order.
    /// </summary>
    internal bool? StockSuggestionHighConfidence { get; init; }

    /// <summary>
    /// Prefer the evidence captured with the grid row. The string method
    /// remains as a defensive fallback and is equivalent only for rows whose
    /// metadata has not been supplemented with row-only identity fields.
    /// </summary>
    public bool IsHighConfidenceSuggestion =>
        HasStockSuggestion &&
        (StockSuggestionHighConfidence ??
         StockSuggestion!.IsHighConfidence(this));

    /// <summary>
    /// Any row without a stock suggestion also reads "Düşük Güven", because
    /// IsHighConfidenceSuggestion is false whenever HasStockSuggestion is false. Check
    /// HasStockSuggestion before showing this label.
    /// </summary>
    public string StockSuggestionConfidence =>
        IsHighConfidenceSuggestion ? "Yüksek Güven" : "Düşük Güven";

    /// <summary>
    /// Machine-readable derivation detail is kept in HTML/developer logs, not
    /// the customer-facing status label.
    /// </summary>
    public string StockSuggestionReason { get; init; }

    /// <summary>
    /// Null means the row has no stock suggestion. IsHighConfidenceSuggestion dereferences this
    /// with "!" only after HasStockSuggestion has confirmed it is set. It falls back to this key's
    /// IsHighConfidence check only when StockSuggestionHighConfidence is null.
    /// </summary>
    internal StockSuggestionKey? StockSuggestion { get; init; }

    /// <summary>
    /// Approved stock-suggestion term, not the portal row's own reference.
    /// Missing product identity means this can never launch the catalog.
    /// </summary>
    internal string? ApprovedProductQuery { get; init; }

    /// <summary>
    /// Server-provided identity used to enrich an alternative with one exact
    /// product page and keep it usable in a catalog session.
    /// </summary>
    internal ProductIdentity MatchedProduct { get; init; }

    /// <summary>
    /// True when the logged-in supplier's result grid also exposed the backup.
    /// Portal data is shared; it does not imply that any other account may
    /// receive a supplier-private report.
    /// </summary>
    internal bool ShareStockSuggestionReport { get; init; }

    /// <summary>
    /// Invariant storage basis for MatchedProduct.Price. Backup rows remain on
    /// the supplier's own multiplier; portal equivalents use buying/catalogue.
    /// </summary>
    public string PriceBasisLabel { get; init; }

    /// <summary>
    /// Discreet indicator when the portal reports a supplier-specific discount.
    /// </summary>
    public string SupplierDiscountLabel { get; init; }

    /// <summary>
    /// Exact server-reported non-discounted price, when distinct from Price.
    /// </summary>
    internal string? OriginalPriceLabel { get; init; }

    /// <summary>
    /// This is kept separate from ProductImageAddress. Only that address is described as the stable
    /// origin passed on to the catalog.
    /// </summary>
    internal string? ProductImageLink { get; init; }

    /// <summary>
    /// Stable portal-owned origin. Catalog handoff receives this address, not
    /// a short-lived, user/session-bound WebView2 resource URL.
    /// </summary>
    internal Uri? ProductImageAddress { get; init; }

    /// <summary>The shared stock interpretation used by both the grid and
    /// the technical preview.</summary>
    public StockAvailability Availability => StockPreview.Read(Stock).Availability;

    /// <summary>In-stock branches reported by the supplier, when listed.</summary>
    public WarehouseStock[] StockWarehouses => StockPreview.Read(Stock).Warehouses;

    /// <summary>A compact status for the ERP/PDA stock columns.</summary>
    public string StockSummary => Availability switch
    {
        StockAvailability.Available => "Stokta var",
        StockAvailability.Unavailable => "Stokta yok",
        _ => "Stok bilgisi belirsiz"
    };

    /// <summary>Small ERP code for the retail EUR/TRY quote, never an order
    /// currency, applied discount, or payable amount.</summary>
    internal string QuoteCurrency { get; init; }

    /// <summary>True when the portal cell itself contained that quote.</summary>
    internal bool QuoteUsesLocalPrice { get; init; }

    /// <summary>Exact VAT treatment reported by the source price surface.</summary>
    internal bool? PriceIncludesVat { get; init; }
}
