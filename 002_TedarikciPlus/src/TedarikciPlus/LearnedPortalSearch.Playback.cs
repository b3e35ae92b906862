/*
 * Replays one recorded search step in a WebView2 page by passing it as JSON to a script.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static partial class LearnedPortalSearch
{
    internal static async Task<bool> PlayStepAsync(
        CoreWebView2 browser, B2bPortalAddress address, PortalSearchStep step,
        CancellationToken cancellation)
    {
        // The step runs only when the page's current route equals the step's recorded route.
        if (PortalSearchProfiles.Route(address, browser.Source, true) != step.Route)
            return false;
        string payload = JsonSerializer.Serialize(new {
            origin = address.Origin, route = step.Route, step, baselineOnly = true
        }, Json);
        // The script result arrives as JSON text, so only a JavaScript true returns true.
        return await browser.ExecuteScriptAsync($"{Script}({payload})")
            .WaitAsync(cancellation) == "true";
    }
}
