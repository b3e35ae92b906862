namespace TedarikciPlus
{
    /// <summary>
    /// Compared by value, so keys with equal fields match; prefix fields default null.
    /// </summary>
    internal sealed record StrategyKey(
        string Integration,
        SearchStrategy Strategy,
        string? Prefix = null,
        PrefixSeparator? Separator = null);

    // One exact supplier query: the verbatim text to send and the strategy key
    // that sanctions it.
    internal sealed record SupplierQuery(string Text, StrategyKey Key);
}
