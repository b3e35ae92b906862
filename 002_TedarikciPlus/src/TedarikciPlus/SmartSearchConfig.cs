/*
 * Holds the smart-search configuration: a schema version, brand prefix rules, verified products,
 * and per-portal search and price profiles.
 */
namespace TedarikciPlus;

internal sealed class SmartSearchConfig
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Each array defaults to empty, so an absent section yields no entries rather than null.
    /// </summary>
    public BrandPrefixRule[] BrandPrefixes { get; init; } = Array.Empty<BrandPrefixRule>();
    public VerifiedProduct[] Products { get; init; } = Array.Empty<VerifiedProduct>();
    public SupplierSearchProfile[] Profiles { get; init; } = Array.Empty<SupplierSearchProfile>();
    public SupplierPriceProfile[] PriceProfiles { get; init; } = Array.Empty<SupplierPriceProfile>();
}

/// <summary>
/// Verified and Active default to false, so each must be set explicitly; Separator defaults to
/// Hyphen and Approval to Manual.
/// </summary>
internal sealed record SupplierSearchProfile(string Portal, SearchStrategy Strategy, string Source,
    bool Verified = false, bool Active = false, string? Prefix = null, PrefixSeparator Separator = PrefixSeparator.Hyphen,
    ProfileApproval Approval = ProfileApproval.Manual, string? ReviewId = null);

internal sealed record SupplierPriceProfile(string Portal, string Unit, decimal Quantity, string Source,
    bool Verified = false, bool Active = false, string? LocalCurrency = null);
