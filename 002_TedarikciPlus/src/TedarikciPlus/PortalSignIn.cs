/*
 * Decides whether a supplier portal session in a WebView2 browser can be restored, and reads which
 * sign-in state the current page is in. It does this by running injected JavaScript that checks
 * visible controls, links and password boxes. A small marker file, named from a hash of the portal
 * URL and sign-in revision, records that a login was saved. TryRestoreAsync only replays the
 * learned sign-in form when that marker exists. ReadPageAsync and ReadSignInIssueAsync only
 * inspect the page; neither one submits anything.
 */
using Microsoft.Web.WebView2.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TedarikciPlus;

/// <summary>
/// Restores a protected portal session only on the configured portal and saved sign-in adapter.
/// </summary>
static class PortalSignIn
{
    /// <summary>
    /// An arrow function that takes the expected origin and returns null when the page belongs to
    /// another origin. A visible, enabled verification input or a visible non-invisible CAPTCHA
    /// widget wins over any error text. Error texts are trimmed and whitespace-collapsed,
    /// duplicates are removed, and at most three are joined and cut to 420 characters.
    /// </summary>
    internal const string SignInIssueScript = """
        origin => {
            if (location.origin !== origin) return null;
            const visible = el => !!el.getClientRects().length && getComputedStyle(el).display !== 'none'
                && getComputedStyle(el).visibility !== 'hidden';
            const verification = [...document.querySelectorAll('input')].some(el => visible(el) && !el.disabled
                && /one-time-code|captcha|verification|dogrulama|doğrulama|otp|sms|security.?code/i.test(
                    [el.name, el.id, el.placeholder, el.autocomplete].join(' ')))
                || [...document.querySelectorAll('.g-recaptcha,.h-captcha,.cf-turnstile,iframe[src*=captcha i],iframe[src*=turnstile i]')]
                    .some(el => visible(el) && el.getAttribute('data-size') !== 'invisible' && !el.closest('.grecaptcha-badge'));
            if (verification) return {Kind:'verification', Message:'Portal güvenlik doğrulaması istiyor. CAPTCHA, SMS veya doğrulama kodu adımını giriş ekranında tamamlayın.'};
            const errors = [...document.querySelectorAll('[role=alert],.alert-danger,.validation-summary-errors,.field-validation-error,.invalid-feedback,.toast-error,.error-message')]
                .filter(visible).map(el => (el.innerText || '').trim().replace(/\s+/g,' ')).filter(text => text.length > 3);
            return errors.length ? {Kind:'error', Message:[...new Set(errors)].slice(0,3).join(' ').slice(0,420)} : null;
        }
        """;

    // More ordinary pages also follow an in-place AJAX update. Wait until a real portal surface exists
    // rather than measuring a neighbour's far-off-screen tab as the active page.
    internal const string VisibleControl = """
            const visible = element => element.getClientRects().length > 0
                && !element.closest('[hidden],[inert],[aria-hidden=true]')
                && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
                    ?? getComputedStyle(element).visibility === 'visible');
            """;

    /// <summary>
    /// Built by concatenation so that `visible` from VisibleControl is defined before `editable`
    /// uses it. normalize folds Turkish text for ASCII regexes: "Çıkış" lowercases with tr-TR to
    /// "çıkış", NFD plus mark removal gives "cıkıs", and replacing ı gives "cikis".
    /// </summary>
    const string PageSignals = VisibleControl + """
            const editable = field => visible(field) && !field.disabled && !field.readOnly;
            const normalize = value => value.toLocaleLowerCase('tr-TR').normalize('NFD')
                .replace(/\p{M}/gu, '').replace(/ı/g, 'i');
            const passwords = [...document.querySelectorAll('input[type=password]')].filter(editable);
            """;

