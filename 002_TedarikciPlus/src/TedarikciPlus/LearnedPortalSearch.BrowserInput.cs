/*
 * Sends text and an Enter key press to a WebView2 page through DevTools Protocol input commands,
 * so they reach the focused element the way keyboard input does rather than through page script.
 * Each protocol call is preceded by a cancellation check, and cancellation ends the wait.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static partial class LearnedPortalSearch
{
    // Browser-level text insertion.
    internal static async Task SendBrowserInputAsync(
        CoreWebView2 browser,
        string query,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        string parameters = JsonSerializer.Serialize(new { text = query }, Json);
        // WaitAsync only stops awaiting when cancelled; the DevTools call already sent still runs
        // in the browser.
        await browser.CallDevToolsProtocolMethodAsync("Input.insertText", parameters).WaitAsync(cancellation);
    }

    internal static async Task SendBrowserEnterAsync(
        CoreWebView2 browser,
        CancellationToken cancellation)
    {
        // A full key press is a keyDown then a keyUp, sent in that order.
        foreach (string type in new[] { "keyDown", "keyUp" })
        {
            cancellation.ThrowIfCancellationRequested();
            string parameters = JsonSerializer.Serialize(new
            {
                type,
                key = "Enter",
                code = "Enter",
                windowsVirtualKeyCode = 13,
                text = type == "keyDown" ? "\r" : string.Empty
            }, Json);
            await browser.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", parameters).WaitAsync(cancellation);
        }
    }
}
