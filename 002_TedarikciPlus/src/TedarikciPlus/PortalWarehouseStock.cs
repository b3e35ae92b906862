/*
 * Holds JavaScript source as a C# raw string for use in a portal page. One function decides
 * whether a normalized column name is a warehouse label, either a known city or `d` plus digits
 * with an optional number and `tedarik`, or any name containing depo, warehouse or sube. The other
 * reads a cell's stock state: first from icon attributes, then from exact shown text, then from a
 * quantity pattern.
 */
namespace TedarikciPlus;

internal static class PortalWarehouseStock
{
    /// <summary>
    /// `warehouseState` scans the cell plus at most 15 icon-like descendants, and each node adds
    /// one status, with truck winning over cross and cross over check. Mixed statuses return an
    /// empty string, so a check and a times icon together give no answer. Text such as `stokta var`
    /// maps to Var, and `&gt;50+ adet` is returned unchanged.
    /// </summary>
    internal const string Script = """
function isWarehouse(name) {
    return /^(?:ankara|izmir|gebze|ikitelli|samsun|gaziantep|istanbul|izmit|bursa|adana|antalya|konya|kayseri|sakarya|mersin|d\s*\d{2,5})(?: \d+)?(?: tedarik)?$/.test(name)
        || /(?:^| )(?:depo|warehouse|sube)(?: |$)/.test(name);
}
function warehouseState(cell) {
    if (!cell) return '';
    const icons = Array.from(cell.querySelectorAll('i,svg,use,img,[title],[aria-label],[data-icon],[data-original-title],[data-bs-original-title]'));
    const statuses = new Set();
    for (const node of [cell, ...icons].slice(0, 16)) {
        const terms = ['class', 'title', 'aria-label', 'alt', 'data-icon', 'data-original-title', 'data-bs-original-title', 'href', 'xlink:href']
            .map(key => normalize(node.getAttribute(key))).join(' ');
        if (/(?:^| )(?:truck|kamyon|sevkiyat|transit)(?: |$)/.test(terms)) statuses.add('Sevk simgesi');
        else if (/(?:^| )(?:times|xmark|remove|close|cancel|cross|ban|stok yok|stokta yok|out of stock)(?: |$)/.test(terms)) statuses.add('Yok');
        else if (/(?:^| )(?:check|ok|tick|stok var|stokta var|in stock)(?: |$)/.test(terms)) statuses.add('Var');
    }
    if (statuses.size === 1) return [...statuses][0];
    if (statuses.size > 1) return '';
    const shown = normalize(text(cell));
    if (/^(?:var|stokta var|stok var|in stock)$/.test(shown)) return 'Var';
    if (/^(?:yok|stokta yok|stok yok|out of stock)$/.test(shown)) return 'Yok';
    const quantity = text(cell);
    if (/^>?\s*\d+\+?(?:\s*(?:adet|pcs))?$/i.test(quantity)) return quantity;
    return '';
}
""";
}
