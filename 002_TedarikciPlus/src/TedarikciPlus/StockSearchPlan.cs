/*
 * Holds a stock search: the parsed input shape, the supplier queries to run, and the product
 * identity built from its prefix and base code, plus records that pair an offer with its match.
 */
namespace TedarikciPlus
{
    internal sealed record StockSearchPlan(
        string Scope,
        StockCodeShape Input,
        SupplierQuery[] Queries)
    {
        // The exact text the user typed.
        internal string UserInput { get; init; } = "";

        internal ProductIdentity Product => new ProductIdentity(Input.Prefix, Input.BaseCode);

        /// <summary>
        /// Joins prefix and base code with one space, so prefix "AB" and base "123" give "AB 123".
        /// </summary>
        internal string CanonicalQuery => Input.Prefix + " " + Input.BaseCode;
    }

    internal sealed record PriceBasis(
        string Currency,
        string Unit,
        decimal Quantity,
        bool IncludesVat);

    internal sealed record AssessedOffer(
        PartOffer Offer,
        ProductMatch Match,
        ProductIdentity Product,
        PriceBasis PriceBasis = null);
}
