/*
 * Stores and checks cart-automation profiles for supplier portals, and counts a portal's in-flight
 * network requests after a cart action. PortalCartProfiles keeps all profiles as one JSON array in
 * a single file. Read turns I/O and JSON errors into an empty array, while TrySave checks every
 * part of a profile, replaces any stored profile with the same Key and writes through a temporary
 * file. IsCartRoute checks route strings and IsControl checks element selectors; the IsValid
 * overloads combine them with rules for each profile part. PortalCartSubmission counts requests
 * only after StartAsync has attached its handlers, and Dispose detaches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal sealed class PortalCartProfiles
{
    internal static PortalCartProfiles Local { get; } = new(Path.Combine(AccountStore.DirectoryPath, "portal-cart-profiles.json"));
    private readonly string path;

    public PortalCartProfiles(string path) => this.path = path;

    /// <summary>
    /// Training accounts are looked up in the local file by their PortalSearchProfiles.Key; other
    /// accounts take the cart from the shared catalog entry. Either path returns null when nothing
    /// matches.
    /// </summary>
    internal PortalCartProfile Find(SupplierAccount account)
    {
        return SharedSupplierCatalog.IsTraining(account) ? Read().FirstOrDefault(profile => profile.Key == PortalSearchProfiles.Key(account)) : SharedSupplierCatalog.Find(account)?.Cart;
    }

    internal PortalCartProfile[] Read()
    {
        // ReadFile already returns an empty array for a missing file; here an unreadable or
        // malformed file is also read as empty, so callers cannot tell these cases apart.
        try { return ReadFile(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    internal IEnumerable<PortalCartProfile> Candidates(SupplierAccount account, string route)
    {
        // Yields only profiles of other accounts with a valid product on the same route whose
        // quantity and add controls are not positional selectors.
        return Read().Where(profile => profile.Key != PortalSearchProfiles.Key(account) && IsValid(profile.Product) && profile.Product.Route == route && profile.Product.Quantity.Attribute != "position" && profile.Product.Add.Attribute != "position");
    }

    internal bool TrySave(PortalCartProfile profile)
    {
        // Besides a non-empty Key and a valid product, a profile is rejected when Remove is set
        // without Rows, Open is set without ViewRoute, or ViewRoute is not a cart route.
        if (profile.Key.Length == 0 || !IsValid(profile.Product) || profile.Rows is { } rows && !IsValid(rows) || profile.Remove is { } remove && (profile.Rows is null || !IsValid(remove)) || profile.ViewRoute is { } view && !IsCartRoute(view) || profile.Open is { } open && (!IsValid(open) || profile.ViewRoute is null)) { return false; }
        var directory = Path.GetDirectoryName(path);
        // The GUID gives each call its own temporary name, so concurrent saves never write the
        // same temporary file.
        var link = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(directory!);
            // ReadFile is used instead of Read so that a corrupt existing file makes the save fail
            // with false rather than being replaced by this single profile.
            var profiles = ReadFile().Where(item => item.Key != profile.Key).Append(profile);
            File.WriteAllText(link, JsonSerializer.Serialize(profiles));
            // The target is replaced only after the full content has been written. The finally
            // block then deletes the temporary name, which no longer exists after a successful
            // move.
            File.Move(link, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
        finally { try { File.Delete(link); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }

    private PortalCartProfile[] ReadFile()
    {
        // A file containing JSON null is reported as a JsonException, so Read returns an empty
        // array and TrySave returns false.
        try { return JsonSerializer.Deserialize<PortalCartProfile[]>(File.ReadAllText(path)) ?? throw new JsonException("Sepet profili dosyası boş."); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return []; }
    }

    internal static string? Route(B2bPortalAddress address, string source)
    {
        // A cross-origin source, a login page or an unparseable URI yields null. The query string
        // is dropped: a source with path /sepet and fragment #!/liste gives "/sepet#!/liste".
        if (!address.IsSameOrigin(source) || address.IsLoginPage(source) || !Uri.TryCreate(source, UriKind.Absolute, out var uri)) { return null; }
        var route = uri.AbsolutePath + uri.Fragment;
        return IsCartRoute(route) ? route : null;
    }

    private static bool IsCartRoute(string route)
    {
        // Requires at most 192 characters, exactly one leading slash, a limited character set and
        // an optional fragment starting with # or #!. Any "." or ".." segment, as in "/cart/../x",
        // is rejected.
        if (route is not { Length: <= 192 } || !Regex.IsMatch(route, "^/(?!/)[a-zA-Z0-9/_\\-.]*(?:#!?/?[a-zA-Z0-9/_\\-.]+)?$") || route.Split('/', '#').Any(segment => segment is "." or "..")) { return false; }

        // Blocked words count only as whole tokens bounded by the start, the end, or / # . _ -.
        // "/my-orders" is rejected, but "/ordersummary" passes because "s" or "u" follows "order".
        return !Regex.IsMatch(route, "(?:^|[/#._-])(?:login|log[-_]?out|sign[-_]?(?:in|out)|giris|cikis|orders?|siparis|checkout|pay(?:ment)?|odeme)(?:$|[/#._-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Scope and Add must both be valid controls. A DoubleClickRow is optional but cannot be
    /// positional, and an OpenControl is allowed only together with a DoubleClickRow.
    /// </summary>
    internal static bool IsValid(PortalCartProduct product) => product is not null && IsCartRoute(product.Route) && IsControl(product.Scope) && product.Scope.Attribute != "position" && IsQuantity(product.Quantity) && IsControl(product.Add) && product.Add.Attribute is not ("tag" or "presence") && (product.DoubleClickRow is null || IsControl(product.DoubleClickRow) && product.DoubleClickRow.Attribute != "position") && (product.OpenControl is null || product.DoubleClickRow is not null && IsControl(product.OpenControl) && product.OpenControl.Attribute is not ("tag" or "presence"));

    internal static bool IsValid(PortalCartOpen open) => IsCartRoute(open.Route) && IsControl(open.Control) && open.Control.Attribute is not ("tag" or "presence" or "position");

    /// <summary>
    /// Container is an id or a tag followed by up to 16 "&gt;tag:nth-of-type(n)" steps, and Shape
    /// lists at least two tags. Code and Quantity must be distinct indexes into Shape: with
    /// "td,td,td", Code 0 and Quantity 2 pass, but Quantity 3 fails.
    /// </summary>
    internal static bool IsValid(PortalCartRows rows) => rows is not null && IsCartRoute(rows.Route) && rows.Container is { Length: <= 600 } && Regex.IsMatch(rows.Container, "^(?:#[a-zA-Z][a-zA-Z0-9_-]*|[a-z][a-z0-9-]*)(?:>[a-z][a-z0-9-]*:nth-of-type\\([1-9][0-9]?\\)){0,16}$") && rows.RowTag is not null && Regex.IsMatch(rows.RowTag, "^[a-z][a-z0-9-]{0,29}$") && rows.Shape is { Length: <= 600 } && Regex.IsMatch(rows.Shape, "^[a-z][a-z0-9-]*(?:,[a-z][a-z0-9-]*)+$") && rows.Code >= 0 && rows.Quantity >= 0 && rows.Code != rows.Quantity && Math.Max(rows.Code, rows.Quantity) < rows.Shape.Split(',').Length;

    /// <summary>
    /// A quantity control must be an input or select element matched by something more specific
    /// than its tag or a presence attribute.
    /// </summary>
    internal static bool IsQuantity(PortalCartControl? control) => control is { Tag: "input" or "select" } && IsControl(control) && control.Attribute is not ("tag" or "presence");

    /// <summary>
    /// There are two forms. With a ContextTarget, the target must be positional or tag-based and
    /// the control must be matched by text whose Key is one of the listed remove labels. Without
    /// one, the control itself must be a positional selector on one of the listed tags.
    /// </summary>
    internal static bool IsValid(PortalCartRemove? remove)
        => remove is not null && IsControl(remove.Control) && (remove.ContextTarget is { } target ? IsControl(target) && target.Attribute is "position" or "tag"
            && remove.Control.Attribute == "text" && remove.Control.Tag is "button" or "a" or "li" or "span" or "div"
            && PortalCatalogFields.Key(remove.Control.Name) is "URUNSIL" or "URUNUSIL" or "SATIRSIL" or "SATIRISIL" or "SIL" or "SEPETTENSIL" or "SEPETTENCIKAR" or "DELETEPRODUCT" or "REMOVEPRODUCT" or "URUNUSEPETTENCIKAR" or "DELETEITEM" or "REMOVEITEM"
            : remove.Control.Attribute == "position" && remove.Control.Tag is "button" or "input" or "span" or "div" or "td" or "a" or "i");

    /// <summary>
    /// Name must not be null in every case, and the meaning of Name depends on Attribute. A "tag"
    /// control needs an empty Name, a "presence" control names one of four data attributes, and a
    /// "position" control is one to six nth-of-type steps numbered 1 to 99.
    /// </summary>
    private static bool IsControl(PortalCartControl? control)
    {
        if (control is null || control.Tag is null || control.Name is null || !Regex.IsMatch(control.Tag, "^[a-z][a-z0-9-]{0,29}$")) { return false; }
        return control.Attribute switch
        {
            "name" or "type" or "text" or "role" or "data-testid" or "data-action" or "aria-label" or "title" or "class" or "id" => control.Name is { Length: >= 1 and <= 80 } && Regex.IsMatch(control.Name, "^[\\p{L}\\p{N}_ .:\\[\\]()-]+$"),
            "position" => control.Name.Length <= 140 && Regex.IsMatch(control.Name, "^[a-z][a-z0-9-]*:nth-of-type\\([1-9][0-9]?\\)(?:>[a-z][a-z0-9-]*:nth-of-type\\([1-9][0-9]?\\)){0,5}$"),
            "tag" => control.Name.Length == 0,
            "presence" => control.Name is "data-product-id" or "data-product-code" or "data-sku" or "data-item-id",
            _ => false
        };
    }
}

internal sealed class PortalCartSubmission(Microsoft.Web.WebView2.Core.CoreWebView2 browser, B2bPortalAddress address) : IDisposable
{
    private readonly Microsoft.Web.WebView2.Core.CoreWebView2 browser = browser;
    private readonly B2bPortalAddress address = address;
    private readonly Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceiver started = browser.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent");
    private readonly Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceiver finished = browser.GetDevToolsProtocolEventReceiver("Network.loadingFinished");
    private readonly Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceiver failed = browser.GetDevToolsProtocolEventReceiver("Network.loadingFailed");
    /// <summary>
    /// Holds the DevTools request ids of same-origin requests that have started but not yet
    /// finished or failed.
    /// </summary>
    private readonly HashSet<string> pending = new(StringComparer.Ordinal);

    internal async System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken token)
    {
        // The Network domain must be enabled before its events are raised, and the handlers are
        // attached only after that call completes.
        await browser.CallDevToolsProtocolMethodAsync("Network.enable", "{}").WaitAsync(token);
        started.DevToolsProtocolEventReceived += RequestStarted; finished.DevToolsProtocolEventReceived += RequestEnded; failed.DevToolsProtocolEventReceived += RequestEnded;
    }

    internal async System.Threading.Tasks.Task<bool> WaitAsync(System.Threading.CancellationToken token)
    {
        // The initial 250 ms delay gives requests started just before the call time to be
        // reported. Polling then stops after 40 × 100 ms, so the wait lasts about 4.25 s at most,
        // and the result is true only if no request is still pending.
        await System.Threading.Tasks.Task.Delay(250, token);
        for (var attempt = 0; pending.Count > 0 && attempt < 40; attempt++) { await System.Threading.Tasks.Task.Delay(100, token); }
        return pending.Count == 0;
    }

    private void RequestStarted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        using var data = JsonDocument.Parse(args.ParameterObjectAsJson);
        var value = data.RootElement;
        var request = value.GetProperty("request");
        if (!address.IsSameOrigin(request.GetProperty("url").GetString())) { return; }
        var method = request.GetProperty("method").GetString();
        // Counts every method other than GET, HEAD and OPTIONS, and also any XHR or Fetch request.
        // Same-origin GET requests for documents or images are therefore ignored.
        if (method is not ("GET" or "HEAD" or "OPTIONS") || value.TryGetProperty("type", out var type) && type.GetString() is "XHR" or "Fetch") { pending.Add(value.GetProperty("requestId").GetString()!); }
    }

    /// <summary>
    /// Ids that were never counted are ignored, because removing an absent entry from the set has
    /// no effect.
    /// </summary>
    private void RequestEnded(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs args) { using var data = JsonDocument.Parse(args.ParameterObjectAsJson); pending.Remove(data.RootElement.GetProperty("requestId").GetString()!); }

    // What an add to the cart came to.
    internal abstract record Result(string Message);
    internal sealed record LoginRequired(string Message) : Result(Message);
    internal sealed record AmbiguousIdentity(string Message, PortalTrainingStep? Training) : Result(Message);
    internal sealed record BlockResubmissionUnconfirmed(string Message) : Result(Message);
    internal sealed record Rejected(string Message) : Result(Message);
    internal sealed record SubmitSettled() : Result("");

    /// <summary>
    /// Only the three handlers are detached; the Network domain remains enabled and pending is left
    /// unchanged.
    /// </summary>
    public void Dispose() { started.DevToolsProtocolEventReceived -= RequestStarted; finished.DevToolsProtocolEventReceived -= RequestEnded; failed.DevToolsProtocolEventReceived -= RequestEnded; }
}
