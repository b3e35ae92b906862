/*
 * Runs a product search inside a signed-in WebView2 portal session, reads the offers it finds, and
 * adds a chosen offer to the portal cart with a check of the cart count before and after.
 * RunKeepingResultPageAsync uses the learned replay (RunLearnedAsync) when a trained search
 * profile exists and RunAsync otherwise; RunAsync injects SubmitSearchScript and waits for a
 * network response. It then captures a ResultPage whose Stamp binds later cart work to that loaded
 * page. AddToCartAsync reads the cart count, submits through the learned cart flow, restores the
 * results page and polls the cart for the expected new count. ReadSaleQuantityAsync uses the same
 * page to match one cart-table row by code and brand. Each browser phase runs under its own linked
 * timeout, and most script or navigation failures become user-facing Result or CartResult messages
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TedarikciPlus;

/// <summary>
/// Drives the authorized supplier portal using only the page's own search command. The method is
/// independent of a single supplier's product names, classes, or URL; selectors which differ are
/// discovered from the supplier's trained profile.
/// </summary>
static partial class B2bPortalSearch
{
    /// <summary>
    /// Default status for a search that could not be started. SearchTrainingRequired uses it when
    /// no status is given, and TimedOut compares against it by value to choose its message.
    /// </summary>
    internal const string SetupRequired = "Ürün araması tanınmadı. Paneli Eğit’i açıp Ürün arama adımını tamamlayın.";
    /// <summary>
    /// Shared JavaScript fragment that defines findProductField and findProductCommand. It calls a
    /// visible helper it does not define, so any script that splices it in must declare visible
    /// first, as CaptureResultPageAsync does when readQuery is set.
    /// </summary>
    internal const string SearchControls = """
const findProductField = () => [...document.querySelectorAll(
    'textarea#searchInput,input#searchInput,textarea.productSearch,input.productSearch')]
    .find(field => visible(field) && !field.disabled && !field.readOnly
        && (field instanceof HTMLTextAreaElement || ['text', 'search'].includes(field.type)));
const findProductCommand = field => {
    const scope = field.closest('.inputGroup,.input-group') ?? field.form ?? field.parentElement;
    const known = [...scope.querySelectorAll('.searchBarB2')].filter(visible);
    if (known.length === 1) return known[0];
    const buttons = [...scope.querySelectorAll('button,input[type=submit],[role=button]')].filter(control =>
        visible(control) && !control.closest('a[href]') &&
        [control.textContent, control.value, control.title, control.getAttribute('aria-label')].some(value =>
            value && /^(?:ara|ürün ara|parça ara|sorgula|search|product search)$/i.test(value.trim())));
    return buttons.length === 1 ? buttons[0] : null;
};
""";

    /// <summary>
    /// Parenthesized arrow function that SubmitSearchAsync calls by appending (origin, reference).
    /// It returns one status string, and only 'started' means the command was clicked. The value is
    /// written through the prototype's value setter and followed by bubbling input and change
    /// events, so that script-managed fields register it. The field is looked up again afterwards
    /// because the page may replace it. The command must be unique in the field's group: one
    /// visible searchBarB2 element, or else exactly one visible non-link button labelled with a
    /// listed search word.
    /// </summary>
    internal const string SubmitSearchScript = """
((origin, reference) => {
    if (location.origin !== origin) return 'invalid-page';
    const visible = element => element.getClientRects().length > 0
    && !element.closest('[hidden],[inert],[aria-hidden=true]')
    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
        ?? getComputedStyle(element).visibility === 'visible');
    const findProductField = () => [...document.querySelectorAll(
    'textarea#searchInput,input#searchInput,textarea.productSearch,input.productSearch')]
    .find(field => visible(field) && !field.disabled && !field.readOnly
        && (field instanceof HTMLTextAreaElement || ['text', 'search'].includes(field.type)));
const findProductCommand = field => {
    const scope = field.closest('.inputGroup,.input-group') ?? field.form ?? field.parentElement;
    const known = [...scope.querySelectorAll('.searchBarB2')].filter(visible);
    if (known.length === 1) return known[0];
    const buttons = [...scope.querySelectorAll('button,input[type=submit],[role=button]')].filter(control =>
        visible(control) && !control.closest('a[href]') &&
        [control.textContent, control.value, control.title, control.getAttribute('aria-label')].some(value =>
            value && /^(?:ara|ürün ara|parça ara|sorgula|search|product search)$/i.test(value.trim())));
    return buttons.length === 1 ? buttons[0] : null;
};
    const field = findProductField();
    if (!field) return 'missing-input';

    if (field.value !== reference) {
        const prototype = field instanceof HTMLTextAreaElement ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
        Object.getOwnPropertyDescriptor(prototype, 'value').set.call(field, reference);
        field.dispatchEvent(new Event('input', { bubbles: true }));
        field.dispatchEvent(new Event('change', { bubbles: true }));
    }
    if (findProductField()?.value !== reference) return 'value-rejected';
    const command = findProductCommand(findProductField());
    if (!command) return 'missing-command';
    if (command.matches(':disabled,[aria-disabled=true]')) return 'command-disabled';
    command.click();
    return 'started';
})
""";

    /// <summary>
    /// Confirms what one sale unit of an offer means. It matches the offer's cart-table row on the
    /// current results page, then asks B2bPortalSearchDetailReader for the quantity and unit.
    /// </summary>
    internal static async Task<PortalSaleQuantity> ReadSaleQuantityAsync(
        SupplierAccount account, PartOffer offer, PortalCartProfile? profile, ResultPage page,
        CancellationToken token)
    {
        // Every listed browser, JSON, timeout or cancellation failure ends as an Unknown result
        // rather than an exception, including cancellation by the caller.
        try
        {
            var browser = page.Browser;
            var address = new B2bPortalAddress(account.PortalUrl);
            // The row script reads the current page's URL parameters, so a browser that has left
            // the portal origin cannot give a meaningful answer.
            if (!address.IsSameOrigin(browser.Source))
            {
                return PortalSaleQuantity.Unknown("Confirmed pack meaning requires the portal results page.");
            }
            var details = CartProductDetails(offer);
            var code = details.Code;
            // Without a normalized code there is nothing to compare against a row's code token.
            if (code.Length == 0)
            {
                return PortalSaleQuantity.Unknown("The portal row's stock code is unknown.");
            }
            var brandedCode = details.BrandedCode;
            // A profile recognized by probing the live page takes precedence. The profile passed
            // in is only a fallback for when no local candidate matched.
            var recognized = await RecognizeCartProfileAsync(
                account, address, page, code, brandedCode, details.Identity, token);
            var cartProfile = recognized.Profile ?? profile;
            // Conflict is checked before the fallback is used, so an ambiguous page never falls
            // back to the caller's profile.
            if (recognized.Conflict)
            {
                return PortalSaleQuantity.Unknown("More than one portal cart row uses this stock code.");
            }
            if (cartProfile is null)
            {
                return PortalSaleQuantity.Unknown("The portal cart table has not been recognized yet.");
            }
            // The script reads the product code, and optionally the brand, from the URL parameters
            // the profile names, with 'id' as the default and '-' meaning no brand. Rows come
            // either from a DataTables instance or from plain tbody rows. Codes compare as
            // letter-and-digit tokens after NFKD folding and Turkish lower-casing, so 'AB-12 3'
            // equals 'ab123'. One exact code-and-brand match wins; otherwise exactly one
            // token-level match is accepted. Several exact matches report 'ambiguous'.
            var script = $$"""
((rootSelector, codeSelector, brandSelector) => {
  const currentParams = new URLSearchParams(location.search);
  const productCode = currentParams.get(codeSelector);
  const productBrand = brandSelector === "-" ? null : currentParams.get(brandSelector);
  if (!productCode) return JSON.stringify({ status: 'missing-code', maker: null, pack: null, quantity: null });
  let root = document.querySelector(rootSelector);
  if (!root) return JSON.stringify({ status: 'missing-root', maker: null, pack: null, quantity: null, stamp: performance.timeOrigin + '|' + location.href });
  if (window.$ && $.fn.dataTable && $(root).is('table.dataTable') && !$.fn.dataTable.isDataTable(root)) {
    root = $(root).closest('.dataTables_wrapper').length ? $(root).DataTable().table().container() : $.fn.dataTable.tables({ api: true, visible: true })[0].table().container();
  }
  const data = window.$ && $.fn.dataTable && $(root).is('table.dataTable') && $.fn.dataTable.isDataTable(root)
    ? $(root).DataTable().rows({ search: 'none' }).data().toArray()
    : [...root.querySelectorAll('tbody tr')].map(row => ({ dom: row, productCode: row.querySelector('.productCode, [data-product-code]')?.textContent ?? row.cells?.[0]?.textContent, brand: row.querySelector('.brand, [data-brand]')?.textContent, displayKey: row.querySelector('.barcode, [data-display-key]')?.textContent }));
  const normalize = value => (value ?? '').normalize('NFKD').replace(/[\u0300-\u036f\u2010-\u2014]/g, '').replace(/\s+/g, ' ').trim().toLocaleLowerCase('tr-TR');
  const codeToken = value => normalize(value).replace(/[^\p{L}\p{N}]+/gu, '');
  const wantedCode = codeToken(productCode), wantedBrand = normalize(productBrand);
  const rows = data.map(item => {
    const row = item.dom || item.row || null, code = item.productCode ?? item.code ?? '', brand = item.brand ?? item.Brand ?? '';
    const branded = normalize(`${brand} ${code}`), body = row ? normalize(row.innerText || row.textContent) : branded;
    return {
      exact: codeToken(code) === wantedCode && (!wantedBrand || normalize(brand) === wantedBrand),
      identifier: codeToken(code) === wantedCode && (!wantedBrand || codeToken(brand) === codeToken(wantedBrand)),
      pack: normalize(item.displayKey ?? item.DisplayKey),
      maker: body.endsWith('x satin al') ? null : 'excluded-column'
    };
  });
  const exact = rows.filter(row => row.exact);
  const match = exact.length === 1 ? exact[0] : rows.filter(row => row.identifier).length === 1 ? rows.find(row => row.identifier) : null;
  return JSON.stringify({ status: match ? 'matched' : exact.length ? 'ambiguous' : 'missing-row', maker: match?.maker, pack: match?.pack, quantity: null, stamp: performance.timeOrigin + '|' + location.href });
})({{JsonSerializer.Serialize(cartProfile.Rows.Container)}}, {{JsonSerializer.Serialize(cartProfile.Open?.CodeQuery ?? "id")}}, {{JsonSerializer.Serialize(cartProfile.Open?.BrandQuery ?? "-")}})
""";
            // The script returns JSON.stringify output, which ExecuteScriptAsync encodes as JSON
            // once more. It is therefore decoded twice: first to the raw string, then to
            // PortalSaleQuantity with camel-case, case-insensitive naming.
            var result = JsonSerializer.Deserialize<PortalSaleQuantity>(
                JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync(script).WaitAsync(token))!, QuantityJson)!;
            // A quantity already present in the page's answer is returned without the detail
            // lookup.
            if (result.Quantity.HasValue)
            {
                return result;
            }
            // Maker and pack are cleared for every status other than 'matched', so data from an
            // ambiguous or missing row is never reported.
            if (result.Status != "matched")
            {
                return result with { Maker = null, Pack = null };
            }
            // The detail reader receives the offer description as its text, or the brand when the
            // description is empty.
            var detail = await B2bPortalSearchDetailReader.ReadSaleQuantityAsync(
                account,
                browser,
                address,
                token,
                code,
                offer.Description.Length > 0 ? offer.Description : offer.Brand,
                offer.Brand);
            // Status, maker and pack from the table row are kept; only quantity, unit and message
            // come from the detail reader.
            return result with { Quantity = detail.Quantity, Unit = detail.Unit, Message = detail.Message };
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or
            JsonException or TimeoutException or OperationCanceledException)
        {
            return PortalSaleQuantity.Unknown("The portal pack meaning could not be confirmed.");
        }
    }
    /// <summary>
    /// Probes each locally stored cart profile for the current route against the live page and
    /// returns the single one whose row locator answers 'matched'. A second match returns Conflict
    /// with no profile. A missing route or an empty code returns neither.
    /// </summary>
    private static async Task<(PortalCartProfile? Profile, bool Conflict)> RecognizeCartProfileAsync(
        SupplierAccount account, B2bPortalAddress address, ResultPage page, string code,
        string? brandedCode, LearnedPortalCart.ReplayIdentity identity, CancellationToken token)
    {
        var browser = page.Browser;
        // Route gives null when the current page is not a trained cart route, and then there is
        // nothing to probe.
        if (code.Length == 0 || PortalCartProfiles.Route(address, browser.Source) is not { } entry)
        {
            return (null, false);
        }
        var key = PortalSearchProfiles.Key(account);
        // Candidates get the account key, are marked as reused and lose the remove flow before
        // Distinct. Stored entries that become equal after those fields are overwritten therefore
        // collapse into one probe.
        var candidates = PortalCartProfiles.Local.Candidates(account, entry)
            .Where(candidate => candidate.Rows is { } rows && PortalCartProfiles.IsValid(rows))
            .Select(candidate => candidate with
            {
                Key = key,
                Reused = true,
                // Only this exact offer is needed in this ephemeral result page. Never execute
                // the durable learned remove flow here: it is scoped to a line on the cart page.
                Remove = null
            })
            .Distinct().ToArray();
        PortalCartProfile? match = null;
        foreach (var candidate in candidates)
        {
            var product = candidate.Product;
            // The probe passes quantity 0 and the stamp of the results page captured for this
            // search.
            var probe = LearnedPortalCart.AddScript(
                address, product, code, 0, product.DoubleClickRow is not null, brandedCode, page.Stamp, true,
                true, false, identity);
            var response = await browser.ExecuteScriptAsync(probe).WaitAsync(token);
            // ExecuteScriptAsync returns JSON, so a matching string result arrives with its
            // quotes; any other answer skips the candidate.
            if (response != "\"matched\"")
            {
                continue;
            }
            if (match is not null)
            {
                // Two currently playable layouts cannot be distinguished safely by one code alone.
                return (null, true);
            }
            match = candidate;
        }
        return (match, false);
    }
    /// <summary>
    /// Builds the normalized code, an alternate code with the brand prefix added or removed, and
    /// the identity used to recognize the row.
    /// </summary>
    private static (string Code, string? BrandedCode, LearnedPortalCart.ReplayIdentity Identity)
        CartProductDetails(PartOffer offer)
    {
        var code = SmartProductCode.Normalize(offer.Reference);
        var brand = SmartProductCode.Normalize(offer.Brand);
        // Examples with already normalized values: brand 'ABC' with code 'ABC X12' gives 'X12',
        // and code 'X12' gives 'ABC X12'. An empty brand gives null. The prefix test is ordinal
        // and needs the space, so code 'ABCX12' becomes 'ABC ABCX12'.
        var branded = brand.Length == 0 ? null :
            code.StartsWith(brand + " ", StringComparison.Ordinal) ? code[(brand.Length + 1)..] : brand + " " + code;
        // Catalog product id, name and brand are preferred; the offer's description and brand
        // stand in when the catalog entry or those fields are null.
        return (code, branded, new LearnedPortalCart.ReplayIdentity(
            offer.Catalog?.ProductId, offer.Catalog?.ProductName ?? offer.Description, offer.Catalog?.BrandName ?? offer.Brand));
    }
    /// <summary>
    /// Returned when the cart could not be shown to hold the expected new count. It sets
    /// BlockResubmission and points training at the cart-rows step.
    /// </summary>
    private static readonly CartResult CartUnconfirmed = new(
        "Sepete eklendiği doğrulanamadı. Önce toptancının sepetini kontrol edin, ardından sepetteki ürünleri okuma eğitimini açın.",
        true, PortalTrainingStep.CartRows);

    /// <summary>
    /// Adds one offer to the portal cart and confirms it. It reads the baseline cart count, submits
    /// through B2bPortalSearchCart, brings the results page back, then polls until the count
    /// reaches the baseline plus quantity.
    /// </summary>
    internal static async Task<CartResult> AddToCartAsync(
        SupplierAccount account, PartOffer offer, int quantity, PortalCartProfile profile, ResultPage page,
        CancellationToken cancellation)
    {
        var browser = page.Browser;
        var address = new B2bPortalAddress(account.PortalUrl);
        var entry = new Uri(account.PortalUrl);
        // The offer must still be on the portal's origin; a browser that has navigated elsewhere
        // cannot add the captured row.
        if (!address.IsSameOrigin(browser.Source))
        {
            return new CartResult("Sepete eklenecek ürün mevcut portal arama sonucunda değil.");
        }
        var row = profile.Rows;
        // The cart layout must be valid and trained for exactly the route the browser is on;
        // otherwise nothing is submitted and the user is sent to cart training.
        if (!PortalCartProfiles.IsValid(row) || PortalCartProfiles.Route(address, browser.Source) != row.Route)
        {
            return new CartResult("Eşit deneme yapılamadı. Paneli Eğit’te sepet adımlarını tamamlayın.",
                Training: PortalTrainingStep.CartRows);
        }
        var (code, brandedCode, identity) = CartProductDetails(offer);
        // Callers must pass only offers whose normalized reference is non-empty; this is checked
        // in debug builds only.
        Debug.Assert(code.Length > 0);
        // The baseline is null when the cart could not be read or the results page could not be
        // restored. A null baseline later rules out confirmation.
        var before = await ReadCartBeforeAddAsync(
            account, address, page, new Uri(browser.Source), profile, code, brandedCode, identity,
            cancellation);
        // The page stamp ties the submission to the captured results page, which the baseline read
        // may have refreshed.
        var submission = await B2bPortalSearchCart.TrySubmitAsync(
            account, address, browser, code, brandedCode, identity, profile.Product, quantity,
            profile.Open, profile.Reused && identity.HasAnyRow, profile.SubmissionGates, cancellation,
            page.Stamp);
        // Each submission outcome maps to its own CartResult; only SubmitSettled goes on to
        // verification.
        switch (submission)
        {
            case PortalCartSubmission.LoginRequired loginRequired:
                return new CartResult(loginRequired.Message, Training: PortalTrainingStep.SignIn);
            case PortalCartSubmission.AmbiguousIdentity ambiguous:
                return new CartResult(ambiguous.Message, Training: ambiguous.Training);
            case PortalCartSubmission.BlockResubmissionUnconfirmed unconfirmed:
                return new CartResult(unconfirmed.Message, BlockResubmission: true);
            case PortalCartSubmission.Rejected rejected:
                return new CartResult(rejected.Message);
            case PortalCartSubmission.SubmitSettled settled:
            {
                var resultsUri = new Uri(browser.Source);
                // Restores the saved results page and traces the host, the elapsed time and the
                // outcome.
                async Task<bool> RestoreResultsAsync()
                {
                    var recovery = Stopwatch.StartNew();
                    var restored = await RestoreSearchAfterCartAsync(account, page, address, resultsUri, row,
                        profile, code, brandedCode, identity, cancellation);
                    Trace.TraceInformation(
                        "Cart results restored: {0}, {1} ms, success={2}",
                        entry.IdnHost, recovery.ElapsedMilliseconds, restored);
                    return restored;
                }
                if (await RestoreResultsAsync())
                {
                    // Two polling rounds are made before the addition is reported unconfirmed.
                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        // With a baseline of 2 and quantity 3 the read waits for at least 5. When
                        // the baseline is null the minimum is null, and the count of any snapshot
                        // with no unreadable rows is taken.
                        var after = await WaitForCartQuantityAsync(browser, address, row, code, brandedCode,
                            before + quantity, cancellation);
                        // Confirmation needs both counts, a baseline no larger than
                        // PartLabels.PriceComparisonMaximum and an exact delta. For quantity 3,
                        // counts of 2 then 5 confirm, while 2 then 6 do not.
                        var savings = after is { } next && before is { } previous
                            && before.Value <= PartLabels.PriceComparisonMaximum
                            && next - previous == quantity
                                ? PartLabels.SavingsMessage(quantity, delta: next - previous)
                                : null;
                        if (savings is not null)
                        {
                            return new CartResult("Ürün sepete eklendi. " + savings, AdditionConfirmed: true);
                        }
                    }
                    return CartUnconfirmed;
                }
                // The submit settled but the results page could not be brought back. The result
                // still sets BlockResubmission (second argument) and asks for a new search.
                return new CartResult("Ürün isteği gönderildi; sepet doğrulandı ancak arama ekranı geri yüklenemedi. Yeni arama başlatın.", true);
            }
            // Any other submission type is treated as an untrained add step.
            default:
                return new CartResult("No confirmed product submit state was returned.",
                    Training: PortalTrainingStep.CartAdd);
        }
    }

    /// <summary>
    /// Reads this code's cart quantity before adding, capped at nine seconds. It then always tries
    /// to return to the results page, using the caller's token rather than the cap.
    /// </summary>
    private static async Task<long?> ReadCartBeforeAddAsync(
        SupplierAccount account, B2bPortalAddress address, ResultPage page, Uri resultsUri,
        PortalCartProfile profile, string code, string? brandedCode,
        LearnedPortalCart.ReplayIdentity identity, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(9));
        var token = timeout.Token;
        var layout = profile.Rows;
        var open = profile.Open;
        long? count = null;
        try
        {
            // The count is read only if the cart view opened, and strict row reading is requested
            // for this baseline.
            if (await OpenCartViewAsync(page.Browser, address, resultsUri, layout, open, token))
            {
                count = await WaitForCartQuantityAsync(
                    page.Browser, address, layout, code, brandedCode, null, token, strict: true);
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException
            or JsonException or TimeoutException)
        {
            // Script, JSON or navigation failures leave the baseline unknown instead of failing
            // the add.
            count = null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The linked token also fires when the caller cancels, so this catch covers both the
            // nine-second cap and the caller.
            count = null;
        }
        // A baseline is returned only when the results page was restored; otherwise the add
        // proceeds with no baseline.
        return await RestoreSearchAfterCartAsync(
            account, page, address, resultsUri, layout, profile, code, brandedCode, identity,
            cancellation) ? count : null;
    }
    /// <summary>
    /// Reads the cart count in place first. If that yields nothing, it opens the cart view and
    /// polls, all within ten seconds.
    /// </summary>
    private static async Task<long?> VerifyInResultSessionAsync(
        ResultPage page, B2bPortalAddress address, Uri resultsUri,
        PortalCartRows layout, PortalCartOpen? open, string code, string? brandedCode,
        long minimum, bool strict, CancellationToken cancellation)
    {
        var browser = page.Browser;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var token = timeout.Token;
        var current = await ReadCartQuantityAsync(browser, address,
            layout, code, brandedCode, minimum, strict, token);
        if (current.HasValue)
        {
            return current;
        }
        return await OpenCartViewAsync(browser, address, resultsUri, layout, open, token)
            ? await WaitForCartQuantityAsync(browser, address, layout, code,
                brandedCode, minimum, token, strict)
            : null;
    }

    /// <summary>
    /// Navigates back to resultsUri and accepts the page only if the offer's row is found again
    /// there. On success, page.Stamp is replaced with the restored page's stamp so later scripts
    /// target it.
    /// </summary>
    private static async Task<bool> RestoreSearchAfterCartAsync(
        SupplierAccount account, ResultPage page, B2bPortalAddress address, Uri resultsUri,
        PortalCartRows layout, PortalCartProfile profile, string code, string? brandedCode,
        LearnedPortalCart.ReplayIdentity identity, CancellationToken cancellation)
    {
        var browser = page.Browser;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var token = timeout.Token;
            async Task<bool> ResultsMatchAsync()
            {
                var product = profile.Product;
                // A fresh capture supplies the restored page's stamp. The row probe must answer
                // "matched" on that stamp before it replaces page.Stamp.
                var restoredPage = await CaptureResultPageAsync(browser, address, token);
                if (restoredPage is null || await browser.ExecuteScriptAsync(LearnedPortalCart.AddScript(
                        address, product, code, 0, product.DoubleClickRow is not null, brandedCode,
                        restoredPage.Stamp, true, profile.Reused, false, identity)).WaitAsync(token) != "\"matched\"")
                {
                    return false;
                }
                page.Stamp = restoredPage.Stamp;
                return true;
            }
            // OpenCartViewAsync is given the results URI here, and the row check runs only after
            // it reports success.
            if (await OpenCartViewAsync(browser, address, resultsUri, layout, profile.Open, token))
            {
                return await ResultsMatchAsync();
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException
            or JsonException or TimeoutException)
        {
            // Leave the original results visible when navigation support changes.
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
        }
        // Reached on a listed failure or on this method's own ten-second timeout. Cancellation by
        // the caller is not caught and propagates.
        return false;
    }
    /// <summary>
    /// Polls up to 24 times, sleeping 100 ms after each of the first 8 reads and 200 ms after the
    /// other 16, about 4 seconds of waiting in all. It returns the first count that
    /// ReadCartQuantityAsync accepts, or null.
    /// </summary>
    private static async Task<long?> WaitForCartQuantityAsync(
        CoreWebView2 browser, B2bPortalAddress address, PortalCartRows layout,
        string code, string? brandedCode, long? minimum, CancellationToken token, bool strict = false)
    {
        for (var attempt = 0; attempt < 24; attempt++)
        {
            var count = await ReadCartQuantityAsync(browser, address,
                layout, code, brandedCode, minimum, strict, token);
            if (count.HasValue)
            {
                return count;
            }
            // The delay honours the token, so a timeout or cancellation ends polling with an
            // exception rather than null.
            await Task.Delay(attempt < 8 ? 100 : 200, token);
        }
        return null;
    }
    /// <summary>
    /// Web defaults give camel-case, case-insensitive names, matching the lower-case keys the
    /// sale-quantity script emits.
    /// </summary>
    private static readonly JsonSerializerOptions QuantityJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns this code's cart quantity only when the browser is on the trained cart route and a
    /// rows snapshot can be read.
    /// </summary>
    private static async Task<long?> ReadCartQuantityAsync(
        CoreWebView2 browser, B2bPortalAddress address, PortalCartRows layout,
        string code, string? brandedCode, long? minimum, bool strict, CancellationToken token)
    {
        if (PortalCartProfiles.Route(address, browser.Source) != layout.Route)
        {
            return null;
        }
        var snapshot = LearnedPortalCart.ReadRowsSnapshot(
            await browser.ExecuteScriptAsync(LearnedPortalCart.RowsScript(
                address, layout.Route, null, layout, strict)).WaitAsync(token));
        if (snapshot is null)
        {
            return null;
        }
        var count = LearnedPortalCart.TryCartQuantity(snapshot, code, brandedCode);
        // With a minimum, the count is returned only once it reaches that value; minimum 5 with
        // count 4 gives null, so the caller keeps polling. Without a minimum, the count is
        // returned only when no row in the snapshot was unreadable.
        return minimum is { } required && count >= required && count.HasValue ||
            minimum is null && snapshot.Unreadable == 0 ? count : null;
    }
    /// <summary>
    /// Builds a Result with no offers that directs the user to the search training step.
    /// </summary>
    private static Result SearchTrainingRequired(string status = SetupRequired) => new(
        status, [])
    { Training = PortalTrainingStep.Search };

    /// <summary>
    /// Uses the learned replay when it is allowed and a profile exists. Otherwise it opens the
    /// search page, injects SubmitSearchScript and waits for the first response seen by a
    /// B2bPortalResults listener.
    /// </summary>
    public static async Task<Result> RunAsync(
        SupplierAccount account, string reference, CancellationToken cancellation,
        CoreWebView2? signedInBrowser = null, B2bPortalResults? signedInResults = null,
        Uri? knownSearchPage = null, bool useLearnedProfile = true,
        Action<IReadOnlyList<PartOffer>>? onOffers = null, bool restoreSession = true)
    {
        if (useLearnedProfile && signedInBrowser is not null &&
            PortalSearchProfiles.Local.Find(account) is { } profile)
        {
            return await RunLearnedAsync(signedInBrowser, new(account.PortalUrl), account, profile,
                reference, cancellation, onOffers);
        }

        var responses = signedInResults;
        // Continuations run asynchronously, so the awaiting code never runs inline inside the
        // listener's Received event. TrySetResult keeps only the first response.
        var results = new TaskCompletionSource<B2bPortalResults.Response>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void Received(B2bPortalResults.Response response) => results.TrySetResult(response);
        var timeoutMessage = SetupRequired;
        // Maps a timeout to a message. With a listener, it separates a request that was sent but
        // never answered from one that was never sent.
        Result TimedOut()
        {
            if (responses is not null)
            {
                return responses.SearchRequestSent
                    ? new Result("Portalın arama isteği gönderildi, ancak zamanında yanıt gelmedi.", [])
                    : SearchTrainingRequired("Portal ürün isteği göndermedi. Paneli Eğit’te Ürün arama adımını yenileyin.");
            }
            if (timeoutMessage == SetupRequired)
            {
                return SearchTrainingRequired(SetupRequired);
            }
            return timeoutMessage == LoginRequired().Status ? LoginRequired() : new Result(timeoutMessage, []);
        }
        // Without a signed-in browser there is no page to search.
        if (signedInBrowser is null)
        {
            return SearchTrainingRequired();
        }
        var address = new B2bPortalAddress(account.PortalUrl);
        // A caller-supplied listener is reused; otherwise one is created here and disposed in
        // finally.
        responses ??= new(signedInBrowser, address, account.Supplier);
        responses.Received += Received;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 30-second cap covers navigation, submission and the wait for a response.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            var requestedPage = knownSearchPage ?? new Uri(signedInBrowser.Source);
            var opened = await NavigateToSearch(signedInBrowser, requestedPage, timeout.Token);
            if (!opened.Success)
            {
                // HTTP 401 and 403 mean the session needs sign-in; any other navigation failure is
                // treated as an untrained search.
                return opened.HttpStatus is 401 or 403 ? LoginRequired() : SearchTrainingRequired();
            }
            var submitted = await SubmitSearchAsync(signedInBrowser, address.Origin, reference, timeout.Token);
            // Every status other than 'started', such as 'missing-input' or 'command-disabled',
            // sends the user to search training.
            if (submitted != "started")
            {
                return SearchTrainingRequired();
            }
            // The first response raised through Received is described against the searched
            // reference.
            return Describe(await results.Task.WaitAsync(timeout.Token), reference);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only the local 30-second timeout reaches here; cancellation by the caller
            // propagates.
            return TimedOut();
        }
        finally
        {
            // The handler is always detached. Only a listener created in this call is disposed,
            // because one passed in stays with the caller.
            responses.Received -= Received;
            if (!ReferenceEquals(responses, signedInResults))
            {
                responses.Dispose();
            }
        }
    }

    /// <summary>Plays the confirmed path and reads this search's result rows.</summary>
    internal static async Task<Result> RunLearnedAsync(
        CoreWebView2 browser, B2bPortalAddress address, SupplierAccount account,
        PortalSearchProfile profile, string query, CancellationToken cancellation,
        Action<IReadOnlyList<PartOffer>>? onOffers = null)
    {
        // A stored route that does not pass IsRoute cannot be replayed.
        if (!PortalSearchProfiles.IsRoute(profile.Route))
        {
            return SearchTrainingRequired();
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 30-second cap bounds every retry loop below, including step replay, which otherwise
        // retries until a step plays.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var token = timeout.Token;
        var entry = new Uri(account.PortalUrl);
        // status always holds the message for the stage in progress, so a timeout reports where
        // the replay stopped.
        var status = "Kayıtlı arama ekranı açılamadı.";
        string? CurrentRoute() => PortalSearchProfiles.Route(address, browser.Source, true);
        async Task<bool> OnLoginPageAsync() =>
            (await PortalSignIn.ReadPageAsync(browser, address, token)).Page is PortalPage.Login or PortalPage.SignedOut;
        try
        {
            var steps = profile.Steps ?? [];
            // A search field that is already selected or filled on the trained route means the
            // menu steps can be skipped.
            var ready = CurrentRoute() == profile.Route
                ? await LearnedPortalSearch.ReadAsync(
                    browser, address, profile.Route, token, profile.Layout, query, false, true, null, "focus")
                : null;
            var alreadyOpen = ready?.Controls is not null && ready.ReplayStatus is "selected" or "filled";
            // Menu steps are replayed only when there are steps, a valid start route, and the
            // search screen is not already open. The browser navigates to the start route unless
            // it is already there.
            if (steps.Length > 0 && profile.StartRoute is { } start && PortalSearchProfiles.IsRoute(start) && !alreadyOpen)
            {
                (bool Success, int HttpStatus) opened = CurrentRoute() == start
                    ? (true, 0)
                    : await NavigateToSearch(browser, new Uri(entry, start), token);
                if (!opened.Success)
                {
                    return opened.HttpStatus is 401 or 403
                        ? LoginRequired() : SearchTrainingRequired(status + " Paneli Eğit’te Ürün arama adımını yenileyin.");
                }
                status = "Kayıtlı menü adımı bulunamadı. Kaydı portalın ana sayfasından yeniden başlatın.";
                foreach (var step in steps)
                {
                    // A step that fails is retried every 250 ms until it plays, a login page
                    // appears or the timeout fires. Each played step is followed by a 300 ms
                    // pause.
                    while (!await LearnedPortalSearch.PlayStepAsync(browser, address, step, token))
                    {
                        if (await OnLoginPageAsync())
                        {
                            return LoginRequired();
                        }
                        await Task.Delay(250, token);
                    }
                    await Task.Delay(300, token);
                }
            }
            else if (CurrentRoute() != profile.Route)
            {
                // Without replayable steps, the browser goes straight to the trained search route
                // when it is not already there.
                var reopen = await NavigateToSearch(browser, new Uri(entry, profile.Route), token);
                if (!reopen.Success)
                {
                    return reopen.HttpStatus is 401 or 403
                        ? LoginRequired() : SearchTrainingRequired(status + " Paneli Eğit’te Ürün arama adımını yenileyin.");
                }
            }
            status = "Kayıtlı arama kutusu veya arama komutu bulunamadı.";
            // A JSON results endpoint in the layout makes results come from the portal's response
            // instead of page rows. It is prepared before anything is typed.
            using var jsonRows = profile.Layout?.JsonRows is { } endpoint
                ? new PortalJsonResults(browser, address, endpoint) : null;
            if (jsonRows is not null)
            {
                await jsonRows.PrepareAsync(token);
            }
            LearnedPortalSearch.Snapshot? before;
            DateTimeOffset searchStarted;
            // Repeats until the query is in the field and, when required, submitted. Each pass
            // checks for a login page first, and a failed pass waits 350 ms.
            while (true)
            {
                if (await OnLoginPageAsync())
                {
                    return LoginRequired();
                }
                var focused = await LearnedPortalSearch.ReadAsync(
                    browser, address, profile.Route, token, profile.Layout, query, false, true, null, "focus");
                // The status text records why the last focus attempt fell short, for use if the
                // timeout fires.
                status = focused?.ReplayStatus switch
                {
                    "field-missing" => "Arama ekranı açıldı ancak kayıtlı arama kutusu bulunamadı.",
                    "focus-lost" => "Portal arama kutusuna odaklanılamadı.",
                    null => "Kayıtlı arama sayfasına ulaşılamadı.",
                    _ => "Ürün kodu arama kutusuna yazılamadı."
                };
                // The start time is taken before the baseline snapshot and is later passed to the
                // JSON results wait.
                searchStarted = DateTimeOffset.UtcNow;
                // This snapshot of the page before searching is the baseline passed to the DOM
                // results wait.
                before = await LearnedPortalSearch.ReadAsync(
                    browser, address, profile.Route, token, profile.Layout, null, true, false, null, null);
                if (before is null)
                {
                    await Task.Delay(350, token);
                    continue;
                }
                // 'selected' means the field has focus but the query still has to be typed; that
                // is done with browser input, and only while still on the trained route. 'filled'
                // means the query is already in place.
                if (focused?.ReplayStatus == "selected" && CurrentRoute() == profile.Route)
                {
                    await LearnedPortalSearch.SendBrowserInputAsync(browser, query, token);
                }
                else if (focused?.ReplayStatus != "filled")
                {
                    await Task.Delay(350, token);
                    continue;
                }

                // When the portal does not search on its own, the submit step either reports
                // 'enter-ready', answered with Enter on the trained route, or must report that it
                // submitted the search itself.
                if (!(profile.Layout?.AutoSearch ?? false))
                {
                    var submitted = await LearnedPortalSearch.ReadAsync(
                        browser, address, profile.Route, token, profile.Layout, query, false, true, null, "submit");
                    if (submitted?.ReplayStatus == "enter-ready" && CurrentRoute() == profile.Route)
                    {
                        await LearnedPortalSearch.SendBrowserEnterAsync(browser, token);
                    }
                    else if (submitted is not { Submitted: true })
                    {
                        status = submitted?.ReplayStatus == "command-not-ready"
                            ? "Ürün kodu yazıldı ancak kayıtlı Ara düğmesi kullanılamadı."
                            : "Portal arama kutusuna yazılan kodu kabul etmedi.";
                        await Task.Delay(350, token);
                        continue;
                    }
                }
                break;
            }

            status = "Arama başlatıldı ancak yeni sonuç listesi doğrulanamadı.";
            StockCodeReport? replayReport = null;
            IReadOnlyList<PartOffer> offers;
            // JSON results are read from responses after searchStarted and also carry a code
            // report. Otherwise rows are awaited on the result route, falling back to the search
            // route.
            if (jsonRows is not null)
            {
                var result = await jsonRows.WaitAsync(searchStarted, null, token);
                offers = result.Offers(account.Supplier, new Uri(browser.Source));
                replayReport = result.CodeReport;
            }
            else
            {
                var rows = (await LearnedPortalSearch.WaitForResultsAsync(
                        browser, address, before, profile.Layout, profile.ResultRoute ?? profile.Route, token,
                        null, true))?.Rows;
                // No rows within the wait is treated as an untrained search.
                if (rows is null)
                {
                    return SearchTrainingRequired();
                }
                offers = LearnedPortalSearch.Offers(rows, account.Supplier, new Uri(browser.Source));
            }
            // onOffers receives the offers before the Result is returned.
            onOffers?.Invoke(offers);
            return new Result(
                offers.Count == 0 ? $"{query} için sonuç bulunamadı." : $"{query} için {offers.Count} sonuç", offers)
            { Completed = true, CodeReport = replayReport };
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only the local timeout reaches here, and the current status says which stage
            // stopped.
            return SearchTrainingRequired(status + " Paneli Eğit’te Ürün arama adımını yenileyin.");
        }
        catch (TimeoutException)
        {
            return SearchTrainingRequired(status + " Paneli Eğit’te Ürün arama adımını yenileyin.");
        }
    }
    /// <summary>
    /// Turns SubmitSearchScript into a call by appending the JSON-encoded origin and reference,
    /// then decodes the returned status string. JSON encoding keeps quotes in the reference from
    /// breaking the script.
    /// </summary>
    internal static async Task<string?> SubmitSearchAsync(
        CoreWebView2 browser, string origin, string reference, CancellationToken cancellation) =>
        JsonSerializer.Deserialize<string>(
            await browser.ExecuteScriptAsync(SubmitSearchScript + $"({JsonSerializer.Serialize(origin)},{JsonSerializer.Serialize(reference)})").WaitAsync(cancellation));

    /// <summary>
    /// Reads the portal's current results page, without accepting the product code typed into
    /// the normal search field as an already-loaded product page.
    /// </summary>
    internal static async Task<ResultPage?> CaptureResultPageAsync(
        CoreWebView2 browser, B2bPortalAddress address, CancellationToken cancellation,
        bool readQuery = false)
    {
        // A page off the portal origin is never captured.
        if (!address.IsSameOrigin(browser.Source))
        {
            return null;
        }
        try
        {
            // The stamp joins performance.timeOrigin with the URL, so a new document load or a URL
            // change gives a different stamp. The query is read only with readQuery, trimmed, and
            // kept only when 1 to 100 characters long.
            var script = $$"""
(() => {
    if (location.origin !== {{JsonSerializer.Serialize(address.Origin)}}) return null;
    {{(readQuery ? "const visible = element => element.getClientRects().length > 0\r\n    && !element.closest('[hidden],[inert],[aria-hidden=true]')\r\n    && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })\r\n        ?? getComputedStyle(element).visibility === 'visible');" + SearchControls : "")}}
    const query = {{(readQuery ? "findProductField()?.value.trim()" : "null")}};
    return { Stamp: String(performance.timeOrigin) + '|' + location.href,
        Query: query?.length > 0 && query.length <= 100 ? query : null };
})()
""";
            // The script returns an object, which ExecuteScriptAsync encodes once. The null from
            // the origin check deserializes to null and yields no page.
            var state = JsonSerializer.Deserialize<ResultPageState>(
                await browser.ExecuteScriptAsync(script).WaitAsync(cancellation));
            return state is null ? null : new ResultPage(browser, state.Stamp) { Query = state.Query };
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Performs one search against an ephemeral results session and returns that session, so the
    /// caller can add the exact row without repeating the search. A later search invalidates it.
    /// </summary>
    internal static async Task<Result> RunKeepingResultPageAsync(
        SupplierAccount account, string query, SupplierPortal portal, Action<ResultPage> keep,
        Action<IReadOnlyList<PartOffer>>? onOffers, CancellationToken cancellation)
    {
        var address = portal.Address;
        var browser = portal.Session;
        // A trained profile selects the replay path; otherwise the generic search runs in the same
        // session.
        var result = PortalSearchProfiles.Local.Find(account) is { } profile
            ? await RunLearnedAsync(browser, address, account, profile, query, cancellation, onOffers)
            : await RunAsync(account, query, cancellation, browser, onOffers: onOffers);
        // No offers means there is no row to add later, so no page is kept.
        if (result.Offers.Count == 0)
        {
            return result;
        }
        // readQuery stores the text in the search field along with the page.
        var page = await CaptureResultPageAsync(browser, address, cancellation, readQuery: true);
        if (page is not null)
        {
            keep(page);
        }
        return result;
    }

    /// <summary>
    /// Outcome of an add-to-cart attempt shown to the user. BlockResubmission and Training steer
    /// what the user may do next.
    /// </summary>
    internal sealed record CartResult(
        string Message, bool BlockResubmission = false, PortalTrainingStep? Training = null,
        bool AdditionConfirmed = false,
        Func<Task<bool>>? RestoreResults = null)
    {
        /// <summary>
        /// Returns null unless the addition was confirmed. Otherwise it returns the
        /// recommendation's savings message, or its no-savings message when that is null, or null
        /// when there is no recommendation.
        /// </summary>
        internal string? SavingsStatus(PriceRecommendation? recommendation, int quantity)
        {
            if (!AdditionConfirmed)
            {
                return null;
            }
            return recommendation?.SavingsMessage(quantity, true) ??
                recommendation?.NoSavingsMessage(quantity);
        }
    }
    /// <summary>
    /// Results session that a cart add is bound to. Stamp identifies the loaded document and is
    /// replaced when the results are restored.
    /// </summary>
    internal sealed class ResultPage(
        CoreWebView2 browser, string stamp, CoreWebView2Controller? controller = null) : IDisposable
    {
        /// <summary>
        /// Only a controller passed in is closed on Dispose; the browser itself is not disposed
        /// here.
        /// </summary>
        private CoreWebView2Controller? ownedController = controller;

        internal CoreWebView2 Browser { get; } = browser;
        internal string Stamp { get; set; } = stamp;
        internal string? Query { get; set; }
        internal Uri? SearchPage { get; set; }
        internal B2bPortalResults? SearchResults { get; set; }
        public void Dispose()
        {
            // COM and invalid-operation errors raised while closing are ignored, so disposal does
            // not throw them.
            try { ownedController?.Close(); }
            catch (Exception exception) when (exception is COMException or InvalidOperationException) { }
        }
    }
    /// <summary>
    /// Shape of the capture script's object. Property names match its keys exactly, as default
    /// options are case-sensitive.
    /// </summary>
    private sealed record ResultPageState(string Stamp, string? Query);
}
