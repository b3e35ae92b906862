/*
 * Builds JavaScript strings that a WebView2 host runs in a supplier portal page to learn and
 * replay cart actions, and parses the JSON those scripts post or return. The learner from
 * ScriptFor moves through the stages product, open and complete: it records a quantity field, then
 * an add control inside the same product or dialog scope, then a control that opens the cart, and
 * posts each one as a locator that ReadCapture accepts only when id, route and PortalCartProfiles
 * checks agree. AddScript and OpenCartScript resolve those locators again and act only when
 * exactly one element matches. CartRowsScript first learns a table layout from two clicks and then
 * reads code and quantity rows, which TryCartQuantity sums; RemoveReader learns and replays the
 * removal of a single row in the same way. Each listening script keeps an AbortController on a
 * window global keyed by id, and the matching Stop script with the same id tears it down.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

/// <summary>
/// Cart learning for supplier portals. The learner captures one quantity field and
/// one add control inside a product scope, then the open-cart control. Later scripts
/// replay an add for one exact code, read the cart rows back and remove single rows.
/// </summary>
internal static class LearnedPortalCart
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The records therefore
    /// serialize to the lower-case keys the scripts destructure, such as product.route and
    /// locator.tag, and posted messages such as { id, kind, route } bind back onto Id, Kind and
    /// Route.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This is a JavaScript fragment, not a whole script. It uses `visible` and `origin` from the
    /// script it is spliced into, so ScriptFor and AddScript define both before inserting it. A
    /// &lt;button&gt; with no type attribute has type 'submit' and is rejected. Apart from one
    /// portal's grid cart span, a control must carry both a modal word and a cart word and no
    /// removal, checkout or logout word. A real href must stay on the same origin, path and query;
    /// for example "?page=2" on the current list page fails because the search differs.
    /// </summary>
    private const string ModalOpenerSafety =
        "const safeModalOpener = element => {\n"
        + "    if (!element || !visible(element) || element.matches(':disabled,[aria-disabled=true],[download]')\n"
        + "        || (element.matches('button,input') && element.type !== 'button')) return false;\n"
        + "    const text = ['id','class','title','aria-label','onclick','data-action','data-toggle','data-bs-toggle','data-target','data-bs-target']\n"
        + "        .map(name => element.getAttribute(name)).concat(element.innerText || '').join(' ')\n"
        + "        .replace(/([a-z])([A-Z])/g,'$1 $2').toLocaleLowerCase('tr-TR').normalize('NFD').replace(/\\p{M}/gu,'').replace(/ı/g,'i');\n"
        + "    // Mepa's Tabulator cell opens a quantity popover through a delegated\n"
        + "    // cellClick handler; the span has no inline modal attributes.\n"
        + "    const mepaPopover = origin === 'https://mepayedekparca.com'\n"
        + "        && element.matches('span.tc-cart-btn[title=\"Sepete Ekle\"]')\n"
        + "        && element.parentElement?.matches('[role=gridcell][tabulator-field=\"__cart\"]')\n"
        + "        && element.closest('[role=row].tabulator-row');\n"
        + "    if ((!mepaPopover && !/modal|dialog|popup|pencere/.test(text)) || !/cart|basket|sepet/.test(text)\n"
        + "        || /\\b(?:remove|delete|sil|temizle|clear|checkout|siparis|payment|odeme|logout|cikis)\\b/.test(text)) return false;\n"
        + "    const href = element.getAttribute('href');\n"
        + "    if (href && !/^javascript:\\s*(?:void\\s*\\(\\s*0\\s*\\)|;?)\\s*;?$/i.test(href)) {\n"
        + "        try {\n"
        + "            const uri = new URL(href, location.href);\n"
        + "            if (uri.origin !== origin || uri.pathname !== location.pathname || uri.search !== location.search) return false;\n"
        + "        } catch { return false; }\n"
        + "    }\n"
        + "    return true;\n"
        + "};";

    /// <summary>
    /// This fragment is spliced into CartRowsScript after its `visible` and `text` helpers, which
    /// it calls. Inside one portal's cart table, the code is the text of the single visible badge
    /// in the cell. With zero or several badges it returns an empty string, and the row readers
    /// count that row as unreadable. In any other cell, a leading stock-code or SKU label is
    /// stripped, so "SKU: AB-12" reads as "AB-12". RemoveReader carries its own inline copy of
    /// these helpers.
    /// </summary>
    private const string CartCodeReader =
        "const mepaCartCell = cell => origin === 'https://mepayedekparca.com'\n"
        + "    && location.pathname === '/Cart' && !!cell?.closest('#cart-table');\n"
        + "const cartCode = cell => {\n"
        + "    if (mepaCartCell(cell)) {\n"
        + "        const badges = [...cell.querySelectorAll('.product-code .product-badge')].filter(visible);\n"
        + "        return badges.length === 1 ? text(badges[0]) : '';\n"
        + "    }\n"
        + "    return text(cell).replace(/^(?:stok\\s*kodu|stock\\s*code|sku)\\s*:\\s*/i, '');\n"
        + "};";

    /// <summary>
    /// Shape of a message posted by the ScriptFor learner. Kind is cart-quantity,
    /// cart-unidentified, cart-product or cart-open. Only the payload that fits the kind is
    /// present: Product for cart-product and Open for cart-open. The learner posts cart-quantity
    /// with an empty payload, so Quantity arrives null, which ReadCapture accepts.
    /// </summary>
    internal sealed record Capture(
        string Id, string Kind, string Route, PortalCartControl? Quantity,
        PortalCartProduct? Product, PortalCartOpen? Open);
    /// <summary>
    /// Shape of a message from the learning half of RemoveReader. Kind is one of code, context-row,
    /// remove, wrong-row, invalid-code, invalid-control or invalid-menu-control. Code is the
    /// selected row's cart code. Label is the clicked control's text. Remove is filled only on the
    /// 'remove' kind.
    /// </summary>
    internal sealed record RemoveCapture(
        string Id, string Route, string Kind, string? Code = null, string? Label = null,
        PortalCartRemove? Remove = null);
    /// <summary>
    /// AddScript's matchProduct uses these values only after scopes already match the code. A
    /// non-blank ProductId keeps the scopes whose every data-product-id or data-productid value
    /// equals it; if none match but every scope carries some id, no scope is left. With two or more
    /// scopes still left, Name and Brand each keep the scopes that show exactly that text. If both
    /// narrow the set but share no scope, the code-matched set is returned unchanged. Otherwise,
    /// scopes that match the plain code win over those that match only brandedCode.
    /// </summary>
    internal sealed record ReplayIdentity(string? ProductId, string? Name, string? Brand)
    {
        /// <summary>
        /// True when at least one field holds non-whitespace text. With all three blank,
        /// matchProduct skips every narrowing step, because a blank expected id or text narrows
        /// nothing.
        /// </summary>
        internal bool HasAnyRow => !string.IsNullOrWhiteSpace(ProductId) || !string.IsNullOrWhiteSpace(Name) || !string.IsNullOrWhiteSpace(Brand);
    }
    /// <summary>
    /// One row returned by CartRowsScript in read mode. The script sends quantityText, which is the
    /// cell's display string with units kept, and sends no integer Quantity.
    /// </summary>
    internal sealed record CartRow(
        string Code, int? Quantity = null, string? QuantityText = null)
    {
        /// <summary>
        /// Prefers the raw text, then the integer, then an empty string. An empty string fails
        /// TryCartQuantity's pattern, so a matching row with neither value makes the total unknown
        /// rather than zero.
        /// </summary>
        internal string DisplayQuantity => QuantityText ?? Quantity?.ToString() ?? "";
        /// <summary>
        /// CartRowsScript fills these four only when exactly one column header names them.
        /// Otherwise they are undefined in the script's result, so they are absent from the JSON
        /// and stay null here.
        /// </summary>
        public string? Name { get; init; }
        public string? Brand { get; init; }
        public string? Unit { get; init; }
        public string? AddedBy { get; init; }
    }

    /// <summary>
    /// Returns a self-invoking learner that runs only in the top frame on the portal origin.
    /// Rerunning it with the same id just moves `stage` forward; at 'open', a 'product' request is
    /// ignored. A new id aborts the old listeners first. In 'product', editing an acceptable field
    /// stores it and posts cart-quantity. A later add click on the same route is cancelled and
    /// posts cart-product once an ancestor of the field is a product or dialog scope that contains
    /// the click and gives unique locators for both; this advances to 'open'. In 'open', a
    /// cart-named non-add click posts cart-open and sets 'complete'.
    /// </summary>
    internal static string ScriptFor(
        B2bPortalAddress address, string id, string stage) =>
        "(function ({ origin, id, stage }) {\n"
        + "    if (window !== window.top || location.origin !== origin) return false;\n"
        + "    if (window.__tedarikciPlusCart?.id === id) {\n"
        + "        window.__tedarikciPlusCart.advance(stage);\n"
        + "        return true;\n"
        + "    }\n"
        + "    window.__tedarikciPlusCart?.controller.abort();\n"
        + "    const controller = new AbortController();\n"
        + "    const stages = ['product', 'open', 'complete'];\n"
        + "    window.__tedarikciPlusCart = { id, controller, advance: next => {\n"
        + "        if (stages.indexOf(next) > stages.indexOf(stage)) stage = next;\n"
        + "    } };\n"
        + "    const options = { capture: true, signal: controller.signal };\n"
        + "    const route = () => location.pathname + location.hash;\n"
        + "    const send = (kind, details) => window.chrome.webview.postMessage({ id, kind, route: route(), ...details });\n"
        + "    const visible = element => element.getClientRects().length > 0\r\n"
        + "    && !element.closest('[hidden],[inert],[aria-hidden=true]')\r\n"
        + "    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })\r\n"
        + "        ?? getComputedStyle(element).visibility === 'visible');\n"
        + "    " + ModalOpenerSafety + "\n"
        + "    const normalize = value => String(value ?? '').replace(/([a-z])([A-Z])/g, '$1 $2')\n"
        + "        .toLocaleLowerCase('tr-TR').normalize('NFD').replace(/\\p{M}/gu, '').replace(/ı/g, 'i')\n"
        + "        .replace(/[^a-z0-9]+/g, ' ').trim();\n"
        + "    const labels = element => [element.id, element.getAttribute('class'), element.getAttribute('name'),\n"
        + "        element.getAttribute('title'), element.getAttribute('aria-label'), element.getAttribute('data-testid'),\n"
        + "        element.getAttribute('data-action'), element.getAttribute('placeholder')].map(normalize);\n"
        + "    const credentials = () => [...document.querySelectorAll('input[type=password]')].some(visible);\n"
        + "    const blocked = /\\b(?:checkout|siparis(?:i|ler)?|satin al|buy now|confirm order|place order|odeme|payment|remove|delete|sil|temizle|clear|password|sifre|login|logout|sign in|sign out|giris|cikis)\\b/;\n"
        + "    const cartName = /sepet|basket|\\bcart\\b|shoppingcart/;\n"
        + "    const adding = /(?:cart|basket|sepet).*(?:add|ekle|plus)|(?:add|ekle|plus).*(?:cart|basket|sepet)/;\n"
        + "    const attributes = ['data-testid', 'data-action', 'id', 'name', 'aria-label', 'title', 'type', 'class', 'text'];\n"
        + "    const nameAllowed = name => name?.length > 0 && name.length <= 80\n"
        + "        && /^[\\p{L}\\p{N}_ .:\\[\\]()-]+$/u.test(name) && !/\\d{3,}/.test(name);\n"
        + "    const values = (element, attribute) => {\n"
        + "        if (attribute === 'class') return [...element.classList].filter(name =>\n"
        + "            !/^(?:ng-(?:dirty|pristine|touched|untouched|valid(?:-.+)?|invalid(?:-.+)?|pending)|active|focus|focused|selected|disabled)$/i.test(name));\n"
        + "        if (attribute === 'text') return [element.innerText?.trim()];\n"
        + "        return [element.getAttribute(attribute)];\n"
        + "    };\n"
        + "    const locate = (element, scope, field) => {\n"
        + "        const tag = element.localName;\n"
        + "        const peers = [...scope.querySelectorAll(tag)].filter(visible);\n"
        + "        for (const attribute of attributes) {\n"
        + "            if (field && attribute === 'text') continue;\n"
        + "            if (!field && attribute === 'type') continue;\n"
        + "            for (const name of values(element, attribute)) {\n"
        + "                if (nameAllowed(name) && peers.filter(peer => values(peer, attribute).includes(name)).length === 1)\n"
        + "                    return { tag, attribute, name };\n"
        + "            }\n"
        + "        }\n"
        + "        if (scope === document) return null;\n"
        + "        const segments = [];\n"
        + "        for (let node = element; node && node !== scope; node = node.parentElement) {\n"
        + "            if (!/^[a-z][a-z0-9-]*$/.test(node.localName) || segments.length === 6) return null;\n"
        + "            const siblings = [...node.parentElement.children].filter(sibling => sibling.localName === node.localName);\n"
        + "            const index = siblings.indexOf(node) + 1;\n"
        + "            if (index > 99) return null;\n"
        + "            segments.unshift(node.localName + ':nth-of-type(' + index + ')');\n"
        + "        }\n"
        + "        const name = segments.join('>');\n"
        + "        return name.length <= 140 ? { tag, attribute: 'position', name } : null;\n"
        + "    };\n"
        + "    const productScope = element => {\n"
        + "        const tag = element.localName;\n"
        + "        for (const name of ['data-product-id', 'data-product-code', 'data-sku', 'data-item-id'])\n"
        + "            if (element.hasAttribute(name)) return { tag, attribute: 'presence', name };\n"
        + "        if (element.getAttribute('role') === 'row') return { tag, attribute: 'role', name: 'row' };\n"
        + "        if (tag === 'tr' || tag === 'form' || tag === 'li') return { tag, attribute: 'tag', name: '' };\n"
        + "        const name = [...element.classList].find(value => nameAllowed(value)\n"
        + "            && /^(?:ag|dx data|k table|grid|data) row$|(?:product|part|item|urun|parca).*(?:card|row|detail|box)|(?:card|row|detail).*(?:product|part|item|urun|parca)/.test(normalize(value)));\n"
        + "        return name ? { tag, attribute: 'class', name } : null;\n"
        + "    };\n"
        + "    let quantity = null;\n"
        + "    let quantityRoute = null;\n"
        + "    let doubleClickRow = null;\n"
        + "    let rowOpenControl = null;\n"
        + "    let rowRoute = null;\n"
        + "    document.addEventListener('dblclick', event => {\n"
        + "        if (stage !== 'product' || !event.isTrusted || credentials()) return;\n"
        + "        for (let node = event.target; node && node !== document.body; node = node.parentElement) {\n"
        + "            const locator = productScope(node);\n"
        + "            if (!locator || node.matches('form')) continue;\n"
        + "            doubleClickRow = locator;\n"
        + "            rowOpenControl = null;\n"
        + "            rowRoute = route();\n"
        + "            return;\n"
        + "        }\n"
        + "    }, options);\n"
        + "    const dialogScope = element => {\n"
        + "        const tag = element.localName;\n"
        + "        if (element.matches('dialog')) return { tag, attribute: 'tag', name: '' };\n"
        + "        if (element.getAttribute('role') === 'dialog') return { tag, attribute: 'role', name: 'dialog' };\n"
        + "        const name = [...element.classList].find(value => nameAllowed(value)\n"
        + "            && /modal|dialog|popup|pencere/.test(normalize(value)));\n"
        + "        if (!/stok kodu|stock code|sku|parca kodu/.test(normalize(element.innerText))\n"
        + "            && !element.querySelector('[data-stock-code],[data-product-code],[data-sku]')) return null;\n"
        + "        if (nameAllowed(element.id)) return { tag, attribute: 'id', name: element.id };\n"
        + "        return name ? { tag, attribute: 'class', name } : null;\n"
        + "    };\n"
        + "    function readQuantity(event) {\n"
        + "        const field = event.target;\n"
        + "        if (stage !== 'product' || !event.isTrusted || !field?.matches?.('input[type=number],input[type=text],input[type=tel],input:not([type]),select')\n"
        + "            || field.disabled || field.readOnly || !visible(field) || credentials()) return;\n"
        + "        const words = [...labels(field), ...Array.from(field.labels ?? [], label => normalize(label.textContent))];\n"
        + "        if (words.some(word => blocked.test(word) || /\\b(?:search|ara|oem|stok kod|product code)\\b/.test(word))) return;\n"
        + "        if (field === quantity && quantityRoute === route()) return;\n"
        + "        quantity = field;\n"
        + "        quantityRoute = route();\n"
        + "        send('cart-quantity', {});\n"
        + "    }\n"
        + "    const action = 'button,a,input[type=submit],input[type=button],[role=button],[role=menuitem],[onclick],[data-action]'\n"
        + "        + (origin === 'https://mepayedekparca.com' ? ',span.tc-cart-btn' : '');\n"
        + "    function readClick(event) {\n"
        + "        if (!event.isTrusted || stage === 'complete' || credentials()) return;\n"
        + "        readQuantity(event);\n"
        + "        const control = (stage === 'open' && event.target?.closest?.('a[href]'))\n"
        + "            || event.target?.closest?.(action + ',[tabindex]');\n"
        + "        if (!control || !visible(control) || control.matches(':disabled,[aria-disabled=true],[download]')) return;\n"
        + "        const words = [...labels(control), normalize((control.innerText || control.getAttribute('value') || '').slice(0, 100)),\n"
        + "            ...[...control.querySelectorAll('svg,i,img[alt]')].slice(0, 8).flatMap(icon =>\n"
        + "                [normalize(icon.getAttribute('class')), normalize(icon.getAttribute('alt'))])];\n"
        + "        const target = control.getAttribute('href') || control.getAttribute('formaction') || control.form?.getAttribute('action');\n"
        + "        if (target && !/^javascript:\\s*(?:void\\s*\\(\\s*0\\s*\\)|;?)\\s*;?$/i.test(target)) {\n"
        + "            try {\n"
        + "                const uri = new URL(target, location.href);\n"
        + "                if (uri.origin !== origin) return;\n"
        + "                words.push(normalize(uri.pathname + uri.hash));\n"
        + "            } catch { return; }\n"
        + "        }\n"
        + "        if (words.some(word => blocked.test(word))) return;\n"
        + "        const isAdd = words.some(word => adding.test(word));\n"
        + "        if (stage === 'open') {\n"
        + "            if (isAdd || !words.some(word => cartName.test(word))\n"
        + "                || words.some(word => /\\b(?:update|guncelle|quantity|adet)\\b/.test(word))) return;\n"
        + "            const locator = locate(control, document, false);\n"
        + "            if (!locator) return;\n"
        + "            stage = 'complete';\n"
        + "            send('cart-open', { open: { route: route(), control: locator } });\n"
        + "            return;\n"
        + "        }\n"
        + "        if (control === quantity || (quantity && control.contains(quantity))) return;\n"
        + "        if (safeModalOpener(control)) {\n"
        + "            for (let row = control.parentElement; row && row !== document.body; row = row.parentElement) {\n"
        + "                const locator = productScope(row);\n"
        + "                if (!locator || row.matches('form')) continue;\n"
        + "                const opener = locate(control, row, false);\n"
        + "                if (!opener) break;\n"
        + "                doubleClickRow = locator;\n"
        + "                rowOpenControl = opener;\n"
        + "                rowRoute = route();\n"
        + "                quantity = null;\n"
        + "                quantityRoute = null;\n"
        + "                return; // The trusted click only opens the declared cart modal.\n"
        + "            }\n"
        + "        }\n"
        + "        if (!quantity?.isConnected || quantityRoute !== route()) {\n"
        + "            if (isAdd) {\n"
        + "                event.preventDefault();\n"
        + "                event.stopImmediatePropagation();\n"
        + "                send('cart-unidentified', {});\n"
        + "            }\n"
        + "            return;\n"
        + "        }\n"
        + "        event.preventDefault();\n"
        + "        event.stopImmediatePropagation();\n"
        + "        const opener = rowRoute === route() ? doubleClickRow : null;\n"
        + "        for (let scope = quantity.parentElement; scope && scope !== document.body; scope = scope.parentElement) {\n"
        + "            const inline = productScope(scope);\n"
        + "            const dialog = opener && scope.contains(control) ? dialogScope(scope) : null;\n"
        + "            const scopeLocator = dialog || inline;\n"
        + "            if (!scopeLocator) continue;\n"
        + "            if (!scope.contains(control)) {\n"
        + "                if (opener) continue;\n"
        + "                break;\n"
        + "            }\n"
        + "            const qty = locate(quantity, scope, true);\n"
        + "            const add = locate(control, scope, false);\n"
        + "            if (!qty || !add || (opener && !dialog)) continue;\n"
        + "            stage = 'open';\n"
        + "            send('cart-product', { product: { route: route(), scope: scopeLocator, quantity: qty, add,\n"
        + "                doubleClickRow: dialog ? opener : null, openControl: dialog ? rowOpenControl : null } });\n"
        + "            return;\n"
        + "        }\n"
        + "        send('cart-unidentified', {});\n"
        + "    }\n"
        + "    document.addEventListener('focusin', readQuantity, options);\n"
        + "    document.addEventListener('input', readQuantity, options);\n"
        + "    document.addEventListener('change', readQuantity, options);\n"
        + "    window.addEventListener('click', readClick, options);\n"
        + "    return true;\n})("
        + JsonSerializer.Serialize(
            new { origin = address.Origin, id, stage }, Json) + ")";

    /// <summary>
    /// Removes only the learner whose id matches. A late stop for an earlier session therefore
    /// leaves a newer learner running. Aborting the controller removes every listener that was
    /// registered with its signal.
    /// </summary>
    internal static string StopScript(string id) =>
        "if (window.__tedarikciPlusCart?.id === "
        + JsonSerializer.Serialize(id) + ") { window.__tedarikciPlusCart.controller.abort(); delete window.__tedarikciPlusCart; }";

    /// <summary>
    /// Returns true when the top frame on the portal origin has finished loading (readyState is not
    /// 'loading'), shows no visible password field, and names itself a cart through its path plus
    /// hash, its title, or a visible heading. For example, the path "/Sepetim" normalizes to
    /// "sepetim", which matches `sepet(?:im|i)?`. In every other case it returns false.
    /// </summary>
    internal static string ViewReadyScript(B2bPortalAddress address) =>
        $$"""
        (origin => {
            {{PortalCartControlScript.Visible}}
            if (window !== window.top || location.origin !== origin || document.readyState === 'loading'
                || [...document.querySelectorAll('input[type=password]')].some(visible)) return false;
            const normalize = value => String(value ?? '').toLocaleLowerCase('tr-TR').normalize('NFD')
                .replace(/\p{M}/gu, '').replace(/ı/g, 'i').replace(/[^a-z0-9]+/g, ' ').trim();
            // Navigation links exist on search pages too; only inspect the page's own identity.
            const cart = /\b(?:sepet(?:im|i)?|cart|basket|shoppingcart)\b/;
            return cart.test(normalize(location.pathname + ' ' + location.hash))
                || cart.test(normalize(document.title))
                || [...document.querySelectorAll('h1,h2,h3,legend,[role=heading]')]
                    .some(element => visible(element) && cart.test(normalize(element.innerText)));
        })({{JsonSerializer.Serialize(address.Origin)}})
        """;

    /// <summary>
    /// Filters messages posted by the ScriptFor learner. The session id and the route of the host's
    /// current source page must both agree with the message before any of its locators are trusted.
    /// </summary>
    internal static Capture? ReadCapture(
        string json, B2bPortalAddress address, string source, string id)
    {
        // The 4096-character cap bounds parsing work. A source that PortalCartProfiles.Route
        // cannot map to a route yields null before any JSON is read.
        if (json.Length > 4096 || PortalCartProfiles.Route(address, source) is not { } route)
            return null;
        var capture = JsonSerializer.Deserialize<Capture>(json, Json);
        // The id check drops messages still queued from an aborted earlier learner. The route
        // check drops a message posted from a page other than the source the host now shows. A
        // JSON "null" gives a null capture, which fails here as well.
        if (capture?.Id != id || capture.Route != route) return null;
        // cart-quantity passes with no quantity locator, or with one that
        // PortalCartProfiles.IsQuantity accepts. cart-unidentified passes bare. cart-product and
        // cart-open need their payload present, posted from the same route, and accepted by
        // IsValid. Because && binds tighter than || and the conditional operator binds loosest,
        // the whole chain is one condition. Any other kind falls through to null.
        return capture.Kind == "cart-quantity" && (capture.Quantity is null
                || PortalCartProfiles.IsQuantity(capture.Quantity))
            || capture.Kind == "cart-unidentified"
            || capture.Kind == "cart-product"
                && capture.Product is { } product && product.Route == route
                && PortalCartProfiles.IsValid(product)
            || capture.Kind == "cart-open"
                && capture.Open is { } open && open.Route == route
                && PortalCartProfiles.IsValid(open)
            ? capture : null;
    }

    /// <summary>
    /// Replays a learned open-cart control, returning true only when it clicks something. The
    /// learner builds this locator with the document as scope, where locate gives no positional
    /// fallback, so only class, text and attribute forms need matching here. Exactly one visible,
    /// enabled match is required, and labels with add, remove or checkout words are refused. When
    /// the control sits inside a real link, that link must lead to the same origin and to
    /// `destination` as path plus hash. Otherwise only a cart-named control that is not a submit
    /// button and belongs to no form is clicked.
    /// </summary>
    internal static string OpenCartScript(
        B2bPortalAddress address, PortalCartOpen open, string destination) =>
        "(({ origin, open, destination }) => {\n"
        + "    if (window !== window.top || location.origin !== origin || location.pathname + location.hash !== open.route)\n"
        + "        return false;\n"
        + "    const visible = element => element.getClientRects().length > 0\r\n"
        + "    && !element.closest('[hidden],[inert],[aria-hidden=true]')\r\n"
        + "    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })\r\n"
        + "        ?? getComputedStyle(element).visibility === 'visible');\n"
        + "    if ([...document.querySelectorAll('input[type=password]')].some(visible)) return false;\n"
        + "    const locator = open.control;\n"
        + "    const controls = [...document.querySelectorAll(locator.tag)].filter(element =>\n"
        + "        visible(element) && !element.matches('[disabled],[aria-disabled=true],[download]')\n"
        + "        && (locator.attribute === 'class' ? element.classList.contains(locator.name)\n"
        + "            : locator.attribute === 'text' ? element.innerText?.trim() === locator.name\n"
        + "            : element.getAttribute(locator.attribute) === locator.name));\n"
        + "    if (controls.length !== 1) return false;\n"
        + "    const control = controls[0];\n"
        + "    const link = control.closest('a[href]');\n"
        + "    const href = link?.getAttribute('href');\n"
        + "    const labels = [control.innerText, control.id, control.getAttribute('title'), control.getAttribute('aria-label'),\n"
        + "        control.getAttribute('data-action'), control.getAttribute('class')].join(' ')\n"
        + "        .replace(/([a-z])([A-Z])/g, '$1 $2').toLocaleLowerCase('tr-TR').normalize('NFD')\n"
        + "        .replace(/\\p{M}/gu, '').replace(/ı/g, 'i').replace(/[^a-z0-9]+/g, ' ');\n"
        + "    if (/\\b(?:add|ekle|remove|sil|temizle|checkout|siparis|order|gonder|payment|odeme)\\b/.test(labels))\n"
        + "        return false;\n"
        + "    if (href && !href.startsWith('javascript:') && href !== '#') {\n"
        + "        const url = new URL(href, location.href);\n"
        + "        if (url.origin !== origin || url.pathname + url.hash !== destination) return false;\n"
        + "        // Let the portal's router preserve its in-memory session and dismissed announcements.\n"
        + "        link.click();\n"
        + "        return true;\n"
        + "    }\n"
        + "    if (!/sepet|basket|\\bcart\\b|shoppingcart/.test(labels)\n"
        + "        || control.matches('input[type=submit],button[type=submit]') || control.form) return false;\n"
        + "    control.click();\n"
        + "    return true;\n})("
        + JsonSerializer.Serialize(
            new { origin = address.Origin, open, destination }, Json) + ")";

    /// <summary>
    /// Only size, id and route are checked here. Kind and the Remove locator are left for the
    /// caller to interpret.
    /// </summary>
    internal static RemoveCapture? ReadRemoveCapture(string json, string route, string id)
    {
        if (json.Length > 4096) return null;
        var capture = JsonSerializer.Deserialize<RemoveCapture>(json, Json);
        return capture?.Id == id && capture.Route == route ? capture : null;
    }

    /// <summary>
    /// With both remove and code set, the script replays a removal. Because inspect defaults to
    /// true, it only reports 'matched' unless the caller passes false. openContext makes it fire a
    /// synthetic right-click first. With only an id, it installs the learning listeners. With
    /// neither remove nor id, it returns null.
    /// </summary>
    internal static string RemoveScript(
        B2bPortalAddress address, PortalCartRows rows, string? id = null,
        PortalCartRemove? remove = null, string? code = null, bool inspect = true, bool openContext = false)
    {
        // RemoveReader is a bare arrow-function expression. Appending "(" plus the serialized
        // object invokes it, and the anonymous type's property names must match the destructured
        // keys.
        return RemoveReader + "("
            + JsonSerializer.Serialize(
                new { origin = address.Origin, rows, id, remove, code, inspect, openContext }, Json) + ")";
    }

    /// <summary>
    /// Shared by RemoveScript and ConfirmedRemoveScript. Candidate rows are the visible rowTag
    /// children of the single container whose leading cell tags equal rows.shape. Replay acts only
    /// when exactly one row's code cell equals `code`. A positional control is clicked directly. A
    /// context-menu removal needs two runs: the openContext run stores the row, target and command
    /// name in a window global and fires contextmenu; the next run clicks the sole visible menu
    /// command with that text, but only if the stored state still matches. Without a remove
    /// locator, listeners learn from a code click or right-click, then from the row's remove
    /// control.
    /// </summary>
    internal const string RemoveReader =
        """
        (({origin, rows, id, remove, code, inspect, openContext}) => {
            if (window !== window.top || location.origin !== origin || location.pathname + location.hash !== rows.route) return null;
            const visible = element => element.getClientRects().length > 0
            && !element.closest('[hidden],[inert],[aria-hidden=true]')
            && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
                ?? getComputedStyle(element).visibility === 'visible');
            if ([...document.querySelectorAll('input[type=password]')].some(visible)) return null;
            const text = node => (node?.innerText || node?.textContent || '').trim().replace(/\s+/g, ' ');
            const mepaCartCell = cell => origin === 'https://mepayedekparca.com'
            && location.pathname === '/Cart' && !!cell?.closest('#cart-table');
        const cartCode = cell => {
            if (mepaCartCell(cell)) {
                const badges = [...cell.querySelectorAll('.product-code .product-badge')].filter(visible);
                return badges.length === 1 ? text(badges[0]) : '';
            }
            return text(cell).replace(/^(?:stok\s*kodu|stock\s*code|sku)\s*:\s*/i, '');
        };
            const normalize = value => String(value ?? '').toLocaleLowerCase('tr-TR').normalize('NFD')
                .replace(/\p{M}/gu, '').replace(/ı/g, 'i').replace(/[^a-z0-9]+/g, ' ').trim();
            const active = () => location.origin === origin && location.pathname + location.hash === rows.route;
            const menuSelector = '[role=menu],menu,ul,ol,.context-menu,.context-menu-list,.contextMenu,.dropdown-menu,.dx-context-menu,.k-context-menu,.p-contextmenu,.mat-mdc-menu-panel,.cdk-menu,.ant-dropdown-menu';
            const menuOf = node => node?.closest(menuSelector);
            const singleRemove = label => /^(?:urun(?:u)? sil|satir(?:i)? sil|sil|sepetten sil|sepetten cikar|urunu sepetten cikar|delete item|remove item|delete product|remove product)$/.test(normalize(label));
            const sku = row => cartCode(row.children[rows.code]);
            const adaCart = origin === 'https://bayi.adaoto.com.tr' && rows.route === '/web/b2b/cart'
                && rows.rowTag === 'tr' && /^#cartTableBody(?:>|$)/.test(rows.container);
            const containers = document.querySelectorAll(adaCart ? '#cartTableBody' : rows.container);
            if (containers.length !== 1 || !visible(containers[0])) return null;
            const candidates = [...(adaCart ? containers[0].querySelectorAll('tr') : containers[0].children)].filter(row =>
                visible(row) && row.localName === rows.rowTag && !row.closest('thead')
                && !(adaCart && containers[0].contains(row.parentElement?.closest('tr')))
                && [...row.children].slice(0, rows.shape.split(',').length).map(cell => cell.localName).join(',') === rows.shape);
            const safe = control => {
                if (!control || !visible(control) || control.matches(':disabled,[aria-disabled=true],input:not([type=button]):not([type=submit])')) return false;
                const label = [text(control), control.title, control.getAttribute('aria-label'), control.getAttribute('name'),
                    control.getAttribute('href'), control.getAttribute('formaction')].filter(Boolean).join(' ')
                    .toLocaleLowerCase('tr-TR').normalize('NFD').replace(/\p{M}/gu, '').replace(/ı/g, 'i');
                if (/(?:checkout|payment|odeme|siparis|satin al|sepeti (?:bosalt|temizle)|delete all|remove all|clear cart|(?:tum|butun|hepsi|hepsini|tumunu|toplu).*sil)/.test(label)) return false;
                const href = control.getAttribute('href');
                if (href && !href.startsWith('javascript:') && !href.startsWith('#')) {
                    try { if (new URL(href, location.href).origin !== origin) return false; } catch { return false; }
                }
                return true;
            };
            const pathOf = (row, control) => {
                const path = [];
                for (let node = control; node && node !== row && path.length < 5; node = node.parentElement) {
                    if (!row.contains(node) || !node.parentElement) return null;
                    const siblings = [...node.parentElement.children].filter(sibling => sibling.localName === node.localName);
                    const index = siblings.indexOf(node) + 1;
                    if (index > 99) return null;
                    path.unshift(node.localName + ':nth-of-type(' + index + ')');
                    if (node.parentElement === row) return path.join('>');
                }
                return null;
            };
            if (remove) {
                const matching = candidates.filter(row => sku(row) === code);
                if (matching.length !== 1) return 'ambiguous-product';
                if (remove.contextTarget) {
                    const locator = remove.contextTarget;
                    const target = locator.attribute === 'tag' ? matching[0] : matching[0].querySelector(':scope>' + locator.name);
                    if (target?.localName !== locator.tag || !visible(target) || !singleRemove(remove.control.name)) return 'missing-control';
                    if (openContext) {
                        window.__tedarikciPlusCartRemoveContext = {row: matching[0], code, target, name: normalize(remove.control.name)};
                        const bounds = target.getBoundingClientRect();
                        target.dispatchEvent(new MouseEvent('contextmenu', {bubbles: true, cancelable: true, button: 2, buttons: 2,
                            clientX: bounds.left + Math.min(bounds.width / 2, 20), clientY: bounds.top + Math.min(bounds.height / 2, 20), view: window}));
                        return 'context-opened';
                    }
                    const context = window.__tedarikciPlusCartRemoveContext;
                    if (context?.row !== matching[0] || context.code !== code || context.target !== target
                        || context.name !== normalize(remove.control.name)) return 'missing-context';
                    const commands = [...document.querySelectorAll(remove.control.tag)].filter(control => visible(control)
                        && menuOf(control) && visible(menuOf(control)) && safe(control)
                        && normalize(text(control) || control.title || control.getAttribute('aria-label')) === normalize(remove.control.name));
                    if (commands.length > 1) return 'ambiguous-control';
                    if (commands.length === 1) {
                        if (inspect) return 'matched';
                        commands[0].click();
                        return 'submitted';
                    }
                    return 'missing-control';
                }
                const control = matching[0].querySelector(':scope>' + remove.control.name);
                if (control?.localName !== remove.control.tag || !safe(control)) return 'missing-control';
                if (inspect) return 'matched';
                control.click();
                return 'submitted';
            }
            if (!id || !window.chrome?.webview) return null;
            window.__tedarikciPlusCartRemove?.abort.abort();
            const abort = new AbortController();
            window.__tedarikciPlusCartRemove = {id, abort};
            let selectedRow = null;
            let contextTarget = null;
            const send = (kind, data = {}) => window.chrome.webview.postMessage({id, route: rows.route, kind, ...data});
            window.addEventListener('contextmenu', event => {
                if (!event.isTrusted || !active()) return;
                const row = candidates.find(row => row.isConnected && row.contains(event.target));
                if (!row || !sku(row)) return;
                if (selectedRow && row !== selectedRow) {
                    event.preventDefault();
                    event.stopImmediatePropagation();
                    send('wrong-row', {code: sku(selectedRow)});
                    return;
                }
                selectedRow = row;
                const target = [...row.children].find(cell => cell.contains(event.target)) ?? row;
                const path = target === row ? null : pathOf(row, target);
                if (target !== row && !path) { send('invalid-control', {code: sku(row)}); return; }
                contextTarget = {tag: target.localName, attribute: path ? 'position' : 'tag', name: path ?? ''};
                send('context-row', {code: sku(row)});
                // Leave the original right-click event to the portal so its own menu opens.
            }, {capture: true, signal: abort.signal});
            window.addEventListener('click', event => {
                if (!event.isTrusted || !active()) return;
                const menu = contextTarget && selectedRow?.isConnected && menuOf(event.target);
                if (menu && visible(menu)) {
                    event.preventDefault();
                    event.stopImmediatePropagation();
                    const control = event.target.closest('[role=menuitem],li,button,a') ?? event.target.closest('span,div');
                    const label = control && (text(control) || control.title || control.getAttribute('aria-label'));
                    if (!control || !menu.contains(control) || !singleRemove(label) || !safe(control)) {
                        send('invalid-menu-control', {code: sku(selectedRow)});
                        return;
                    }
                    send('remove', {code: sku(selectedRow), label,
                        remove: {control: {tag: control.localName, attribute: 'text', name: normalize(label)}, contextTarget} });
                    abort.abort();
                    return;
                }
                const row = candidates.find(row => row.isConnected && row.contains(event.target));
                if (!row) return;
                event.preventDefault();
                event.stopImmediatePropagation();
                if (!selectedRow) {
                    if (!row.children[rows.code]?.contains(event.target) || !sku(row)) { send('invalid-code'); return; }
                    selectedRow = row;
                    send('code', {code: sku(row)});
                    return;
                }
                if (row !== selectedRow) { send('wrong-row', {code: sku(selectedRow)}); return; }
                const control = event.target.closest('button,a,[role=button],input[type=button],input[type=submit],[onclick]');
                const path = control && row.contains(control) && pathOf(row, control);
                if (!path || !safe(control)) { send('invalid-control', {code: sku(row)}); return; }
                send('remove', {code: sku(row), label: text(control) || control.title || control.getAttribute('aria-label') || 'Sil düğmesi',
                    remove: {control: {tag: control.localName, attribute: 'position', name: path} } });
                abort.abort();
            }, {capture: true, signal: abort.signal});
            return true;
        })
        """;

    /// <summary>
    /// Also deletes the stored right-click context. A later replay then returns 'missing-context'
    /// instead of acting on a row chosen in a session that has ended.
    /// </summary>
    internal static string StopRemoveScript(string id) =>
        "if (window.__tedarikciPlusCartRemove?.id === "
        + JsonSerializer.Serialize(id) + ") { window.__tedarikciPlusCartRemove.abort.abort(); delete window.__tedarikciPlusCartRemove; delete window.__tedarikciPlusCartRemoveContext; }";

    /// <summary>
    /// Replaces window.confirm only while the removal click runs. The first confirm whose
    /// normalized message is in the list gets true; any other message, or a second call, gets
    /// false. For example, "Ürünü sil?" becomes "urunusil" after Turkish lower-casing, mark
    /// stripping and removal of non-alphanumerics. The original confirm is restored in finally, so
    /// only confirm calls made synchronously during the click see the replacement. RemoveScript is
    /// called with inspect false, so this script clicks rather than just locating.
    /// </summary>
    internal static string ConfirmedRemoveScript(
        B2bPortalAddress address, PortalCartRows rows, PortalCartRemove remove, string code) =>
        "(() => {\n"
        + "    const previous=window.confirm;\n"
        + "    let approved=false;\n"
        + "    window.confirm=function(message) {\n"
        + "        const label=String(message??'').toLocaleLowerCase('tr-TR').normalize('NFD')\n"
        + "            .replace(/\\p{M}/gu,'').replace(/ı/g,'i').replace(/[^a-z0-9]/g,'');\n"
        + "        const single=['urunusil','urunsilinsinmi','urunsilmekistediginizeeminmisiniz',\n"
        + "            'urunusilmekistediginizeeminmisiniz','silmekistediginizeeminmisiniz',\n"
        + "            'busatirisilmekistediginizeeminmisiniz','buurunusilmekistediginizeeminmisiniz',\n"
        + "            'buurunusepettensilmekistediginizeeminmisiniz',\n"
        + "            'buurunsepettensilinsinmi','seciliurunusilmekistediginizeeminmisiniz',\n"
        + "            'deleteitem','removethisitem','areyousureyouwanttodeletethisitem'];\n"
        + "        if(!approved&&single.includes(label)){approved=true;return true;}\n"
        + "        return false;\n"
        + "    };\n"
        + "    try { return " + RemoveScript(address, rows, null, remove, code, false) + "; }\n"
        + "    finally { window.confirm=previous; }\n"
        + "})()";

    /// <summary>
    /// Replays a learned add. Every run first checks the top frame, origin and route and, when
    /// stamp is given, the exact page instance (timeOrigin plus href); otherwise it returns
    /// 'wrong-page'. With open=true, it finds the one matching row and clicks its opener or
    /// double-clicks its code cell. Otherwise every matched scope must yield the same single
    /// quantity field and safe add button, or the result is 'ambiguous-product'. inspect stops at
    /// 'matched', and quantityInfo returns min, step and current value. The quantity goes through
    /// the native value setter, input and change fire, and the click happens only if value,
    /// validity, button and code still hold.
    /// </summary>
    internal static string AddScript(
        B2bPortalAddress address, PortalCartProduct product, string code, int quantity,
        bool open = false, string? brandedCode = null, string? stamp = null,
        bool inspect = false, bool reused = false, bool quantityInfo = false,
        ReplayIdentity? identity = null) =>
        "(({ origin, product, code, quantity, open, brandedCode, stamp, inspect, reused, quantityInfo, identity }) => {\n"
        + "    const active = () => window === window.top && location.origin === origin\n"
        + "        && location.pathname + location.hash === product.route\n"
        + "        && (!stamp || stamp === String(performance.timeOrigin) + '|' + location.href);\n"
        + "    if (!active()) return 'wrong-page';\n"
        + "    const visible = element => element.getClientRects().length > 0\r\n"
        + "    && !element.closest('[hidden],[inert],[aria-hidden=true]')\r\n"
        + "    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })\r\n"
        + "        ?? getComputedStyle(element).visibility === 'visible');\n"
        + "    " + ModalOpenerSafety + "\n"
        + "    if ([...document.querySelectorAll('input[type=password]')].some(visible)) return 'wrong-page';\n"
        + "    const normalizeCode = value => String(value ?? '').normalize('NFKC')\n"
        + "        .replace(/[\\u2010-\\u2015\\u2212]/g, '-').trim().replace(/\\s+/g, ' ').replace(/[İı]/g, 'I').toUpperCase();\n"
        + "    const words = value => String(value ?? '').replace(/([a-z])([A-Z])/g, '$1 $2')\n"
        + "        .toLocaleLowerCase('tr-TR').normalize('NFD').replace(/\\p{M}/gu, '').replace(/ı/g, 'i')\n"
        + "        .replace(/[^a-z0-9]+/g, ' ').trim();\n"
        + "    const usable = node => visible(node) && !node.matches(':disabled,[aria-disabled=true],[download]');\n"
        + "    const options = (scope, locator) => {\n"
        + "        if (locator.attribute === 'position') {\n"
        + "            const node = scope.querySelector(':scope>' + locator.name);\n"
        + "            return node?.localName === locator.tag && visible(node) ? [node] : [];\n"
        + "        }\n"
        + "        return [...scope.querySelectorAll(locator.tag)].filter(node => visible(node) && (\n"
        + "            locator.attribute === 'tag' || (locator.attribute === 'presence' ? node.hasAttribute(locator.name)\n"
        + "            : locator.attribute === 'class' ? node.classList.contains(locator.name)\n"
        + "            : locator.attribute === 'text' ? node.innerText?.trim() === locator.name\n"
        + "            : node.getAttribute(locator.attribute) === locator.name)));\n"
        + "    };\n"
        + "    const identityAttributes = ['data-product-code', 'data-stock-code', 'data-sku', 'data-part-code', 'data-item-code', 'data-code'];\n"
        + "    const codeNodes = 'td,[role=cell],[role=gridcell],span,a,' + identityAttributes.map(name => '[' + name + ']').join(',')\n"
        + "        + (origin === 'https://mepayedekparca.com' ? ',p.qty-pop-title' : '');\n"
        + "    const codeLabel = /^\\s*(?:stok\\s*kodu|stock\\s*code|sku|parça\\s*kodu)\\s*:\\s*/i;\n"
        + "    const linesMatch = (text, matches) => (text || '').split(/\\r?\\n/).map(line => line.trim()).filter(Boolean)\n"
        + "        .some((line, index, lines) => codeLabel.test(line)\n"
        + "            && (matches(line.replace(codeLabel, '')) || (!line.replace(codeLabel, '') && matches(lines[index + 1]))));\n"
        + "    const matchesCode = (scope, dialog = false, exact = false) => {\n"
        + "        const matches = value => {\n"
        + "            const actual = normalizeCode(value);\n"
        + "            return actual === code || (!exact && brandedCode && actual === brandedCode);\n"
        + "        };\n"
        + "        if (dialog && linesMatch(scope.innerText, matches)) return true;\n"
        + "        return [scope, ...scope.querySelectorAll(codeNodes)].some(node =>\n"
        + "            identityAttributes.some(name => matches(node.getAttribute(name)))\n"
        + "            || (visible(node) && (matches((node.innerText || node.textContent || '').replace(codeLabel, ''))\n"
        + "                || linesMatch(node.innerText, matches))));\n"
        + "    };\n"
        + "    const matchProduct = (candidates, dialog = false) => {\n"
        + "        let matches = candidates.filter(node => matchesCode(node, dialog));\n"
        + "        if (!matches.length) return matches;\n"
        + "        const idAttributes = ['data-product-id', 'data-productid'];\n"
        + "        const expectedId = normalizeCode(identity?.productId);\n"
        + "        if (expectedId) {\n"
        + "            const idSelector = idAttributes.map(name => '[' + name + ']').join(',');\n"
        + "            const ids = node => [node, ...[...node.querySelectorAll(idSelector)].filter(visible)]\n"
        + "                .flatMap(element => idAttributes.map(name => normalizeCode(element.getAttribute(name))).filter(Boolean));\n"
        + "            const indexed = matches.map(node => ({ node, ids: ids(node) }));\n"
        + "            const byId = indexed.filter(item => item.ids.length && item.ids.every(id => id === expectedId))\n"
        + "                .map(item => item.node);\n"
        + "            if (byId.length) matches = byId;\n"
        + "            else if (indexed.every(item => item.ids.length)) return [];\n"
        + "        }\n"
        + "        if (matches.length < 2) return matches;\n"
        + "        const byText = (value, attributes) => {\n"
        + "            const expected = normalizeCode(value);\n"
        + "            if (!expected || expected === code || expected === brandedCode) return [];\n"
        + "            const selector = 'td,[role=cell],[role=gridcell],datatable-body-cell,span,label,[title],'\n"
        + "                + attributes.map(name => '[' + name + ']').join(',');\n"
        + "            return matches.filter(node => [node, ...node.querySelectorAll(selector)].some(element =>\n"
        + "                visible(element) && [element.innerText, ...attributes.map(name => element.getAttribute(name))]\n"
        + "                    .some(text => normalizeCode(text) === expected)));\n"
        + "        };\n"
        + "        const byName = byText(identity?.name, ['data-product-name', 'title']);\n"
        + "        const byBrand = byText(identity?.brand, ['data-brand', 'data-brand-name']);\n"
        + "        if (byName.length && byBrand.length) {\n"
        + "            const agreed = byName.filter(node => byBrand.includes(node));\n"
        + "            if (!agreed.length) return matches;\n"
        + "            matches = agreed;\n"
        + "        } else if (byName.length || byBrand.length) {\n"
        + "            matches = byName.length ? byName : byBrand;\n"
        + "        }\n"
        + "        const exact = matches.filter(node => matchesCode(node, dialog, true));\n"
        + "        return exact.length ? exact : matches;\n"
        + "    };\n"
        + "    if (open) {\n"
        + "        if (!product.doubleClickRow) return 'missing-controls';\n"
        + "        const rows = matchProduct(options(document, product.doubleClickRow));\n"
        + "        if (rows.length !== 1) return rows.length ? 'ambiguous-product' : 'missing-product';\n"
        + "        if (product.openControl) {\n"
        + "            const controls = options(rows[0], product.openControl).filter(safeModalOpener);\n"
        + "            if (controls.length !== 1) return 'missing-controls';\n"
        + "            if (inspect) return 'matched';\n"
        + "            controls[0].click();\n"
        + "            return 'opening';\n"
        + "        }\n"
        + "        if (inspect) return 'matched';\n"
        + "        const row = rows[0];\n"
        + "        const cells = [...row.querySelectorAll(codeNodes)].filter(visible);\n"
        + "        const target = cells.find(cell => matchesCode(cell, false, true))\n"
        + "            ?? cells.find(cell => matchesCode(cell)) ?? row;\n"
        + "        target.dispatchEvent(new MouseEvent('dblclick', { bubbles: true, cancelable: true, detail: 2, view: window }));\n"
        + "        return 'opening';\n"
        + "    }\n"
        + "    const candidates = options(document, product.scope);\n"
        + "    const scopes = inspect && !code ? candidates : matchProduct(candidates, !!product.doubleClickRow);\n"
        + "    if (inspect && !code && product.doubleClickRow && !options(document, product.doubleClickRow).length)\n"
        + "        return 'missing-product';\n"
        + "    if ((!inspect || code) && !scopes.length) return 'missing-product';\n"
        + "    const legacyAdaQuantity = origin === 'https://bayi.adaoto.com.tr'\n"
        + "        && product.doubleClickRow && product.scope.attribute === 'class' && product.scope.name === 'cartModal'\n"
        + "        && product.quantity.tag === 'input' && product.quantity.attribute === 'class'\n"
        + "        && /^ng-(?:dirty|pristine|touched|untouched|valid(?:-.+)?|invalid(?:-.+)?|pending)$/i.test(product.quantity.name);\n"
        + "    const controls = scope => {\n"
        + "        const quantities = options(scope, legacyAdaQuantity\n"
        + "            ? { tag:'input', attribute:'id', name:'cartAmount' } : product.quantity);\n"
        + "        const actions = options(scope, product.add);\n"
        + "        if (quantities.length !== 1 || actions.length !== 1) return null;\n"
        + "        const field = quantities[0];\n"
        + "        const button = actions[0];\n"
        + "        const blocked = /\\b(?:checkout|order|siparis\\w*|onayla|satin al|buy|payment|pay|odeme|remove|delete|sil|temizle|clear|logout|login|giris|cikis)\\b/;\n"
        + "        const safeButton = () => {\n"
        + "            if (!active() || !scope.isConnected || !scope.contains(button) || !usable(button)) return false;\n"
        + "            const action = button.getAttribute('href') || button.getAttribute('formaction') || button.form?.getAttribute('action');\n"
        + "            const info = [button.id, button.getAttribute('class'), button.getAttribute('aria-label'), button.title,\n"
        + "                button.getAttribute('name'), button.getAttribute('data-action'), button.innerText, button.getAttribute('onclick'),\n"
        + "                button.getAttribute('value'), ...[...button.querySelectorAll('svg,i,img[alt]')].slice(0, 8).flatMap(icon =>\n"
        + "                    [icon.getAttribute('class'), icon.getAttribute('alt')])];\n"
        + "            if (action && !/^javascript:\\s*(?:void\\s*\\(\\s*0\\s*\\)|;?)\\s*;?$/i.test(action)) {\n"
        + "                try {\n"
        + "                    const url = new URL(action, location.href);\n"
        + "                    if (url.origin !== origin) return false;\n"
        + "                    info.push(url.pathname);\n"
        + "                } catch { return false; }\n"
        + "            }\n"
        + "            return !info.some(value => blocked.test(words(value))) && (!reused || info.some(value =>\n"
        + "                /(?:cart|basket|sepet).*(?:add|ekle|plus)|(?:add|ekle|plus).*(?:cart|basket|sepet)/.test(words(value))));\n"
        + "        };\n"
        + "        if (!usable(field) || field.readOnly || !field.matches('input[type=number],input[type=text],input[type=tel],input:not([type]),select')\n"
        + "            || !safeButton()) return null;\n"
        + "        return { field, button, safeButton };\n"
        + "    };\n"
        + "    const available = scopes.map(scope => ({ scope, selected: controls(scope) })).filter(choice => choice.selected);\n"
        + "    if (inspect && !code) return available.length ? 'matched' : 'missing-controls';\n"
        + "    const choice = available[0];\n"
        + "    if (!choice) return scopes.length > 1 ? 'ambiguous-product' : 'missing-controls';\n"
        + "    if (available.length !== scopes.length\n"
        + "        || available.some(item => item.selected.field !== choice.selected.field || item.selected.button !== choice.selected.button))\n"
        + "        return 'ambiguous-product';\n"
        + "    if (inspect) return 'matched';\n"
        + "    const { scope, selected } = choice;\n"
        + "    const { field, button, safeButton } = selected;\n"
        + "    if (quantityInfo) {\n"
        + "        const whole = value => /^[0-9]{1,10}$/.test(value?.trim() || '') && Number(value) <= 2147483647 ? Number(value) : null;\n"
        + "        const explicitMin = whole(field.getAttribute('min'));\n"
        + "        const choices = field.localName === 'select' ? [...field.options].filter(option =>\n"
        + "            !option.disabled && !option.closest('optgroup[disabled]')).map(option => whole(option.value))\n"
        + "            .filter(value => value > 0) : [];\n"
        + "        const minimum = (explicitMin > 0 ? explicitMin : null) ?? (choices.length ? Math.min(...choices) : null);\n"
        + "        const step = field.type === 'number' ? whole(field.getAttribute('step')) : null;\n"
        + "        return { minimum, step: step > 1 ? step : null, suggested: whole(field.value),\n"
        + "            stepBase: explicitMin ?? whole(field.getAttribute('value')) ?? 0 };\n"
        + "    }\n"
        + "    const value = String(quantity);\n"
        + "    const proto = field.localName === 'select' ? HTMLSelectElement.prototype : HTMLInputElement.prototype;\n"
        + "    const setValue = Object.getOwnPropertyDescriptor(proto, 'value').set;\n"
        + "    const previous = field.value;\n"
        + "    setValue.call(field, value);\n"
        + "    if (field.value !== value || !field.checkValidity()) {\n"
        + "        setValue.call(field, previous);\n"
        + "        return 'quantity-rejected';\n"
        + "    }\n"
        + "    field.dispatchEvent(new Event('input', { bubbles: true }));\n"
        + "    field.dispatchEvent(new Event('change', { bubbles: true }));\n"
        + "    if (!field.isConnected || field.value !== value || !field.checkValidity() || !safeButton() || !matchesCode(scope, !!product.doubleClickRow))\n"
        + "        return 'controls-changed';\n"
        + "    button.click();\n"
        + "    return 'submitted';\n})("
        + JsonSerializer.Serialize(
            new { origin = address.Origin, product, code, quantity, open, brandedCode, stamp,
                inspect, reused, quantityInfo, identity }, Json) + ")";

    /// <summary>
    /// With a layout, the script reads. Rows of the single container whose leading cell tags match
    /// layout.shape give a code and a display quantity, plus name, brand, unit and added-by when
    /// exactly one header of an un-spanned, full-width header row names them. Rows lacking a code
    /// or quantity add to unreadable, and the first such row sets problem. Without a layout, an id
    /// starts learning: a click on a digit-bearing code cell, then a click on a different cell of
    /// that row holding a quantity, posts 'layout' and stops listening.
    /// </summary>
    internal const string CartRowsScript =
        "(({ origin, route, id, layout, strict }) => {\n"
        + "    if (window !== window.top || location.origin !== origin || location.pathname + location.hash !== route) return null;\n"
        + "    const visible = element => element.getClientRects().length > 0\r\n"
        + "    && !element.closest('[hidden],[inert],[aria-hidden=true]')\r\n"
        + "    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })\r\n"
        + "        ?? getComputedStyle(element).visibility === 'visible');\n"
        + "    if ([...document.querySelectorAll('input[type=password]')].some(visible)) return null;\n"
        + "    const shape = (row, count) => [...row.children].slice(0, count).map(cell => cell.localName).join(',');\n"
        + "    const orderCells = 'tr,[role=row],datatable-body-row';\n"
        + "    const text = cell => (cell?.innerText || cell?.textContent || '').trim().replace(/\\s+/g, ' ');\n"
        + "    " + CartCodeReader + "\n"
        + "    const quantity = cell => {\n"
        + "        if (!cell) return '';\n"
        + "        if (mepaCartCell(cell)) {\n"
        + "            const fields = [...cell.querySelectorAll('input.qty-display[type=number]')].filter(visible);\n"
        + "            return fields.length === 1 ? String(fields[0].value ?? '').trim() : '';\n"
        + "        }\n"
        + "        const selector = 'input:not([type=hidden]):not([type=checkbox]):not([type=radio]):not([type=button]):not([type=submit]),select';\n"
        + "        const controls = (cell.matches(selector) ? [cell] : [...cell.querySelectorAll(selector)]).filter(visible);\n"
        + "        // Keep the portal's display verbatim, including units such as \"tk\".\n"
        + "        const label = text(cell);\n"
        + "        const values = controls.map(control => String(control.value ?? '').trim()).filter(Boolean);\n"
        + "        return [...values.filter(value => !label.includes(value)), ...(label ? [label] : [])].join(' ');\n"
        + "    };\n"
        + "    const code = cartCode;\n"
        + "    if (layout) {\n"
        + "        const adaCart = origin === 'https://bayi.adaoto.com.tr' && route === '/web/b2b/cart'\n"
        + "            && layout.rowTag === 'tr' && /^#cartTableBody(?:>|$)/.test(layout.container);\n"
        + "        const containers = document.querySelectorAll(adaCart ? '#cartTableBody' : layout.container);\n"
        + "        if (containers.length !== 1 || !visible(containers[0])) return null;\n"
        + "        const rows = [];\n"
        + "        let problem = null;\n"
        + "        let unreadable = 0;\n"
        + "        const columnCount = layout.shape.split(',').length;\n"
        + "        const candidates = adaCart ? containers[0].querySelectorAll('tr') : containers[0].children;\n"
        + "        for (const row of candidates) {\n"
        + "            if (!visible(row) || row.localName !== layout.rowTag || row.closest('thead')\n"
        + "                || (adaCart && containers[0].contains(row.parentElement?.closest('tr')))\n"
        + "                || row.children[layout.code]?.matches('th,[role=columnheader]')) continue;\n"
        + "            if (shape(row, columnCount) !== layout.shape) {\n"
        + "                if (strict) unreadable++;\n"
        + "                continue;\n"
        + "            }\n"
        + "            const sku = code(row.children[layout.code]);\n"
        + "            const count = quantity(row.children[layout.quantity]);\n"
        + "            if (!count || !sku || sku.length > 128) {\n"
        + "                unreadable++;\n"
        + "                problem ??= !sku || sku.length > 128 ? 'Stok kodu alanı boş veya geçersiz.'\n"
        + "                    : sku.slice(0, 100) + ' ürününün miktar alanı boş.';\n"
        + "            }\n"
        + "            else {\n"
        + "                const table = row.closest('table,[role=table],[role=grid]');\n"
        + "                const headerRows = table ? [...table.querySelectorAll('thead tr,[role=row]')]\n"
        + "                    .filter(r => r.querySelector('th,[role=columnheader]')) : [];\n"
        + "                const headers = headerRows.at(-1) ? [...headerRows.at(-1).children] : [];\n"
        + "                const normal = value => value.toLocaleLowerCase('tr-TR').normalize('NFD').replace(/\\p{M}/gu,'')\n"
        + "                    .replace(/ı/g,'i').replace(/[^a-z0-9]/g,'');\n"
        + "                const optional = names => {\n"
        + "                    if (headers.length !== columnCount || headers.some(h => Number(h.getAttribute('colspan') || 1) !== 1)) return undefined;\n"
        + "                    const indexes = headers.flatMap((h,i) => names.includes(normal(text(h))) ? [i] : []);\n"
        + "                    return indexes.length === 1 ? text(row.children[indexes[0]]) || undefined : undefined;\n"
        + "                };\n"
        + "                rows.push({ code: sku, quantityText: count,\n"
        + "                    name: optional(['urun','urunadi','stokadi','product','productname']),\n"
        + "                    brand: optional(['marka','brand']), unit: optional(['birim','unit']),\n"
        + "                    addedBy: optional(['sepeteatan','sepeteekleyen','ekleyen','ekleyenkullanici','addedby','createdby']) });\n"
        + "            }\n"
        + "        }\n"
        + "        if (strict && !rows.length) {\n"
        + "            const content = (document.body?.innerText || '').toLocaleLowerCase('tr-TR')\n"
        + "                .normalize('NFD').replace(/\\p{M}/gu, '').replace(/ı/g, 'i');\n"
        + "            if (!layout.container.startsWith('#') ||\n"
        + "                !/\\b(?:sepet(?:iniz|im)? bos|sepet(?:iniz|in)?de (?:urun|hicbir urun) (?:yok|bulunmuyor)|(?:your )?(?:cart|basket) is empty|no items in (?:your )?(?:cart|basket))\\b/.test(content))\n"
        + "                return null;\n"
        + "        }\n"
        + "        if (strict && unreadable > 0) return null;\n"
        + "        return { rows, unreadable, problem };\n"
        + "    }\n"
        + "    if (!id) return null;\n"
        + "    window.__tedarikciPlusCartRows?.abort.abort();\n"
        + "    const abort = new AbortController();\n"
        + "    window.__tedarikciPlusCartRows = { id, abort };\n"
        + "    const send = (kind, layout = null, selection = {}) => window.chrome.webview.postMessage({ id, route, kind, layout, ...selection });\n"
        + "    const containerPath = element => {\n"
        + "        const parts = [];\n"
        + "        for (let node = element; node && parts.length <= 16; node = node.parentElement) {\n"
        + "            const anchor = /^[a-zA-Z][a-zA-Z0-9_-]{0,75}$/.test(node.id) ? '#' + node.id\n"
        + "                : node === document.body ? 'body' : null;\n"
        + "            if (anchor && document.querySelectorAll(anchor).length === 1)\n"
        + "                return [anchor, ...parts].join('>');\n"
        + "            if (!node.parentElement || !/^[a-z][a-z0-9-]*$/.test(node.localName)) return null;\n"
        + "            const index = [...node.parentElement.children].filter(item => item.localName === node.localName).indexOf(node) + 1;\n"
        + "            if (index < 1 || index > 99) return null;\n"
        + "            parts.unshift(node.localName + ':nth-of-type(' + index + ')');\n"
        + "        }\n"
        + "        return null;\n"
        + "    };\n"
        + "    let codeTarget = null;\n"
        + "    const cellAt = (row, target) => [...row.children].findIndex(child => child.contains(target));\n"
        + "    const findRows = target => {\n"
        + "        const candidates = [];\n"
        + "        for (let node = target.parentElement; node && node !== document.body; node = node.parentElement) {\n"
        + "            if (node.closest('thead')) return [];\n"
        + "            if (node.matches(orderCells)) {\n"
        + "                candidates.push(node);\n"
        + "                break;\n"
        + "            }\n"
        + "            if (node.children.length < 3 || !node.parentElement) continue;\n"
        + "            const prefix = shape(node, 3);\n"
        + "            const repeated = [...node.parentElement.children].some(sibling =>\n"
        + "                sibling !== node && sibling.localName === node.localName && shape(sibling, 3) === prefix);\n"
        + "            if (repeated) candidates.push(node);\n"
        + "        }\n"
        + "        return candidates;\n"
        + "    };\n"
        + "    window.addEventListener('click', event => {\n"
        + "        if (!event.isTrusted || location.pathname + location.hash !== route) return;\n"
        + "        const target = event.target;\n"
        + "        if (!target?.closest || target.closest('th,[role=columnheader]') || !findRows(target).length) return;\n"
        + "        const candidates = findRows(codeTarget || target);\n"
        + "        if (!candidates.length) return;\n"
        + "        event.preventDefault();\n"
        + "        event.stopImmediatePropagation();\n"
        + "        if (!codeTarget) {\n"
        + "            if (!candidates.some(row => {\n"
        + "                const cell = row.children[cellAt(row, target)];\n"
        + "                const sku = cell && code(cell);\n"
        + "                return sku && sku.length <= 128 && /\\d/.test(sku);\n"
        + "            })) { send('invalid-code', null, { selectedValue: text(target).slice(0, 100) }); return; }\n"
        + "            codeTarget = target;\n"
        + "            const row = candidates.find(row => {\n"
        + "                const sku = code(row.children[cellAt(row, target)]);\n"
        + "                return sku && sku.length <= 128 && /\\d/.test(sku);\n"
        + "            });\n"
        + "            send('code', null, { selectedCode: code(row.children[cellAt(row, target)]) });\n"
        + "            return;\n"
        + "        }\n"
        + "        const row = candidates.find(candidate => {\n"
        + "            const codeIndex = cellAt(candidate, codeTarget);\n"
        + "            const qtyIndex = cellAt(candidate, target);\n"
        + "            if (codeIndex < 0 || qtyIndex < 0 || codeIndex === qtyIndex) return false;\n"
        + "            const sku = code(candidate.children[codeIndex]);\n"
        + "            return sku.length > 0 && sku.length <= 128 && /\\d/.test(sku) && !!quantity(candidate.children[qtyIndex]);\n"
        + "        });\n"
        + "        if (!row) { send('invalid-quantity', null, { selectedValue: String(target.value ?? text(target)).slice(0, 100) }); return; }\n"
        + "        const codeIndex = cellAt(row, codeTarget);\n"
        + "        const qtyIndex = cellAt(row, target);\n"
        + "        const selection = { selectedCode: code(row.children[codeIndex]), selectedQuantityText: quantity(row.children[qtyIndex]) };\n"
        + "        const container = containerPath(row.parentElement);\n"
        + "        if (!container) { send('invalid-layout', null, selection); return; }\n"
        + "        abort.abort();\n"
        + "        send('layout', { route, container, rowTag: row.localName, shape: shape(row, row.children.length),\n"
        + "            code: codeIndex, quantity: qtyIndex },\n"
        + "            selection);\n"
        + "    }, { capture: true, signal: abort.signal });\n"
        + "    return true;\n})";

    /// <summary>
    /// With no layout, an id makes the script learn; with a layout, it reads. strict only affects
    /// reading. It counts rows of another shape as unreadable instead of skipping them, and it
    /// returns null on any unreadable row. An empty read also returns null unless the container is
    /// id-anchored and the page shows a known empty-cart sentence.
    /// </summary>
    internal static string RowsScript(
        B2bPortalAddress address, string route, string? id = null,
        PortalCartRows? layout = null, bool strict = false) =>
        CartRowsScript + "("
        + JsonSerializer.Serialize(
            new { origin = address.Origin, route, id, layout, strict }, Json) + ")";

    /// <summary>
    /// Uses the same gate as ReadRemoveCapture. Messages over 4096 characters, or with a different
    /// id or route, give null, so a message from a replaced layout learner is ignored.
    /// </summary>
    internal static CartRowsCapture? ReadRowsCapture(string json, string route, string id)
    {
        if (json.Length > 4096) return null;
        var capture = JsonSerializer.Deserialize<CartRowsCapture>(json, Json);
        return capture?.Id == id && capture.Route == route ? capture : null;
    }

    /// <summary>
    /// Layout is filled only on the 'layout' kind, because the script passes null as the layout for
    /// every other kind. SelectedCode and SelectedQuantityText echo what the user clicked, and
    /// SelectedValue carries up to 100 characters of a rejected click.
    /// </summary>
    internal sealed record CartRowsCapture(
        string Id, string Kind, string Route, PortalCartRows Layout,
        string? SelectedCode = null, int? SelectedQuantity = null, string? SelectedValue = null,
        string? SelectedQuantityText = null);

    /// <summary>
    /// The object CartRowsScript returns in read mode. Unreadable counts the rows that were skipped
    /// as broken, and Problem holds the first of those rows' messages.
    /// </summary>
    internal sealed record CartRowsSnapshot(CartRow[] Rows, int Unreadable, string? Problem = null);

    /// <summary>
    /// A script result of null arrives as JSON "null", which deserializes to a null snapshot rather
    /// than an empty one.
    /// </summary>
    internal static CartRowsSnapshot? ReadRowsSnapshot(string json) =>
        JsonSerializer.Deserialize<CartRowsSnapshot>(json, Json);

    /// <summary>
    /// False for a null snapshot, for a total of zero, and also when a matching row's quantity
    /// cannot be read, because CartQuantity turns an unknown total into 0.
    /// </summary>
    internal static bool ContainsCartProduct(
        CartRowsSnapshot? snapshot, string code, string? brandedCode) =>
        snapshot is not null && CartQuantity(snapshot, code, brandedCode) > 0;

    /// <summary>
    /// Folds "unknown" into 0, so callers that must tell an unreadable quantity from an absent
    /// product use TryCartQuantity instead.
    /// </summary>
    internal static long CartQuantity(CartRowsSnapshot? snapshot, string code, string? brandedCode) =>
        TryCartQuantity(snapshot, code, brandedCode) ?? 0;

    /// <summary>
    /// Sums the quantities of every row whose normalized code equals code or brandedCode, so
    /// duplicate rows for one product add up. For example, rows reading "3 Adet" and "2,00" give 5.
    /// Any matching row whose text is not a whole number makes the whole result null, including
    /// "1,5", or "2.000" written with a thousands separator.
    /// </summary>
    internal static long? TryCartQuantity(CartRowsSnapshot? snapshot, string code, string? brandedCode)
    {
        // long leaves room to add many nine-digit row values without overflow.
        long total = 0;
        foreach (var row in snapshot!.Rows.Where(row =>
        {
            // Row codes pass through SmartProductCode.Normalize, while code and brandedCode are
            // compared unchanged. The caller therefore supplies them already in that normalized
            // form.
            var actual = SmartProductCode.Normalize(row.Code);
            // An empty code matches no row, so the result is 0 even when some row's normalized
            // code is also empty.
            return code.Length > 0 && (actual == code || actual == brandedCode);
        }))
        {
            // Accepts up to nine digits, an optional decimal mark followed by one or two zeros,
            // and an optional trailing unit word. For example, "5 tk." and " 12,0 " pass, but
            // "-1", "1,50" and "3 x 2" fail.
            var whole = Regex.Match(row.DisplayQuantity, @"^\s*([0-9]{1,9})(?:[.,]0{1,2})?(?:\s+\p{L}[\p{L}.]*)?\s*$");
            // Nine digits always fit in an int, so a failure here comes only from the pattern. One
            // bad matching row makes the total unknown rather than undercounted.
            if (!whole.Success || !int.TryParse(whole.Groups[1].Value, out int value)) return null;
            total += value;
        }
        // With no matching rows the loop never runs and the result is 0.
        return total;
    }

    /// <summary>
    /// Same id-guarded teardown as StopScript, but for the layout learner's listeners and window
    /// global.
    /// </summary>
    internal static string StopRowsScript(string id) =>
        "if (window.__tedarikciPlusCartRows?.id === "
        + JsonSerializer.Serialize(id) + ") { window.__tedarikciPlusCartRows.abort.abort(); delete window.__tedarikciPlusCartRows; }";
}

/// <summary>Script parts shared by the cart scripts.</summary>
internal static class PortalCartControlScript
{
    /// <summary>
    /// An element counts as visible only when it has layout boxes, has no hidden, inert or
    /// aria-hidden ancestor or self, and passes checkVisibility. Browsers without checkVisibility
    /// fall back to the computed visibility. ViewReadyScript interpolates this copy, while the
    /// other scripts inline the same test.
    /// </summary>
    internal const string Visible = """
        const visible = element => element.getClientRects().length > 0
            && !element.closest('[hidden],[inert],[aria-hidden=true]')
            && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
                ?? getComputedStyle(element).visibility === 'visible');
        """;
}
