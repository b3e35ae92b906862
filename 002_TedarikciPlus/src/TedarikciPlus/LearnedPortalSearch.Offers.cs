/*
 * Turns rows read by the learned search script into offers for one supplier.
 */
namespace TedarikciPlus;

internal static partial class LearnedPortalSearch
{
    /// <summary>
    /// Empty fields fall back as follows: the description falls back to the code, stock and price
    /// to a dash, and OEM to null. The sale quantity is taken from the row or parsed from its
    /// minimum and multiple texts, and a preview address is built only when the page is known.
    /// </summary>
    internal static IReadOnlyList<PartOffer> Offers(IEnumerable<Row> rows, string supplier, Uri? page = null) =>
        rows.Select(row => new PartOffer(supplier, row.Brand, row.Description.Length == 0 ? row.Code : row.Description,
            row.Code, null, row.Stock.Length == 0 ? "—" : row.Stock, "", row.Price.Length == 0 ? "—" : row.Price,
            row.Oem.Length == 0 ? null : row.Oem)
        {
            CodeState = StockCodeState.Available,
            Catalog = row.Catalog,
            SaleQuantity = row.SaleQuantity ?? PortalSaleQuantity.FromText(row.SaleMinimum, row.SaleMultiple),
            ProductImage = ProductThumbnails.DecodeInline(row.ImageUrl),
            ProductImageLink = row.ImageUrl,
            ProductImageAddress = page is null ? null : ProductThumbnails.PreviewAddress(row.ImageUrl, page)
        }).ToArray();
}
