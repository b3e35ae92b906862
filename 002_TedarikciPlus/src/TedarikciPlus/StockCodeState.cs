namespace TedarikciPlus;

public enum StockAvailability
{
    Unknown,
    Available,
    Unavailable
}

internal enum StockCodeFormat
{
    Auto,
    Plain,
    MarkedBase64,
    Legacy,
    LegacyHex,
    LegacyDecimal
}

// How a typed code is read: a separated stock code, or a compact code whose brand/base split is flexible.
internal enum InputMode
{
    FlexibleCode,
    StockCode
}

/// <summary>
/// Per-offer state of the returned stock code. The pattern test counts only offers whose state is
/// Available.
/// </summary>
internal enum StockCodeState
{
    Available,
    Missing,
    Unreadable,
    Conflicting,
    Unverified
}

internal enum SearchStrategy
{
    Original,
    BaseCode,
    BrandCode,
    BrandPrefix,
    Normalized,
    Resolved,
    SupplierAlias,
    SharedPattern,
    ProductApproval,
    LearnedStockPattern,
    SuccessfulQuery
}