    /// <summary>
    /// The $$ raw string keeps single braces as JavaScript and splices PageSignals in through {{
    /// }}. The page counts as signed in when it has a usable product field, a logout control, or
    /// both a search link and a basket/orders/account link. A visible editable password box yields
    /// 'credentials' unless the page is signed in and off a login path. CanSearch also needs
    /// exactly one matching search command next to the field. A page that matches none of these
    /// rules stays 'loading'.
    /// </summary>
    internal const string PageScript = $$"""
            ((origin) => {
                const status = State => ({ State, CanSearch: false, SearchUrl: null });
                if (location.origin !== origin || document.readyState === 'loading') return status('loading');
                {{PageSignals}}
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
            const controls = [...document.querySelectorAll('a,button,input[type=submit],form[action],[role=button],[role=menuitem]')];
            const words = element => [element.textContent, element.value, element.title, element.getAttribute('aria-label')]
                .filter(Boolean).map(value => normalize(value.trim().replace(/\s+/g, ' ')));
            const sameOriginLink = element => {
                try {
                    const href = element.getAttribute('href') || element.getAttribute('action');
                    if (!href || href.startsWith('#')) return null;
                    const url = new URL(href, location.href);
                    return url.origin === origin ? url : null;
                } catch { return null; }
            };
            const logout = controls.some(control => {
                const url = sameOriginLink(control);
                const action = normalize([control.id, control.getAttribute('name'),
                    control.getAttribute('onclick'), control.getAttribute('data-action')].join(' '));
                return (url && /\/(?:log[-_]?out|log[-_]?off|sign[-_]?out|cikis|oturum[-_]?kapat)(?:\/|$)/.test(normalize(url.pathname)))
                    || (visible(control) && (words(control).some(value =>
                        /^(?:cikis(?: yap)?|guvenli cikis|oturumu kapat|log ?out|log ?off|sign ?out)$/.test(value))
                        || /(?:^|\W)(?:logout|logoff|signout|cikisyap)(?:\W|$)/.test(action)));
            });
            const loginPath = /\/(?:login|log-in|signin|sign-in|giris)(?:\/|$)/i;
            const links = controls.map(control => ({ control, url: sameOriginLink(control) })).filter(link => link.url);
            const search = links.find(({ url }) => /\/web\/b2b\/search\/?$/i.test(url.pathname))
                ?? links.find(({ control }) => visible(control) && words(control).some(value =>
                    /^(?:urun ara(?:ma)?|parca ara(?:ma)?|stok ara(?:ma)?|(?:urun|parca|stok) sorgula(?:ma)?|stok fiyat sorgulama|product search)$/.test(value)));
            const privateLink = links.some(({ url }) => /\/web\/b2b\/(?:basket|cart|orders?|account|invoices?)(?:\/|$)/i.test(url.pathname));
            const signedIn = !!(field || logout || (search && privateLink));
            if (passwords.length > 0 && (!signedIn || loginPath.test(location.pathname)))
                return status('credentials');
            if (signedIn)
                return { State: 'signed-in', CanSearch: !!(field && findProductCommand(field)), SearchUrl: search?.url.href ?? null };
            if (loginPath.test(location.pathname) || links.some(({ control, url }) =>
                visible(control) && loginPath.test(url.pathname) && words(control).some(value =>
                    /^(?:giris(?: yap)?|bayi girisi|oturum ac|log ?in|sign ?in)$/.test(value))))
                return status('signed-out');
            return status('loading');
            })
            """;

    /// <summary>
    /// A process-wide set of account Ids, shared by every caller of this static class; ResetAttempt
    /// clears one account's entry.
    /// </summary>
    static readonly HashSet<Guid> Attempts = new();

    internal static void ResetAttempt(SupplierAccount account) => Attempts.Remove(account.Id);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the source must be on the portal origin and then
    /// either be a request-supported account on a login page, or have a learned profile whose Route
    /// equals the URL's absolute path.
    /// </summary>
    internal static bool CanUseLearnedForm(SupplierAccount account, B2bPortalAddress address, string source) =>
        address.IsSameOrigin(source) && (RequestPortal.Supports(account) && address.IsLoginPage(source) ||
        PortalSignInProfiles.Local.Find(account) is { } profile && new Uri(source).AbsolutePath == profile.Route);

