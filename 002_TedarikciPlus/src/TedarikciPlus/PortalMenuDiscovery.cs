/*
 * FindAsync checks that the browser is on the portal, runs FindLink in the page with the origin
 * and mode as JSON, and reads back a URL string or null. The result is returned only when the
 * portal's cart or search profile Route accepts it and it parses as an absolute URI without a
 * query.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>Finds a logged-in portal's own menu entry for its shopping cart or part search. An entry is claimed only
/// when it is the unique best match, and never while a password field is visible.</summary>
internal static class PortalMenuDiscovery
{
    /// <summary>
    /// Labels are normalized by Turkish lowercasing, removing diacritics, mapping "ı" to "i" and
    /// turning other characters into spaces, so "Sepetim (3)" becomes "sepetim 3" and matches the
    /// cart pattern. A URL scores 2 for a matching label plus 1 for a matching last path or hash
    /// segment, and keeps its best score. With no candidates, Math.max() is -Infinity and nothing
    /// is returned; two URLs tied at the top also return null.
    /// </summary>
    private const string FindLink = """
(({ origin, cart }) => {
    if (window !== window.top || location.origin !== origin) return null;
    const visible = element => element.getClientRects().length > 0
    && !element.closest('[hidden],[inert],[aria-hidden=true]')
    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
        ?? getComputedStyle(element).visibility === 'visible');
    if ([...document.querySelectorAll('input[type=password]')].some(visible)) return null;
    const normalize = value => String(value ?? '').toLocaleLowerCase('tr-TR').normalize('NFD')
        .replace(/\p{M}/gu, '').replace(/ı/g, 'i').replace(/[^a-z0-9]+/g, ' ').trim();
    const named = cart ? /^(?:sepet(?:im)?|sepeti goruntule|alisveris sepeti|cart|basket|shopping cart)(?: \d+)?$/
        : /^(?:ara|arama|urun ara(?:ma)?|parca ara(?:ma)?|stok ara(?:ma)?|search|product search)$/;
    const segment = cart ? /^(?:cart|basket|sepet|sepetim)$/ : /^(?:search|arama|urun-ara|product-search)$/;
    const destinations = new Map();
    for (const anchor of document.querySelectorAll('a[href],button[data-href],button[data-url],[role=button][data-href]')) {
        if (!visible(anchor) || anchor.matches('[disabled],[download],[aria-disabled=true]') || anchor.form) continue;
        const href = anchor.getAttribute('href') || anchor.getAttribute('data-href') || anchor.getAttribute('data-url');
        if (!href) continue;
        let url;
        try { url = new URL(href, location.href); } catch { continue; }
        if (url.origin !== origin || url.search || url.username || url.password) continue;
        const last = (url.hash || url.pathname).split(/[\/#!]/).filter(Boolean).at(-1) || '';
        const labels = [anchor.innerText, anchor.title, anchor.getAttribute('aria-label'),
            ...[...anchor.querySelectorAll('img[alt],button,[role=button]')].flatMap(child =>
                [child.getAttribute('alt'), child.innerText, child.title, child.getAttribute('aria-label')])].map(normalize);
        if (labels.some(value => /\b(?:ekle|send|gonder|remove|checkout|siparis|payment|odeme)\b/.test(value))) continue;
        const hasName = labels.some(value => named.test(value));
        const hasRoute = segment.test(last.toLowerCase());
        if (hasName || hasRoute)
            destinations.set(url.href, Math.max(destinations.get(url.href) ?? 0, (hasName ? 2 : 0) + (hasRoute ? 1 : 0)));
    }
    const best = Math.max(...destinations.values());
    const matches = [...destinations].filter(([, score]) => score === best);
    return matches.length === 1 ? matches[0][0] : null;
})
""";

    internal static async Task<Uri?> FindAsync(CoreWebView2 browser, B2bPortalAddress address, bool cart, CancellationToken token)
    {
        if (!address.IsSameOrigin(browser.Source)) return null;
        // Serializing the parameters passes the origin as a quoted JavaScript literal, not as raw
        // text in the script.
        var parameters = JsonSerializer.Serialize(new { origin = address.Origin, cart });
        // ExecuteScriptAsync returns JSON, so a null script result arrives as "null" and
        // deserializes to a null string. WaitAsync only stops the wait; the script itself keeps
        // running.
        var value = JsonSerializer.Deserialize<string>(
            await browser.ExecuteScriptAsync($"{FindLink}({parameters})").WaitAsync(token));
        return (cart ? PortalCartProfiles.Route(address, value) : PortalSearchProfiles.Route(address, value, false)) is null
               || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Query.Length > 0
            ? null : uri;
    }
}
