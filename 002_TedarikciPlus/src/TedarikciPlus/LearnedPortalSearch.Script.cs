/*
 * Holds the in-page search script and the C# calls that run it in WebView2. The script returns
 * null on another origin, inside a frame, or while a password field is visible. When not
 * recording, it also returns null off the learned route, on a query string it was not allowed, or
 * while the page is loading. One call does one job: click a learned menu step, install recorder
 * listeners that post search and navigation messages, focus or submit the search field for replay,
 * or read the results grid. The grid result is a snapshot of controls, columns and at most 250
 * rows, or 20 rows for a baseline read.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
namespace TedarikciPlus;
static partial class LearnedPortalSearch
{
    /// <summary>
    /// Headings are compared after lower-casing with Turkish rules and removing diacritics. Fields
    /// and buttons whose labels or targets match the blocked words are never used, and targets must
    /// stay on the page's origin. A grid needs a unique code and price column. Price is picked by
    /// rank: "kdv dahil net fiyat" scores 60 and beats "liste fiyati" at 10, while a tie selects
    /// nothing. Otherwise adaptiveRows walks up to 20000 text nodes for the sample and scans the
    /// best-scoring row shape, but only when its score is strictly highest. The revision increases
    /// whenever a new first row element appears.
    /// </summary>
    const string Script = """
(function portalSearch({ origin, route, layout, query = null, allowQuery = false, recording, step, sample, baselineOnly = false, replay }) {
    const currentRoute = () => location.pathname + location.hash;
    if (location.origin !== origin || window !== window.top) return null;
    if (!recording && (currentRoute() !== route || (!allowQuery && location.search)
        || document.readyState === 'loading')) return null;
    const visible = element => element.getClientRects().length > 0
    && !element.closest('[hidden],[inert],[aria-hidden=true]')
    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
        ?? getComputedStyle(element).visibility === 'visible');
    const credentials = () => [...document.querySelectorAll('input[type=password]')].some(visible);
    if (!recording && credentials()) return null;

    const normalize = value => String(value ?? '').trim().toLocaleLowerCase('tr-TR').normalize('NFD')
        .replace(/\p{M}/gu, '').replace(/ı/g, 'i').replace(/[^a-z0-9]+/g, ' ').trim();
    const attributes = ['id', 'name', 'data-testid', 'data-action', 'aria-label', 'placeholder', 'title', 'class', 'text'];
    const locatorTags = ['input', 'textarea', 'button', 'span', 'div', 'a', 'label', 'summary', 'li'];
    const key = (element, attribute) => attribute === 'text' ? (element.innerText || element.value || '').trim()
        : element.getAttribute(attribute);
    const unique = locator => {
        if (!locator || !locatorTags.includes(locator.tag) || typeof locator.name !== 'string') return null;
        if (locator.attribute === 'position') {
            if (!/^#[a-zA-Z][a-zA-Z0-9_-]{0,60}(?:>[a-z]+:nth-of-type\([1-9][0-9]?\)){1,3}$/.test(locator.name)) return null;
            const matches = document.querySelectorAll(locator.name);
            return matches.length === 1 && matches[0].localName === locator.tag && visible(matches[0]) ? matches[0] : null;
        }
        if (!attributes.includes(locator.attribute)) return null;
        const matches = [...document.querySelectorAll(locator.tag)].filter(element =>
            key(element, locator.attribute) === locator.name && visible(element));
        return matches.length === 1 ? matches[0] : null;
    };
    const locate = element => {
        if (!element || !locatorTags.includes(element.localName)) return null;
        const tag = element.localName;
        for (const attribute of attributes) {
            if (attribute === 'text' && (tag === 'textarea' || (tag === 'input' && !['submit', 'button'].includes(element.type)))) continue;
            const name = key(element, attribute);
            if (name && name.length <= 100 && /^[\p{L}\p{N}_ .:()$-]+$/u.test(name)) {
                const locator = { tag, attribute, name };
                if (unique(locator) === element) return locator;
            }
        }
        const segments = [];
        for (let node = element; node.parentElement && segments.length < 3; node = node.parentElement) {
            if (!/^[a-z]+$/.test(node.localName)) break;
            const siblings = [...node.parentElement.children].filter(item => item.localName === node.localName);
            segments.unshift(node.localName + ':nth-of-type(' + (siblings.indexOf(node) + 1) + ')');
            const parent = node.parentElement;
            if (parent.id && /^[a-zA-Z][a-zA-Z0-9_-]{0,60}$/.test(parent.id)) {
                const locator = { tag, attribute: 'position', name: '#' + parent.id + '>' + segments.join('>') };
                if (unique(locator) === element) return locator;
            }
        }
        return null;
    };
    const labels = element => [element.id, element.className, element.getAttribute('name'), element.title,
        element.getAttribute('aria-label'), element.getAttribute('placeholder'), element.getAttribute('data-testid'),
        ...Array.from(element.labels ?? [], label => label.textContent)].map(normalize);
    const blocked = /password|sifre|login|signin|logout|giris|captcha|guvenlik|verification|username|user name|kullanici|musteri kod|otp|checkout|siparis|\border|basket|cart|sepet|satinal|buy|silme|delete|remove|save|kaydet|export|cikis|odeme|payment|temizle|\b(?:clear|reset)\b/;
    const fieldOk = element => element && visible(element) && !element.readOnly && !element.disabled
        && (element instanceof HTMLTextAreaElement || (element instanceof HTMLInputElement && ['text', 'search'].includes(element.type)))
        && !labels(element).some(value => blocked.test(value));
    const commandOk = element => {
        if (!element || !visible(element) || !element.matches('button,input[type=submit],input[type=button],[role=button]')
            || element.matches(':disabled,[aria-disabled=true]') || element.closest('a[href]')) return false;
        const words = [...labels(element), normalize(element.innerText), normalize(element.value)];
        const target = element.getAttribute('formaction') || element.form?.getAttribute('action');
        if (target) {
            try {
                if (new URL(target, location.href).origin !== origin) return false;
            } catch { return false; }
        }
        const action = normalize(target);
        return !blocked.test(action) && !words.some(value => blocked.test(value)) && words.some(value =>
            /^(?:ara|urun ara|parca ara|stok ara|arama|urun arama|parca arama|sorgula|search|product search|find|bul)$/.test(value)
            || /^(?:btn ?(?:ara|search|getir|sorgula)|(?:ara|search) ?(?:btn|button|bar)(?: ?b2)?)$/.test(value));
    };
    const getCommand = field => {
        for (let parent = field.parentElement, level = 0; parent && parent !== document.body && level < 7;
            parent = parent.parentElement, level++) {
            const commands = [...parent.querySelectorAll('button,input[type=submit],input[type=button],[role=button]')]
                .filter(command => commandOk(command) && (command.form ?? command.closest('form')) === field.form);
            if (commands.length) return commands.length === 1 ? commands[0] : null;
        }
        return null;
    };
    const fieldNamed = field => field.type === 'search' || labels(field).some(value =>
        /ara|search|parca|stok kod|urun kod|oem|part|product/.test(value));
    const actionSelector = 'button,a,input[type=submit],input[type=button],[role=button],[role=menuitem],summary,[onclick]';
    const caption = element => normalize(element.getAttribute('aria-label') || element.title ||
        element.innerText || element.getAttribute('value') || element.id || element.className).slice(0, 100);
    const actionSafe = element => {
        if (!element || !visible(element) || element.matches(':disabled,[aria-disabled=true],[download]')) return false;
        const target = element.getAttribute('href') || element.getAttribute('formaction') || element.form?.getAttribute('action');
        if (target && !/^javascript:\s*(?:void\s*\(\s*0\s*\)|;?)\s*;?$/i.test(target)) {
            try {
                if (new URL(target, location.href).origin !== origin || blocked.test(normalize(new URL(target, location.href).pathname))) return false;
            } catch { return false; }
        }
        return ![...labels(element), caption(element), normalize(element.getAttribute('onclick'))].some(value => blocked.test(value));
    };
    const isMenu = element => actionSafe(element) && (
        /(?:^| )(?:menu|urun|parca|arama|sorgulama|katalog|search|catalog|products?|parts?|anasayfa)(?: |$)/.test(caption(element))
        || (caption(element) === 'ara' && !!element.closest('a[href],nav,[role=navigation],[role=menu]'))
        || element.matches('summary,[aria-expanded],[data-bs-toggle=dropdown],[data-toggle=dropdown]')
        || (element.matches('a[href]') && !!element.closest('nav,[role=navigation],[role=menu]')
            && /ara|search|sorgu|product|parts?|katalog/.test(normalize(element.getAttribute('href')))));
    const canSubmit = (control, field) => {
        if (!actionSafe(control) || !fieldOk(field)) return false;
        if (commandOk(control) && getCommand(field) === control) return true;
        if (!control.matches(actionSelector) || control.matches('a[href]:not([href="#"]):not([href^="javascript:"])')) return false;
        const form = control.form ?? control.closest('form');
        const searchContext = fieldNamed(field) || /ara|search|sorgu|product|parca|stok/.test(normalize(location.pathname + location.hash));
        if (form && field.form === form && control.type === 'submit') {
            const editable = [...form.querySelectorAll('input,textarea')].filter(fieldOk);
            return searchContext || (editable.length === 1 && editable[0] === field);
        }
        return searchContext && (form === field.form) &&
            (field.parentElement?.contains(control) || field.parentElement?.parentElement?.contains(control));
    };
    const stableScope = /^[a-zA-Z][a-zA-Z0-9_-]{0,60}$/;
    const generatedId = /^[a-f0-9]{8}[-_][a-f0-9]{4}[-_][a-f0-9]{4}[-_][a-f0-9]{4}[-_][a-f0-9]{12}$/i;
    const fieldHint = field => normalize(field.getAttribute('placeholder') || field.getAttribute('aria-label'));
    const scopeOf = element => {
        if (!element) return null;
        const panel = element.closest('[role=tabpanel][id]');
        if (panel && stableScope.test(panel.id) && !generatedId.test(panel.id)) return panel.id;
        for (let parent = element.parentElement; parent && parent !== document.body; parent = parent.parentElement)
            if (parent.id && stableScope.test(parent.id) && !generatedId.test(parent.id)) return parent.id;
        return null;
    };
    const recordControl = (element, isField) => {
        if (!element) return null;
        const scope = scopeOf(element);
        const hint = isField ? fieldHint(element) : null;
        const controlCaption = isField ? null : caption(element);
        const locator = locate(element) ?? (scope && locatorTags.includes(element.localName)
            ? { tag: element.localName, attribute: 'scope', name: scope } : null);
        return locator ? { ...locator, scope, hint, caption: controlCaption } : null;
    };
    const scopedMatch = (locator, predicate) => {
        if (!locator || !locatorTags.includes(locator.tag) || !locator.scope || !stableScope.test(locator.scope)) return null;
        const panels = document.querySelectorAll('#' + locator.scope);
        if (panels.length !== 1 || !visible(panels[0])) return null;
        const candidates = [...panels[0].querySelectorAll(locator.tag)].filter(predicate);
        return candidates.length === 1 ? candidates[0] : null;
    };
    const resolveField = locator => {
        const exact = unique(locator);
        if (fieldOk(exact) && (!locator.scope || scopeOf(exact) === locator.scope)) return exact;
        return (locator.hint ? scopedMatch(locator, candidate => fieldOk(candidate) && fieldHint(candidate) === locator.hint) : null)
            ?? scopedMatch(locator, candidate => fieldOk(candidate) && fieldNamed(candidate))
            ?? scopedMatch(locator, fieldOk);
    };
    const resolveCommand = (locator, field) => {
        if (!locator || !fieldOk(field)) return null;
        const exact = unique(locator);
        const sameCommand = candidate => candidate && (!locator.caption || caption(candidate) === locator.caption);
        if (sameCommand(exact) && canSubmit(exact, field)) return exact;
        const scoped = scopedMatch(locator, candidate => !!locator.caption && sameCommand(candidate) && canSubmit(candidate, field));
        const named = getCommand(field);
        return scoped ?? (sameCommand(named) && canSubmit(named, field) ? named : null);
    };
    if (step) {
        const control = unique(step.control);
        if (!isMenu(control) || caption(control) !== step.caption) return false;
        control.click();
        return true;
    }
    if (recording) {
        if (!window.chrome?.webview) return null;
        if (window.__tedarikciPlusRecorder?.id === recording && !window.__tedarikciPlusRecorder.abort.signal.aborted) return true;
        window.__tedarikciPlusRecorder?.abort.abort();
        const abort = new AbortController();
        window.__tedarikciPlusRecorder = { id: recording, abort };
        const options = { capture: true, signal: abort.signal };
        let lastField = null;
        let lastSearch = 0;
        let edit = null, inputTimer = null;
        abort.signal.addEventListener('abort', () => clearTimeout(inputTimer), { once: true });
        const send = (kind, data = {}) => window.chrome.webview.postMessage({
            id: recording, kind, route: currentRoute(), hasQuery: !!location.search, ...data
        });
        const recordSearch = (field, command, useEnter, autoSearch = false) => {
            if (!fieldOk(field) || credentials() || (!autoSearch && Date.now() - lastSearch < 100)) return false;
            const sample = field.value.trim();
            if (sample.length < 3 || sample.length > 100 || !/^[\p{L}\d _./+-]+$/u.test(sample)) return false;
            const fieldLocator = recordControl(field, true), commandLocator = recordControl(command, false);
            if (!fieldLocator || (!autoSearch && !useEnter && !commandLocator)) {
                send('unidentified');
                return false;
            }
            clearTimeout(inputTimer);
            const pending = edit?.field === field && edit.route === currentRoute() ? edit : null;
            const before = pending?.before ?? portalSearch({ origin, route: currentRoute(), allowQuery: true, baselineOnly: true, sample });
            if (!before) return false;
            if (!autoSearch) lastSearch = Date.now();
            send('search', { controls: { field: fieldLocator, command: commandLocator, useEnter, autoSearch }, sample, before,
                started: pending?.started ?? Date.now() });
            return true;
        };
        document.addEventListener('input', event => {
            if (!event.isTrusted || !fieldOk(event.target) || credentials()) return;
            if (lastField !== event.target) send('field');
            lastField = event.target;
            // Capture before the portal's target/bubble input handlers run.
            // A pasted value can finish its request before Enter is pressed.
            edit = { field: lastField, route: currentRoute(), started: Date.now(),
                before: portalSearch({ origin, route: currentRoute(), allowQuery: true, baselineOnly: true }) };
            clearTimeout(inputTimer);
            const changed = edit;
            inputTimer = setTimeout(() => {
                if (!abort.signal.aborted && edit === changed && fieldNamed(changed.field))
                    recordSearch(changed.field, null, false, true);
            }, 450);
        }, options);
        document.addEventListener('click', event => {
            if (!event.isTrusted || credentials()) return;
            const control = event.target.closest?.(actionSelector);
            if (control && canSubmit(control, lastField) && recordSearch(lastField, control, false)) return;
            if (!isMenu(control)) {
                if (control && lastField && fieldOk(lastField) && lastField.value.trim().length >= 3
                    && actionSafe(control) && (control.form ?? control.closest('form')) === lastField.form)
                    send('unidentified');
                return;
            }
            const locator = locate(control);
            if (locator) send('navigation', { step: { route: currentRoute(), control: locator, caption: caption(control) } });
        }, options);
        document.addEventListener('keydown', event => {
            if (!event.isTrusted || event.key !== 'Enter' || event.repeat || !fieldOk(event.target) || credentials()) return;
            const field = event.target;
            if (lastField === field || fieldNamed(field)) recordSearch(field, getCommand(field), true);
        }, options);
        document.addEventListener('submit', event => {
            if (!event.isTrusted || !fieldOk(lastField) || lastField.form !== event.target || !canSubmit(event.submitter, lastField)) return;
            recordSearch(lastField, event.submitter, false);
        }, options);
        return true;
    }
    const fields = [...document.querySelectorAll('input,textarea')].filter(fieldOk);
    const matches = fields.filter(fieldNamed).filter(field => getCommand(field));
    const field = layout ? resolveField(layout.field) : fieldOk(document.activeElement) && getCommand(document.activeElement)
        ? document.activeElement : matches.length === 1 ? matches[0] : null;
    const command = fieldOk(field) ? (layout ? resolveCommand(layout.command, field) : getCommand(field)) : null;
    const fieldLocator = fieldOk(field) ? locate(field) : null;
    const commandLocator = canSubmit(command, field) ? locate(command) : null;
    const controls = fieldLocator && (commandLocator || layout?.useEnter || layout?.autoSearch)
        ? { field: layout?.field ?? fieldLocator, command: layout?.command ?? commandLocator,
            useEnter: !!layout?.useEnter, autoSearch: !!layout?.autoSearch } : null;
    const status = replayStatus => ({ replayStatus, route, controls, rows: [] });
    if (replay === 'focus') {
        if (!fieldOk(field)) return status('field-missing');
        if (field.value === query && !layout?.autoSearch) return status('filled');
        field.focus();
        if (document.activeElement !== field) return status('focus-lost');
        field.select();
        return status(document.activeElement === field ? 'selected' : 'focus-lost');
    }

    const codeNames = /^(?:stok kodu?|parca kodu?|urun kodu?|malzeme kodu?|urun no|parca no|stok no|malzeme no|product code|stock code|part no|part number|sku|kodu?|referans)$/;
    const priceNames = /^(?:(?:(?:kdv li|kdv siz|kdv dahil|kdv haric|net|satis|birim|bayi|iskontolu|size ozel|liste) )*(?:fiyat|fiyati|price|maliyet)|net tutar)(?: (?:kdv haric|kdv dahil|tl|try|eur|usd))*$/;
    // Select by meaning, never by column order. Preserve the exact heading
    // in the learned profile so later searches use the same price basis.
    const priceRank = name => /kdv li|kdv dahil/.test(name) ? (/maliyet|net|bayi/.test(name) ? 60 : 30)
        : /maliyet|net|bayi|iskontolu|size ozel/.test(name) ? 50
        : /satis/.test(name) ? 40 : /liste/.test(name) ? 10 : 20;
    const selectPrice = names => {
        const candidates = names.map((name, index) => ({ name, index, rank: priceRank(name) }))
            .filter(item => priceNames.test(item.name)).sort((a, b) => b.rank - a.rank);
        return candidates.length && (candidates.length === 1 || candidates[0].rank > candidates[1].rank)
            ? candidates[0].index : -1;
    };
    const stockNames = /^(?:stok|stok miktari|stok durum[u]?|depo stogu|toplam stok|mevcut stok|mevcudiyet|miktar|adet|stock|availability|qty)$/;
    const descriptionNames = /^(?:aciklama|urun|urun adi|urun aciklamasi|parca adi|stok adi|malzeme adi|description|product name)$/;
    const brandNames = /^(?:marka|marka adi|uretici|uretici adi|brand|brand name|manufacturer|manufacturer name)$/;
    const catalogReader = (labels, used) => {
        const pick = pattern => {
            const matches = [];
            for (let i = 0; i < labels.length; i++)
                if (!used.includes(i) && labels[i].some(label => pattern.test(label)))
                    matches.push(i);
            return matches.length === 1 ? matches[0] : -1;
        };
        const columns = {
            manufacturerCode: pick(/^(?:mpn|ureticinin kodu|uretici (?:kodu|parca no|stok kodu)|marka stok kodu|manufacturer (?:code|part number|stock code))$/),
            brandCode: pick(/^(?:brand code|marka kodu)$/),
            productId: pick(/^(?:product id|urun id|stok id)$/),
            barcode: pick(/^(?:ean(?: ?13)?|gtin(?: ?14)?|barcode|barkod(?: no)?|upc)$/),
            category: pick(/^(?:kategori|urun grubu|product group|category(?: name)?)$/),
            equivalentCodes: pick(/^(?:cross references|equivalent codes|muadil kodlar|esdeger kodlar)$/),
            productName: pick(/^(?:urun adi|parca adi|product name|part name)$/),
            description: pick(/^(?:aciklama|urun aciklamasi|description|product description)$/),
            brandName: pick(/^(?:marka adi|uretici adi|brand name|manufacturer name)$/),
            oemCodes: pick(/^(?:oem (?:codes|numbers)|oem kodlari|oem numaralari)$/)
        };
        return value => {
            const fields = { source: 'dom' };
            for (const [key, index] of Object.entries(columns))
                if (index >= 0) fields[key] = value(index).slice(0, 500);
            return fields;
        };
    };
    const oemNames = /^(?:oem(?: kodu?| no| numarasi)?|orijinal kodu?|orjinal kodu?|referans no)$/;
    const text = element => {
        if (!element) return '';
        return (element.innerText || element.getAttribute('aria-label') || element.title ||
            [...element.querySelectorAll('[title],[aria-label],img[alt]')].filter(visible).slice(0, 8)
                .map(item => item.getAttribute('aria-label') || item.title || item.alt).join(' · '))
            .trim().replace(/\s+/g, ' ').slice(0, 500);
    };
""" + "\n    " + PortalWarehouseStock.Script + "\n" + """
    function productRowImage(row, imageCell) {
    const marked = 'img[itemprop=image],.product-image,.product-photo,.product-thumbnail,[data-product-image]';
    const mediaPath = /(?:\.(?:jpe?g|png|gif|webp)$|[/_-](?:images?|photos?|pictures?|media|thumbnails?|gorsel|fotograf|productimage|productphoto)(?:$|[/_.-]))/i;
    const markedItems = [...row.querySelectorAll(marked)];
    const images = imageCell ? [imageCell, ...imageCell.querySelectorAll('img,a[href],[data-image-url],[data-photo-url]')]
        : markedItems.length ? markedItems : [...row.querySelectorAll('img')].filter(img =>
            img.naturalWidth >= 48 && img.naturalHeight >= 48 && img.getBoundingClientRect().width >= 24);
    const pick = element => {
        if (element.matches('[aria-hidden=true]')) return null;
        const declared = ['data-src','data-original','data-original-src','data-lazy-src','data-image-url',
            'data-photo-url','data-full-image','data-product-image']
            .map(name => element.getAttribute(name));
        const css = element.style?.backgroundImage?.match(/^url\(["']?(.*?)["']?\)$/i)?.[1];
        const linked = element.getAttribute('href');
        const candidates = [...declared, element.currentSrc, element.getAttribute('src'), css, linked];
        for (const value of candidates) {
            if (!value || /(?:no[-_ ]?(?:image|photo|picture)|placeholder|spacer|blank|logo|icon|spinner|loading|preloader|ajax[-_]?loader|(?:^|[/_.-])loader(?:$|[/_.-]))/i.test(value.slice(0, 250))) continue;
            if (/^data:image\/(png|jpeg);base64,/.test(value) && value.length <= 350000) return value;
            if (value.length > 2048) continue;
            try {
                const url = new URL(value, document.baseURI);
                if (url.protocol === 'https:' && !url.username && !url.password
                    && (value !== linked || mediaPath.test(url.pathname))) return url.href;
            } catch {}
        }
        return null;
    };
    const rendered = images.filter(element => element.matches('img')).map(pick).filter(Boolean);
    const sources = [...new Set(rendered.length ? rendered : images.map(pick).filter(Boolean))];
    return sources.length === 1 ? sources[0] : null;
}
    const wrappers = '.dx-datagrid,.k-grid,.dataTables_wrapper,.dt-container,.dataTables_scroll,.dt-scroll';
    const readGrid = grid => {
        if (!visible(grid) || grid.closest('[aria-busy=true]')) return null;
        const belongs = element => grid.matches(wrappers) ? element.closest(wrappers) === grid
            : element.closest('table,[role=grid],[role=table]') === grid;
        const headings = [...grid.querySelectorAll('th,thead td,[role=columnheader],.dx-header-row > td')].filter(element =>
            belongs(element) && visible(element));
        const headerGroups = new Map();
        for (const heading of headings) {
            const row = heading.closest('tr,[role=row]') ?? heading.parentElement;
            if (!headerGroups.has(row)) headerGroups.set(row, []);
            headerGroups.get(row).push(heading);
        }
        for (const headers of headerGroups.values()) {
            if (headers.length < 3 || headers.some(header => (header.colSpan ?? 1) > 1)) continue;
            const result = readRows(headers);
            if (result) return result;
        }
        return null;

        function readRows(headers) {
        const names = headers.map(element => normalize(text(element)).replace(/ (?:artan|azalan) sirala.*$/, ''));
        const find = (pattern, expected, preferred = []) => {
            const matching = names.filter(name => layout ? name === expected : pattern.test(name));
            if (!layout && matching.length > 1)
                return preferred.find(name => matching.filter(value => value === name).length === 1) ?? null;
            return matching.length === 1 ? matching[0] : null;
        };
        const code = find(codeNames, layout?.code, ['stok kodu', 'parca kodu', 'urun kodu']),
            price = layout ? find(priceNames, layout.price) : names[selectPrice(names)],
            stock = layout && !layout.stock ? null : find(stockNames, layout?.stock, ['toplam stok', 'mevcut stok', 'stok durumu', 'stok']);
        if (!code || !price || code === price) return null;
        const renderedRows = [...grid.querySelectorAll('tr,[role=row]')].filter(row => belongs(row) && visible(row)
            && !row.closest('thead,.dx-datagrid-headers'));
        const cellsOf = row => [...row.querySelectorAll(':scope > td,:scope > [role=cell],:scope > [role=gridcell]')].filter(visible);
        const dataRows = renderedRows.map(row => ({ row, cells: cellsOf(row) }));
        const savedWarehouses = layout?.warehouses?.split('|');
        const warehouseColumns = headers.map((header, index) => ({ index, key: names[index],
            name: text(header).replace(/[↑↓↕⇅⇵]+/g, '').trim() }))
            .filter(column => column.key && names.filter(name => name === column.key).length === 1
                && (savedWarehouses ? savedWarehouses.includes(column.key) : (!layout || stock) && isWarehouse(column.key)));
        if (!stock && (!warehouseColumns.length || (savedWarehouses && warehouseColumns.length !== savedWarehouses.length))) return null;
        if (!stock && !savedWarehouses && warehouseColumns.length === 1 && !dataRows.slice(0, 20)
            .some(({ cells }) => cells.length === names.length && warehouseState(cells[warehouseColumns[0].index]))) return null;
        const description = find(descriptionNames, layout?.description), brand = find(brandNames, layout?.brand),
            oem = find(oemNames, layout?.oem);
        const columns = { code, price, stock: stock ?? '', description, brand, oem,
            warehouses: warehouseColumns.length ? warehouseColumns.map(column => column.key).join('|') : null };
        const explicitColumn = pattern => {
            const indices = names.map((name, index) => pattern.test(name) ? index : -1).filter(index => index >= 0);
            return indices.length === 1 ? indices[0] : -1;
        };
        const saleMinimum = explicitColumn(/^(?:min(?:imum)? (?:satis )?(?:miktari|adedi|adet|qty|quantity)|asgari (?:satis|siparis) (?:miktari|adedi)|minimum (?:siparis|satis|order|sale|sales) (?:miktari|adedi|qty|quantity))$/);
        const saleMultiple = explicitColumn(/^(?:satis kati|siparis kati|adet kati|order multiple|sales multiple|quantity multiple)$/);
        const readCatalog = baselineOnly ? null : catalogReader(names.map(name => [name]),
            [names.indexOf(code), names.indexOf(price), names.indexOf(stock), ...warehouseColumns.map(column => column.index)]);
        const rows = [];
        let empty = false;
        let first = null;
        for (const { row, cells } of dataRows) {
            if (cells.length === 1 && /^(?:kayit bulunamadi|kayit yok|sonuc bulunamadi|urun bulunamadi|veri bulunamadi|no records found|no data available|no results found)$/.test(normalize(text(cells[0])))) {
                first ??= row;
                empty = true;
            }
            if (cells.length !== names.length || cells.some(cell => (cell.colSpan ?? 1) > 1)) continue;
            const cell = name => text(cells[names.indexOf(name)]);
            const value = cell(code);
            if (!value || !/[\p{L}\d]/u.test(value) || value.length > 100) continue;
            first ??= row;
            const warehouseAvailability = warehouseColumns.map(column => {
                const state = warehouseState(cells[column.index]);
                return state ? column.name + ': ' + state : '';
            }).filter(Boolean).join(' · ');
            const generalStock = stock ? warehouseState(cells[names.indexOf(stock)]) || cell(stock) : '';
            const availability = warehouseAvailability && generalStock
                ? warehouseAvailability + ' · Genel stok: ' + generalStock : warehouseAvailability || generalStock;
            const catalog = readCatalog?.(index => text(cells[index])) ?? null;
            const imageColumn = names.findIndex(name => /^(?:gorsel|fotograf|urun gorseli|urun fotografi|image|photo|product image)$/.test(name));
            rows.push({ code: value, price: cell(price), stock: availability, description: cell(description),
                brand: cell(brand), oem: cell(oem), catalog, imageUrl: baselineOnly ? null : productRowImage(row, cells[imageColumn]),
                saleMinimum: text(cells[saleMinimum]), saleMultiple: text(cells[saleMultiple]) });
            if (rows.length === (baselineOnly ? 20 : 250)) break;
        }
        return { columns, rows, empty: empty && rows.length === 0, first };
        }
    };
    const candidates = [...document.querySelectorAll('table,[role=grid],[role=table],' + wrappers)]
        .filter(grid => grid.matches(wrappers) || !grid.closest(wrappers)).map(readGrid).filter(Boolean);
    const normalizedCode = value => normalize(value).replace(/ /g, '');
    const includesSample = row => [row.code, row.oem].some(value => normalizedCode(value).includes(normalizedCode(sample)));
    const hinted = sample ? candidates.filter(candidate => candidate.rows.some(includesSample)) : [];
    const matching = hinted.length ? hinted : candidates;
    const grid = (matching.length === 1 ? matching[0] : null) ??
        adaptiveRows({ sample, layout, text, normalize, visible, baselineOnly, codeNames, priceNames, stockNames,
            descriptionNames, brandNames, oemNames, catalogReader, selectPrice });
    const state = window.__tedarikciPlusSearchRows ??= { next: 0, ids: new WeakMap() };
    const first = grid?.first;
    if (first && !state.ids.has(first)) state.ids.set(first, ++state.next);
    const snapshot = { controls, columns: grid?.columns ?? null, rows: grid?.rows ?? [], empty: grid?.empty ?? false,
        document: performance.timeOrigin, revision: first ? state.ids.get(first) : 0, submitted: false, route,
        rowLimit: baselineOnly ? 20 : 250, domRows: grid?.domRows ?? null };

    if (replay === 'submit') {
        if (!fieldOk(field)) return status('field-missing');
        if (field.value !== query) return status('value-rejected');
        if (layout?.useEnter) {
            field.focus();
            snapshot.replayStatus = document.activeElement === field && field.value === query ? 'enter-ready' : 'focus-lost';
        } else if (canSubmit(command, field)) {
            command.click();
            snapshot.submitted = true;
        } else {
            snapshot.replayStatus = 'command-not-ready';
        }
        return snapshot;
    }

    return snapshot;
    function adaptiveRows({ sample, layout, text, normalize, visible, baselineOnly, codeNames, priceNames, stockNames,
    descriptionNames, brandNames, oemNames, catalogReader, selectPrice }) {
    const shape = row => Array.from(row.children, cell => cell.localName).join(',');
    const safeContainer = /^(?:body|#[a-zA-Z][\w-]{0,80})(?:>[a-z]+:nth-of-type\([1-9]\d{0,2}\)){0,10}$/;
    const containerSelector = container => {
        const parts = [];
        for (let node = container; node && parts.length <= 10; node = node.parentElement) {
            if (node.id && /^[a-zA-Z][\w-]{0,80}$/.test(node.id) && document.querySelectorAll('#' + node.id).length === 1)
                return ['#' + node.id, ...parts].join('>');
            if (node === document.body) return ['body', ...parts].join('>');
            if (!node.parentElement || !/^[a-z]+$/.test(node.localName)) break;
            const siblings = Array.from(node.parentElement.children).filter(item => item.localName === node.localName);
            parts.unshift(node.localName + ':nth-of-type(' + (siblings.indexOf(node) + 1) + ')');
        }
        return null;
    };
    const heading = element => [element.getAttribute('data-field'), element.getAttribute('data-title'), element.getAttribute('itemprop'),
        element.getAttribute('data-label'), element.getAttribute('aria-label'), element.getAttribute('class'), element.id]
        .map(value => normalize(value?.replace(/([a-z])([A-Z])/g, '$1 $2'))).filter(Boolean);
    const scan = mapping => {
        if (!safeContainer.test(mapping.container)) return null;
        const containers = document.querySelectorAll(mapping.container);
        if (containers.length !== 1 || containers[0].closest('[aria-busy=true]')) return null;
        const rows = [], limit = baselineOnly ? 20 : 250;
        let first = null, empty = false;
        for (const node of containers[0].children) {
            if (!visible(node)) continue;
            if (node.localName !== mapping.rowTag || shape(node) !== mapping.shape) {
                if (/^(?:kayit bulunamadi|sonuc bulunamadi|urun bulunamadi|no results found|no records found)$/.test(normalize(text(node)))) {
                    empty = true;
                    first ??= node;
                }
                continue;
            }
            const value = index => index >= 0 && node.children[index] && visible(node.children[index]) ? text(node.children[index]) : '';
            const code = value(mapping.code);
            if (!code || code.length > 100 || !/[\p{L}\d]/u.test(code) || codeNames.test(normalize(code))) continue;
            first ??= node;
            let catalog = null;
            if (!baselineOnly) {
                const headers = node.closest('table')?.querySelectorAll('thead tr:last-child > th,thead tr:last-child > td');
                const labels = Array.from(node.children, (cell, index) => [...heading(cell),
                    ...(headers?.length === node.children.length ? [normalize(text(headers[index]))] : [])]);
                catalog = catalogReader(labels, [mapping.code, mapping.price, mapping.stock])(value);
            }
            const imageColumn = !baselineOnly ? Array.from(node.children).find(cell =>
                heading(cell).some(name => /^(?:gorsel|fotograf|urun gorseli|image|photo|product image)$/.test(name))) : null;
            const warehouses = (mapping.warehouses ?? []).map(column => {
                const state = warehouseState(node.children[column.index]);
                return state ? column.name + ': ' + state : '';
            }).filter(Boolean).join(' · ');
            const generalStock = warehouseState(node.children[mapping.stock]) || value(mapping.stock);
            rows.push({ code, price: value(mapping.price), stock: [warehouses, generalStock].filter(Boolean).join(' · '),
                description: value(mapping.description), brand: value(mapping.brand), oem: value(mapping.oem), catalog,
                imageUrl: baselineOnly ? null : productRowImage(node, imageColumn) });
            if (rows.length === limit) break;
        }
        return { columns: { code: 'dom', price: 'dom', stock: 'dom', description: null, brand: null, oem: null }, rows,
            first, empty: empty && !rows.length, domRows: mapping };
    };
    if (layout) return layout.domRows ? scan(layout.domRows) : null;
    const key = value => normalize(value).replace(/ /g, '');
    const sampleKey = key(sample);
    if (!document.body) return null;
    const matches = element => key(text(element)).includes(sampleKey);
    const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    const found = new Map();
    const scanned = new Set();
    for (let token = walker.nextNode(), visited = 0; token && visited < 20_000; token = walker.nextNode(), visited++) {
        let leaf = token.parentElement;
        const tokenKey = key(token.nodeValue);
        const semanticCell = leaf?.closest('[data-field],[data-label],[itemprop],[role=cell],[role=gridcell],td');
        const semanticCode = semanticCell && heading(semanticCell).some(label => codeNames.test(label));
        if (!semanticCode && (sampleKey.length < 3 || !tokenKey.includes(sampleKey))) {
            if (sampleKey.length < 3 || !tokenKey || !sampleKey.includes(tokenKey)) continue;
            leaf = [leaf, leaf?.parentElement, leaf?.parentElement?.parentElement].find(element => {
                const value = text(element);
                return value.length <= 100 && key(value) === sampleKey;
            });
        }
        if (!leaf || scanned.has(leaf)) continue;
        scanned.add(leaf);
        if (!visible(leaf) || leaf.closest('thead,nav,script,style,form[role=search],[aria-busy=true]')) continue;
        for (let row = leaf.parentElement, distance = 0; row && distance < 6; row = row.parentElement, distance++) {
            const container = row.parentElement;
            const cells = Array.from(row.children);
            if (!container || container === document.body || cells.length < 2 || cells.length > 40) continue;
            const fingerprint = shape(row);
            const siblings = Array.from(container.children).filter(item => item.localName === row.localName && shape(item) === fingerprint && visible(item));
            const explicitRow = row.matches('tr,[role=row],article,[itemtype*=Product]') ||
                heading(row).some(name => /(?:^| )(?:product|urun|parca|result|card|row)(?: |$)/.test(name));
            if (siblings.length < 2 && !explicitRow) continue;
            const headers = row.closest('table')?.querySelectorAll('thead tr:last-child > th,thead tr:last-child > td');
            const labelsAt = index => [...heading(cells[index]), ...(headers?.length === cells.length ? [normalize(text(headers[index]))] : [])];
            const indexFor = (pattern, excluded = []) => cells.findIndex((cell, index) => !excluded.includes(index) &&
                labelsAt(index).some(label => pattern.test(label)));
            const code = cells.findIndex((cell, index) => cell.contains(leaf) && text(cell).length <= 100
                && (labelsAt(index).some(label => codeNames.test(label)) || (sampleKey.length >= 3 && matches(cell))));
            if (code < 0) continue;
            const codeEvidence = labelsAt(code).some(label => codeNames.test(label));
            const oemMatch = labelsAt(code).some(label => oemNames.test(label));
            if (!codeEvidence && !oemMatch && key(text(cells[code])) !== key(sample)
                && !/^[\p{L}\d._/-]+$/u.test(text(cells[code]))) continue;
            const stockCode = oemMatch ? indexFor(codeNames, [code]) : code;
            if (stockCode < 0) continue;
            const priceLabels = cells.map((cell, index) => labelsAt(index).find(label => priceNames.test(label)) ?? '');
            const priced = selectPrice(priceLabels);
            const currencyCells = cells.map((cell, index) => index).filter(index => ![code, stockCode].includes(index)
                && /(?:[₺€$]\s*\d|\d\s*(?:₺|€|\$|TL\b|TRY\b|EUR\b|USD\b))/i.test(text(cells[index])));
            const price = priced >= 0 ? priced : !priceLabels.some(Boolean) && currencyCells.length === 1 ? currencyCells[0] : -1;
            const stocked = indexFor(stockNames, [code, stockCode, price]);
            const stock = stocked >= 0 ? stocked : cells.findIndex((cell, index) => ![code, stockCode, price].includes(index)
                && /^(?:(?:stokta |stok )?(?:var|yok|mevcut)|stokta [0-9]+|[0-9]+ adet|in stock|out of stock)$/.test(normalize(text(cell))));
            if (price < 0) continue;
            const selector = containerSelector(container);
            if (!selector) continue;
            const used = [code, stockCode, price, stock];
            const mapping = { container: selector, rowTag: row.localName, shape: fingerprint, code: stockCode,
                price, stock, description: indexFor(descriptionNames, used), brand: indexFor(brandNames, used),
                oem: oemMatch ? code : indexFor(oemNames, used),
                warehouses: cells.map((cell, index) => ({ index, name: labelsAt(index).find(isWarehouse) }))
                    .filter(column => column.name && !used.includes(column.index)) };
            const score = (codeEvidence || oemMatch ? 4 : 0) + (price >= 0 ? 3 : 0) + (stock >= 0 ? 3 : 0)
                + (siblings.length > 1 ? 2 : 0) + (key(text(cells[code])) === key(sample) ? 2 : 0);
            const identity = JSON.stringify(mapping);
            if (!found.has(identity) || found.get(identity).score < score) found.set(identity, { score, mapping });
        }
    }
    const ranked = Array.from(found.values()).sort((a, b) => b.score - a.score);
    return ranked.length && (ranked.length === 1 || ranked[0].score > ranked[1].score) ? scan(ranked[0].mapping) : null;
}
})
""";

    // Runs the learned search in the page: reads its controls and result rows, or with `replay` focuses the
    // field ("focus") or submits the query ("submit"). Null when the page is not the learned route.
    internal static async Task<Snapshot?> ReadAsync(CoreWebView2 browser, B2bPortalAddress address, string route,
        CancellationToken cancellation, PortalSearchLayout? layout = null, string? query = null, bool allowQuery = false,
        bool baselineOnly = false, string? sample = null, string? replay = null) =>
        ReadSnapshot(await browser.ExecuteScriptAsync($"{Script}({JsonSerializer.Serialize(new {
            origin = address.Origin, route, layout, query, allowQuery, sample, baselineOnly, replay }, Json)})").WaitAsync(cancellation));

    /// <summary>
    /// The shared Json options are used. A script result of JSON null, meaning the page did not
    /// qualify, becomes a null snapshot.
    /// </summary>
    internal static Snapshot? ReadSnapshot(string json) => JsonSerializer.Deserialize<Snapshot>(json, Json);

    /// <summary>
    /// Passes only the origin and the recorder id. The script installs its listeners and returns
    /// true. Running it again with the same id while the recorder is active adds nothing, and a
    /// different id aborts the previous listeners first.
    /// </summary>
    internal static string RecorderScript(B2bPortalAddress address, string id) =>
        $"{Script}({JsonSerializer.Serialize(new { origin = address.Origin, recording = id }, Json)})";
}
