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
