/*
 * Teaches and later replays a login on a supplier portal inside a WebView2 page. RecordScript
 * builds a call to the Recorder script, which waits in the page for one click on a suitable field
 * or button, describes that element and posts it back; ReadCapture then checks the posted message
 * against the expected origin, id, stage and route. UseAsync runs the Replay script with a saved
 * profile and the account's credentials: it finds each learned control again, fills in the values,
 * optionally clicks the learned button, and returns a status string. FailureMessage turns those
 * status strings into user-facing text. The Locate text is embedded in both scripts, so a control
 * the recorder described is resolved by exactly the same rules during replay.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static class LearnedPortalSignIn
{
    /// <summary>
    /// Optional chaining makes this a no-op when no recorder is installed; otherwise stop removes
    /// both capture listeners and the global. The trailing true gives ExecuteScriptAsync a plain
    /// JSON result.
    /// </summary>
    internal const string StopScript = "window.__tedarikciSignInRecorder?.stop(); true";
    /// <summary>
    /// find resolves a control only when it matches exactly one element and that element's tag
    /// equals control.Tag; anything else yields null. Attribute 'path' treats Name as a CSS
    /// selector, and the catch turns an invalid selector into null. Any other attribute is compared
    /// among elements of that tag. Example: {Tag:'input', Attribute:'id', Name:'pwd'} on a page
    /// with two inputs whose id is 'pwd' returns null.
    /// </summary>
    private const string Locate = """
const find = control => {
    if (!control) return null;
    let matches;
    try {
        matches = control.Attribute === 'path' ? [...document.querySelectorAll(control.Name)]
            : [...document.getElementsByTagName(control.Tag)].filter(element => element.getAttribute(control.Attribute) === control.Name);
    } catch { return null; }
    return matches.length === 1 && matches[0].tagName.toLowerCase() === control.Tag ? matches[0] : null;
};
""";

    // Field selectors intentionally exclude buttons; the next stage records exactly one button.
    internal const string Recorder = """
((origin, id, stage) => {
    window.__tedarikciSignInRecorder?.stop();
    if (location.origin !== origin || document.readyState === 'loading' || stage === 'stop') return false;
    const visible = element => element.getClientRects().length > 0
        && !element.closest('[hidden],[inert],[aria-hidden=true]')
        && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
            ?? getComputedStyle(element).visibility === 'visible');
""" + "\n    " + Locate + "\n" + """
    const describe = element => {
        const Tag = element.tagName.toLowerCase();
        for (const Attribute of ['id', 'name', 'data-testid']) {
            const Name = element.getAttribute(Attribute);
            const control = { Tag, Attribute, Name };
            if (Name && Name.length <= 300 && find(control) === element) return control;
        }
        const parts = [];
        for (let node = element; node && node !== document.body; node = node.parentElement) {
            const tag = node.tagName.toLowerCase();
            const siblings = [...node.parentElement.children].filter(sibling => sibling.tagName === node.tagName);
            parts.unshift(tag + ':nth-of-type(' + (siblings.indexOf(node) + 1) + ')');
            if (parts.length > 18) return null;
        }
        const control = { Tag, Attribute: 'path', Name: 'html>body>' + parts.join('>') };
        return find(control) === element ? control : null;
    };
    const click = event => {
        const element = stage === 'submit' ? event.target.closest('button,input[type=submit],input[type=button],a,[role=button]')
            : event.target.closest('input') ?? event.target.closest('label')?.control;
        if (!element || !visible(element) || element.disabled || element.readOnly) return;
        if (stage === 'password' ? element.type !== 'password'
            : stage !== 'submit' && !['text', 'search', 'email', 'number', 'tel'].includes(element.type)) return;
        event.preventDefault();
        event.stopImmediatePropagation();
        const control = describe(element);
        if (!control) return;
        window.__tedarikciSignInRecorder.stop();
        window.chrome.webview.postMessage({ id, kind: 'signin-control', stage, route: location.pathname, control });
    };
    const blockSubmit = event => { event.preventDefault(); event.stopImmediatePropagation(); };
    document.addEventListener('click', click, true);
    document.addEventListener('submit', blockSubmit, true);
    window.__tedarikciSignInRecorder = { stop: () => {
        document.removeEventListener('click', click, true);
        document.removeEventListener('submit', blockSubmit, true);
        delete window.__tedarikciSignInRecorder;
    } };
    return true;
})
""";

    /// <summary>
    /// Returns the capture only if it came from the portal origin, echoes the id and stage the
    /// recorder was started with, was taken on the page now shown, and names a well-formed control;
    /// otherwise it returns null.
    /// </summary>
    internal static Capture? ReadCapture(string json, B2bPortalAddress address, string source, string id, string stage)
    {
        // The origin is checked before parsing, so a message from any other origin is dropped
        // without being deserialized.
        if (!address.IsSameOrigin(source)) return null;
        // The Web defaults match property names case-insensitively. This lets the lowercase keys
        // posted by the script (id, kind, stage, route) and the capitalised control keys (Tag,
        // Attribute, Name) both bind to the record.
        var capture = JsonSerializer.Deserialize<Capture>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Route is compared with the source's AbsolutePath, which corresponds to location.pathname
        // in the script. Every stage other than "submit" must resolve to an input, matching the
        // recorder, which posts only text-like or password inputs for those stages.
        return capture is null || capture.Id != id || capture.Kind != "signin-control" || capture.Stage != stage
            || capture.Route != new Uri(source).AbsolutePath || !PortalSignInProfiles.IsControl(capture.Control)
            || stage != "submit" && capture.Control.Tag != "input"
            ? null : capture;
    }

    /// <summary>
    /// Each argument is JSON-serialised, so it becomes a quoted JS literal passed to the Recorder
    /// function. That function stops any earlier recorder first, and returns false if the page is
    /// on another origin, is still loading, or the stage is "stop". describe takes the first of id,
    /// name or data-testid whose value is at most 300 characters and resolves back to the same
    /// element. Failing that, it builds an nth-of-type path up to body and gives up once the path
    /// exceeds 18 levels. After one successful capture the recorder stops itself, and it blocks
    /// form submission while it is active.
    /// </summary>
    internal static string RecordScript(B2bPortalAddress address, string id, string stage) =>
        Recorder + "(" + JsonSerializer.Serialize(address.Origin) + "," + JsonSerializer.Serialize(id) + ","
        + JsonSerializer.Serialize(stage) + ")";

    /// <summary>
    /// Shape of the message posted by the recorder; Control holds the Tag/Attribute/Name triple
    /// that find later resolves.
    /// </summary>
    internal sealed record Capture(string Id, string Kind, string Stage, string Route, PortalSignInControl Control);

    /// <summary>
    /// Checks run in order and each failure returns its own code: origin, route, then the password
    /// field, the button, and the optional customer and user fields. Two roles may not resolve to
    /// the same element. Fields whose labels look like OTP or captcha inputs are rejected. The page
    /// must contain exactly one editable password field, and none labelled as a new or confirm
    /// password. normalize lowercases with Turkish rules, strips diacritics and maps dotless ı, so
    /// "Şifre" becomes "sifre". Values are written through the native input setter, followed by
    /// input and change events. Submission is then gated by safeSubmit and the captcha checks.
    /// guardSubmit cancels native submission unless it is a same-origin, same-window POST.
    /// </summary>
    internal const string Replay = """
((origin, profile, values, submit) => {
    if (location.origin !== origin) return 'portal-changed';
    if (location.pathname !== profile.Route) return 'route-changed';
    const visible = element => element.getClientRects().length > 0
        && !element.closest('[hidden],[inert],[aria-hidden=true]')
        && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
            ?? getComputedStyle(element).visibility === 'visible');
""" + "\n    " + Locate + "\n" + """
    const customer = find(profile.Customer), user = find(profile.User), password = find(profile.Password);
    let button = find(profile.Submit);
    const editable = field => field?.tagName === 'INPUT' && visible(field) && !field.disabled && !field.readOnly;
    if (!editable(password) || password.type !== 'password') return 'password-unavailable';
    if (!button || !visible(button)) return 'submit-unavailable';
    if (profile.Customer && (!editable(customer) || !['text','search','email','number','tel'].includes(customer.type))) return 'customer-unavailable';
    if (profile.User && (!editable(user) || !['text','search','email','number','tel'].includes(user.type))) return 'user-unavailable';
    const entries = [[customer, values[0]], [user, values[1]], [password, values[2]]].filter(([field]) => field);
    if (new Set([...entries.map(([field]) => field), button]).size !== entries.length + 1) return 'duplicate-control';
    const normalize = value => value.toLocaleLowerCase('tr-TR').normalize('NFD').replace(/\p{M}/gu, '').replace(/ı/g, 'i');
    const label = field => normalize([field.name, field.id, field.placeholder, field.autocomplete,
        field.getAttribute('aria-label'), ...Array.from(field.labels ?? [], item => item.textContent)].join(' '));
    const verificationField = field => /one-time-code|captcha|dogrulama|verification|\botp\b|otpcode|sms|security.?code|guvenlik.?kod/.test(label(field));
    if (entries.some(([field]) => verificationField(field))) return 'verification-field';
    const passwords = [...document.querySelectorAll('input')].filter(field => editable(field) && field.type === 'password');
    if (passwords.length !== 1 || passwords.some(field => /new-password|new.?password|confirm.?password|yeni.?sifre|sifre.?tekrar/.test(label(field))))
        return 'password-change';
    const safeSubmit = () => {
        if (!button.isConnected || !visible(button)) return 'submit-replaced';
        if (button.disabled) return 'submit-disabled';
        const form = button.form;
        const target = button.getAttribute('formtarget') || form?.target;
        if (target && target !== '_self') return 'external-target';
        const action = button.getAttribute('formaction') || form?.action;
        if (action && new URL(action, location.href).origin !== origin) return 'cross-origin-action';
        if (button.tagName === 'A' && button.getAttribute('href') && !button.href.startsWith('javascript:') && new URL(button.href, location.href).origin !== origin) return 'cross-origin-action';
        return null;
    };
    // Invisible reCAPTCHA is started by the portal's login handler. Its visible
    // badge is branding, not a challenge that should prevent that handler running.
    const invisibleVerification = element => {
        if (element.getAttribute('data-size') === 'invisible' || element.closest('.grecaptcha-badge')) return true;
        const invisibleAnchor = frame => {
            try {
                const url = new URL(frame.getAttribute('src') || '', location.href);
                return /\/recaptcha\/(?:api2|enterprise)\/anchor$/.test(url.pathname)
                    && url.searchParams.get('size') === 'invisible';
            } catch { return false; }
        };
        return element.tagName === 'IFRAME' ? invisibleAnchor(element)
            : [...element.querySelectorAll('iframe')].some(invisibleAnchor);
    };
    const verificationRequired = () => [...document.querySelectorAll('input')].some(field => editable(field) && verificationField(field))
        || [...document.querySelectorAll('.g-recaptcha,.h-captcha,.cf-turnstile,iframe[src*=captcha i],iframe[src*=turnstile i]')]
            .some(element => visible(element) && !invisibleVerification(element))
        || /what code is in the image|insan ziyaretci oldugunuzu|resimdeki (?:harfleri|kodu)|sms ile (?:gelen|gonderilen) kod/.test(normalize(document.body?.innerText ?? ''));
    // Fill learned fields even when a CAPTCHA requires the user to submit manually.
    const setValue = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
    for (const [field, value] of entries) {
        setValue.call(field, value);
        field.dispatchEvent(new Event('input', { bubbles: true }));
        field.dispatchEvent(new Event('change', { bubbles: true }));
    }
    if (!entries.every(([field, value]) => field.isConnected && field.value === value)) return 'values-not-applied';
    if (!submit) return 'filled';
    // Input handlers may replace or enable the login button after filling.
    button = find(profile.Submit);
    if (!button) return 'submit-replaced';
    const blocked = safeSubmit();
    if (blocked) return blocked;
    if (verificationRequired()) return 'verification-required';
    // AJAX login buttons can live in a default-GET form or alongside unrelated
    // required controls. Let the taught button run its own validation/handler.
    // Prevent native GET submission from putting account data in the URL.
    let nativeBlocked = false;
    const guardSubmit = event => {
        if (event.target !== button.form || event.defaultPrevented) return;
        const form = event.target, submitter = event.submitter ?? button;
        const method = (submitter.getAttribute('formmethod') || form.method || 'get').toLowerCase();
        const action = submitter.getAttribute('formaction') || form.action || location.href;
        const target = submitter.getAttribute('formtarget') || form.target;
        if (method !== 'post' || new URL(action, location.href).origin !== origin || (target && target !== '_self')) {
            event.preventDefault();
            nativeBlocked = true;
        }
    };
    document.addEventListener('submit', guardSubmit, true);
    try { button.click(); }
    finally { document.removeEventListener('submit', guardSubmit, true); }
    return nativeBlocked ? 'native-submit-blocked' : 'submitted';
})
""";

    /// <summary>
    /// Runs the same origin and route checks as the script before any script is sent, so a stale
    /// page is reported without touching it.
    /// </summary>
    internal static async Task<string?> UseAsync(CoreWebView2 browser, B2bPortalAddress address,
        SupplierAccount account, PortalSignInProfile profile, bool submit, CancellationToken cancellation)
    {
        // The profile must pass validation and its Key must equal the key derived from this
        // account, so one account's learned controls are never filled with another account's
        // credentials.
        if (!PortalSignInProfiles.IsValid(profile) || profile.Key != PortalSearchProfiles.Key(account))
            return "profile-invalid";
        if (!address.IsSameOrigin(browser.Source)) return "portal-changed";
        if (new Uri(browser.Source).AbsolutePath != profile.Route) return "route-changed";
        // This is the last point where cancellation prevents the script from running; after this,
        // WaitAsync only stops waiting for the result.
        cancellation.ThrowIfCancellationRequested();
        // The values array order (customer code, user name, password) must match values[0],
        // values[1] and values[2] in Replay. A null code or user name serialises to null, and the
        // script skips that field only when its profile control is absent.
        var script = Replay + "(" + JsonSerializer.Serialize(address.Origin) + "," +
            JsonSerializer.Serialize(profile) + "," +
            JsonSerializer.Serialize(new[] { account.CustomerCode, account.UserName, account.Password }) + "," +
            (submit ? "true" : "false") + ")";
        // ExecuteScriptAsync returns the script's result encoded as JSON, so deserialising as a
        // string unwraps the quoted status code.
        return JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync(script)
            .WaitAsync(cancellation), JsonSerializerOptions.Default);
    }

    /// <summary>
    /// Codes without their own arm, such as "verification-required" or "native-submit-blocked", and
    /// a null result all fall through to the generic message.
    /// </summary>
    internal static string FailureMessage(string? result) => result switch
    {
        "profile-invalid" => "Giriş alanlarının eğitim kaydı geçerli değil. Alanları yeniden seçin.",
        "portal-changed" or "route-changed" => "Giriş sayfası değişti. Alanları seçtiğiniz giriş sayfasını yeniden açın.",
        "password-unavailable" => "Seçilen şifre alanı artık görünür veya yazılabilir değil. Giriş sayfasını kontrol edin.",
        "customer-unavailable" => "Seçilen müşteri / cari / bayi kodu alanı artık görünür veya yazılabilir değil. Giriş sayfasını kontrol edin.",
        "user-unavailable" => "Seçilen kullanıcı adı alanı artık görünür veya yazılabilir değil. Giriş sayfasını kontrol edin.",
        "submit-replaced" or "submit-unavailable" => "Seçilen giriş düğmesi sayfada bulunamadı. Düğme değiştiyse alanları yeniden seçin.",
        "submit-disabled" => "Portal giriş düğmesini henüz etkinleştirmedi. Sayfadaki eksik bilgi veya doğrulama uyarısını kontrol edip tekrar deneyin.",
        "duplicate-control" => "Aynı alan birden fazla bilgi için seçilmiş. Giriş alanlarını yeniden seçin.",
        "verification-field" => "Seçilen alanlardan biri güvenlik doğrulamasına ait. Hesap bilgileri için doğru giriş alanlarını seçin.",
        "password-change" => "Sayfa şifre değiştirme alanları içeriyor. Portalın kullanıcı giriş ekranını açın.",
        "values-not-applied" => "Portal doldurulan bilgilerden birini değiştirdi veya alanı yeniledi. Bilgileri kontrol edip tekrar deneyin.",
        "external-target" or "cross-origin-action" => "Giriş düğmesi farklı bir siteye veya pencereye yönlendiriyor. Portalın giriş adresini kontrol edin.",
        _ => "Giriş düğmesi çalıştırılamadı. Sayfayı kontrol edip tekrar deneyin; sorun sürerse giriş alanlarını yeniden seçin.",
    };
}