    internal static void Remember(SupplierAccount account)
    {
        // With an empty password no marker is written, so TryRestoreAsync later finds nothing to
        // restore for this account.
        if (account.Password.Length == 0) return;
        // The marker contains no credentials. It only records that a login was saved for this portal revision.
        string path = AuthorizationPath(account);
        try
        {
            // The marker lives inside the account's profile folder, which may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // OpenOrCreate with no writes leaves an empty file, or leaves an existing one
            // untouched; only the file's existence matters.
            using var stream = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Hashing PortalUrl and SignInRevision together means a changed URL or a new revision points
    /// to a different file name, so an older marker no longer counts. The name is "signin-"
    /// followed by 64 uppercase hex characters.
    /// </summary>
    internal static string AuthorizationPath(SupplierAccount account) => Path.Combine(
        SupplierPortal.ProfileFolder(account),
        "signin-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.PortalUrl + "|" + account.SignInRevision))));

    /// <summary>
    /// Returns true at once when no marker exists, because there is no saved login to replay.
    /// Otherwise it submits the learned form, and only the "submitted" and "already-authenticated"
    /// outcomes count as restored.
    /// </summary>
    internal static async Task<bool> TryRestoreAsync(CoreWebView2 browser, B2bPortalAddress address,
        SupplierAccount account, CancellationToken cancellation) =>
        !File.Exists(AuthorizationPath(account)) ||
        await UseFormAsync(browser, address, account, true, cancellation) is "submitted" or "already-authenticated";

    internal static async Task<string?> UseFormAsync(CoreWebView2 browser, B2bPortalAddress address,
        SupplierAccount account, bool submit, CancellationToken cancellation)
    {
        // A null result means the browser has left the portal origin; TryRestoreAsync treats this
        // as not restored.
        if (!address.IsSameOrigin(browser.Source)) return null;
        cancellation.ThrowIfCancellationRequested();
        // Without a learned sign-in profile for this account, the form cannot be filled, and
        // "unsupported" is reported.
        if (PortalSignInProfiles.Local.Find(account) is not { } profile) return "unsupported";
        return await LearnedPortalSignIn.UseAsync(browser, address, account, profile, submit, cancellation);
    }

    // A saved login that is still visible is not a completed portal sign-in. Keep the session preparing
    // until the site reports its signed-in search shell rather than, for example, ordinary navigation.
    internal static async Task<PortalObservation> ReadPageAsync(CoreWebView2 browser,
        B2bPortalAddress address, CancellationToken cancellation)
    {
        // Any off-origin page is reported as Loading rather than signed out, so callers keep
        // waiting.
        if (!address.IsSameOrigin(browser.Source)) return new(PortalPage.Loading);
        // This portal can redirect its search result to its POST return view; that view is still authenticated.
        if (address.Origin == "https://b2b.otoismail.com.tr" && await browser.ExecuteScriptAsync(
            "!document.querySelector('input[type=password]') && /^\\/(Arama|Sepet)(?:\\/|$)/i.test(location.pathname) && !!document.querySelector('input[name=__RequestVerificationToken]')")
            .WaitAsync(cancellation) == "true") return new(PortalPage.SignedIn, true, address.SearchPage);
        // This portal's menu can show a logout link on the login page; its absent password box proves the POST session.
        if (address.Origin == "https://b2b.parcabul.com.tr" && await browser.ExecuteScriptAsync(
            "!document.querySelector('#txtCustomerPassword') && !!document.querySelector('a[href*=\"Search.aspx\"],#txtGeneralSearch,#tblCart')")
            .WaitAsync(cancellation) == "true") return new(PortalPage.SignedIn, true, address.SearchPage);
        // PageScript evaluates to a function, so appending the JSON-quoted origin calls it.
        // ExecuteScriptAsync returns the result as JSON text, which maps onto PageSignalsResult.
        var result = JsonSerializer.Deserialize<PageSignalsResult>(await browser.ExecuteScriptAsync(
            PageScript + $"({JsonSerializer.Serialize(address.Origin)})")
            .WaitAsync(cancellation));
        // Any unexpected or missing state, including a null result, maps to Loading.
        PortalPage page = result?.State switch
        {
            "credentials" => PortalPage.Credentials,
            "signed-out" => PortalPage.SignedOut,
            "signed-in" => PortalPage.SignedIn,
            _ => PortalPage.Loading
        };
        // A search URL is kept only when it is on the portal's own origin; otherwise the
        // observation carries no search page.
        Uri? searchPage = address.IsSameOrigin(result?.SearchUrl) ? new(result!.SearchUrl!) : null;
        // CanSearch is reported only for a signed-in page, even if the script set it on another
        // state.
        return new(page, page == PortalPage.SignedIn && result?.CanSearch == true, searchPage);
    }

    internal static async Task<SignInIssue?> ReadSignInIssueAsync(CoreWebView2 browser,
        B2bPortalAddress address, CancellationToken token)
    {
        // The parentheses turn the arrow-function literal into an expression that can be called
        // directly with the origin argument.
        const string script = "(" + SignInIssueScript + ")";
        string json = await browser.ExecuteScriptAsync(script + $"({JsonSerializer.Serialize(address.Origin)})")
            .WaitAsync(token);
        // When the script returns null (a foreign origin or no issue), the JSON text is "null" and
        // the method returns null.
        return JsonSerializer.Deserialize<SignInIssue>(json);
    }

    /// <summary>
    /// Kind is either "verification" or "error", as produced by SignInIssueScript.
    /// </summary>
    internal sealed record SignInIssue(string Kind, string Message);

    /// <summary>
    /// Mirrors the object PageScript returns; its property names must match the script's State,
    /// CanSearch and SearchUrl keys.
    /// </summary>
    sealed record PageSignalsResult(string State, bool CanSearch, string? SearchUrl);
}

/// <summary>Portal state visible to native code.</summary>
readonly record struct PortalObservation(PortalPage Page, bool CanSearch = false, Uri? SearchPage = null);

/// <summary>What the supplier portal's page shows; <see cref="Unknown"/> until it is first read.</summary>
enum PortalPage { Unknown, Loading, Login, SignedOut, Credentials, Blocked, SignedIn, Unavailable, AddressRequired }
