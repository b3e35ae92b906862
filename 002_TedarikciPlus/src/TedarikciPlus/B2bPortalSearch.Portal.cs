/*
 * Moves the embedded WebView2 browser to a supplier portal's cart view and waits for each
 * navigation to settle. OpenCartViewAsync compares the browser's current route with the learned
 * cart layout. From that it decides whether the page is already the cart, or the learned open step
 * must run (after moving to that step's route and retrying its script), or a plain navigation to
 * the cart route is needed. NavigateToSearch performs one navigation (follow a link, navigate
 * directly, or go back) and finishes on the first browser event that shows the target was reached,
 * within 25 seconds. RowFailure turns the status words returned by the page scripts into user
 * messages.
 */
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

static partial class B2bPortalSearch
{
    internal static async Task<bool> OpenCartViewAsync(
        CoreWebView2 browser, B2bPortalAddress address, Uri entry, PortalCartRows layout,
        PortalCartOpen? open, CancellationToken token)
    {
        var currentRoute = PortalCartProfiles.Route(address, browser.Source);
        // The browser is already on the cart route, and there is no open step that has to run on
        // that same route, so nothing else is needed.
        if (currentRoute == layout.Route && open?.Route != layout.Route)
        {
            return true;
        }
        // The learned open step is used when the browser is on the step's route, on no recognised
        // route at all, or when the step itself runs on the cart route.
        if (open is not null &&
            (currentRoute == open.Route || currentRoute is null || open.Route == layout.Route))
        {
            if (currentRoute != open.Route &&
                !(await NavigateToSearch(browser, new Uri(entry, open.Route), token, waitForDomOnly: true)).Success)
            {
                return false;
            }
            // Up to 12 script attempts 125 ms apart, roughly 1.5 seconds of waiting plus script
            // time, give a slowly rendering page the chance to show the control.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                // A previous attempt may already have navigated to the cart route. This counts as
                // success only when the open step lives on a different route.
                if (open.Route != layout.Route &&
                    PortalCartProfiles.Route(address, browser.Source) == layout.Route)
                {
                    return true;
                }
                var reopened = await browser.ExecuteScriptAsync(
                    LearnedPortalCart.OpenCartScript(address, open, layout.Route)).WaitAsync(token);
                if (reopened == "true")
                {
                    return true;
                }
                await Task.Delay(125, token);
            }
            // When the open step belongs to the cart route itself, a direct navigation to that
            // route is not attempted, and the method reports failure.
            if (open.Route == layout.Route)
            {
                return false;
            }
        }
        var route = new Uri(entry, layout.Route);
        // The direct navigation is made only when the entry-relative address still maps to the
        // cart route.
        return PortalCartProfiles.Route(address, route.AbsoluteUri) == layout.Route
            && (await NavigateToSearch(browser, route, token, waitForDomOnly: true)).Success;
    }
    /// <summary>
    /// Compares the complete absolute address, including query and fragment, with ordinal case
    /// after safe unescaping. A source that does not parse never matches.
    /// </summary>
    private static bool IsLocation(string? source, Uri target) =>
        Uri.TryCreate(source, UriKind.Absolute, out var current) &&
        Uri.Compare(current, target, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.Ordinal) == 0;

    internal static async Task<(bool Success, int HttpStatus)> NavigateToSearch(
        CoreWebView2 browser, Uri target, CancellationToken cancellation, bool back = false,
        bool waitForDomOnly = false)
    {
        cancellation.ThrowIfCancellationRequested();
        // Already at the target, so no navigation is made; HttpStatus 0 means no response was
        // observed. A back request always navigates.
        if (!back && IsLocation(browser.Source, target))
        {
            return (true, 0);
        }

        // Continuations run asynchronously, so the awaiting code does not resume inside a WebView2
        // event handler.
        var navigation = new TaskCompletionSource<(bool Success, int HttpStatus)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first navigation that starts toward the target is tracked. Its id filters the
        // completion and DOM events, so unrelated navigations are ignored.
        ulong? navigationId = null;
        void Starting(object? sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (navigationId is null && IsLocation(args.Uri, target))
            {
                navigationId = args.NavigationId;
            }
        }
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.NavigationId == navigationId)
            {
                navigation.TrySetResult((args.IsSuccess, args.HttpStatusCode));
            }
        }
        // A same-document change, such as a history or hash update that reaches the target, never
        // raises a tracked completion, so it settles the wait here.
        void SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs args)
        {
            if (!args.IsNewDocument && IsLocation(browser.Source, target))
            {
                navigation.TrySetResult((true, 0));
            }
        }
        // With waitForDomOnly, the DOMContentLoaded event of the tracked navigation ends the wait
        // before the full load completes.
        void DomReady(object? sender, CoreWebView2DOMContentLoadedEventArgs args)
        {
            if (args.NavigationId == navigationId && IsLocation(browser.Source, target))
            {
                navigation.TrySetResult((true, 0));
            }
        }

        // The handlers are attached before the navigation starts, so that early events are not
        // missed. The finally block removes them whatever the outcome.
        browser.NavigationStarting += Starting;
        browser.NavigationCompleted += Completed;
        browser.SourceChanged += SourceChanged;
        if (waitForDomOnly)
        {
            browser.DOMContentLoaded += DomReady;
        }
        try
        {
            if (back)
            {
                browser.GoBack();
            }
            else if (!await PortalWindowNavigation.TryFollowLinkAsync(browser, target, cancellation))
            {
                browser.Navigate(target.AbsoluteUri);
            }
            // WaitAsync throws a TimeoutException after 25 seconds and an
            // OperationCanceledException on cancellation. The handlers are detached in either
            // case.
            return await navigation.Task.WaitAsync(TimeSpan.FromSeconds(25), cancellation);
        }
        finally
        {
            browser.NavigationStarting -= Starting;
            browser.NavigationCompleted -= Completed;
            browser.SourceChanged -= SourceChanged;
            if (waitForDomOnly)
            {
                browser.DOMContentLoaded -= DomReady;
            }
        }
    }
    /// <summary>
    /// Any status other than the three known words falls back to the generic message. This includes
    /// an empty string.
    /// </summary>
    internal static string RowFailure(string response) => response switch
    {
        "wrong-page" => "İlk aramanın portal sonuç sayfası değişti veya sepet profilindeki sayfayla uyuşmuyor.",
        "ambiguous-product" => "Aynı stok koduna sahip birden çok portal satırı var. Ürün eklenmedi.",
        "missing-product" => "Stok kodu mevcut portal sonuçlarında görünmüyor. Ürün eklenmedi.",
        _ => "Öğretilen ürün satırı seçilemedi."
    };
}
