/*
 * Keeps a supplier portal inside one WebView2 view. Popup requests are cancelled, and are followed
 * in place only when both the current page and the requested address share the portal's origin. A
 * script added for every new document retargets same-origin link clicks and form submits to the
 * current window. A separate script clicks the one visible link that matches a target URL, so the
 * page's own click handling runs.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TedarikciPlus
{
    static class PortalWindowNavigation
    {
        /// <summary>
        /// Returns false in frames, for a cross-origin target, or unless exactly one link
        /// qualifies. Hidden, inert, disabled and download links, and links inside forms, are
        /// skipped. Matching uses the resolved href, so two visible links to the same page give
        /// false and nothing is clicked.
        /// </summary>
        internal const string FollowLinkScript = """
        (target => {
            if (window !== window.top) return false;
            const url = new URL(target);
            if (url.origin !== location.origin) return false;
            const visible = element => element.getClientRects().length > 0
            && !element.closest('[hidden],[inert],[aria-hidden=true]')
            && (element.checkVisibility?.({ opacityProperty: true, visibilityProperty: true, contentVisibilityAuto: true })
                ?? getComputedStyle(element).visibility === 'visible');
            const links = [...document.querySelectorAll('a[href]')].filter(link => visible(link)
                && !link.matches('[download],[disabled],[aria-disabled=true]') && !link.closest('form')
                && link.href === url.href);
            if (links.length !== 1) return false;
            links[0].click();
            return true;
        })
        """;
        /// <summary>
        /// Capture-phase listeners switch the target to _self for left clicks and submits. A
        /// zero-delay timeout restores the old value afterwards, unless the page changed it
        /// meanwhile. _self, _parent and _top are left alone, base[target] fills a missing target,
        /// and a button's formtarget wins over the form's.
        /// </summary>
        private const string Retarget = """
        (origin => {
            if (window !== window.top || location.origin !== origin) return;
            const sameOrigin = value => {
                try { return new URL(value || location.href, document.baseURI).origin === origin; }
                catch { return false; }
            };
            const retarget = (element, attribute, target) => {
                if (!target || /^_(?:self|parent|top)$/i.test(target)) return;
                const previous = element.getAttribute(attribute);
                element.setAttribute(attribute, '_self');
                setTimeout(() => {
                    if (element.getAttribute(attribute) !== '_self') return;
                    if (previous === null) element.removeAttribute(attribute);
                    else element.setAttribute(attribute, previous);
                }, 0);
            };
            const baseTarget = () => document.querySelector('base[target]')?.getAttribute('target');
            window.addEventListener('click', event => {
                const anchor = event.target?.closest?.('a[href]:not([download])');
                if (event.button === 0 && anchor && sameOrigin(anchor.href))
                    retarget(anchor, 'target', anchor.getAttribute('target') || baseTarget());
            }, true);
            window.addEventListener('submit', event => {
                const form = event.target;
                const button = event.submitter;
                if (!sameOrigin(button?.getAttribute('formaction') ?? form.action)) return;
                if (button?.hasAttribute('formtarget'))
                    retarget(button, 'formtarget', button.getAttribute('formtarget'));
                else retarget(form, 'target', form.getAttribute('target') || baseTarget());
            }, true);
        })
        """;

        /// <summary>
        /// ExecuteScriptAsync returns the result as JSON, so success is the literal string "true".
        /// WaitAsync only stops the wait on cancellation.
        /// </summary>
        internal static async Task<bool> TryFollowLinkAsync(CoreWebView2 browser, Uri target, CancellationToken token) =>
            await browser.ExecuteScriptAsync(FollowLinkScript + $"({JsonSerializer.Serialize(target.AbsoluteUri)})")
                .WaitAsync(token) == "true";

        internal static async Task UseCurrentWindowAsync(CoreWebView2 browser, B2bPortalAddress address)
        {
            browser.NewWindowRequested += (_, args) =>
            {
                args.Handled = true; // Never spawn a separate top-level browser window.
                // Other popups are dropped, since Handled is already set.
                if (address.IsSameOrigin(browser.Source) && address.IsSameOrigin(args.Uri)) browser.Navigate(args.Uri);
            };
            // The origin goes in as a JSON string, and the script does nothing on any other
            // origin.
            await browser.AddScriptToExecuteOnDocumentCreatedAsync(Retarget + $"({JsonSerializer.Serialize(address.Origin)})");
        }
    }
}
