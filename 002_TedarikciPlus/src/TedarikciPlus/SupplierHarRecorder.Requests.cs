/*
 * Turns each DevTools Network.requestWillBeSent event into a pending HAR request entry. The entry
 * is keyed by requestId and tagged with the current TaskKind, but only when the sanitizer puts the
 * URL in scope for the allowed origins. An https origin outside that scope is collected in
 * discoveredOrigins for the user. Requests over the caps, or events that can't be read, only raise
 * Omitted.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal sealed partial class SupplierHarRecorder
{
    // Network.requestWillBeSent: a request to an allowed origin becomes a pending entry of the current task. Another
    // https origin is only listed, so that the user can allow it.
    private void OnStarted(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        // Once stopped, disposed or Full, nothing is recorded, not even discovered origins.
        if (stopped || disposed || Full) return;
        try
        {
            using var doc = JsonDocument.Parse(args.ParameterObjectAsJson); var root = doc.RootElement;
            var id = Text(root, "requestId");
            if (id.Length == 0 || !root.TryGetProperty("request", out var request)) return;
            var url = Text(request, "url");
            if (!sanitizer.InScope(url, origins))
            {
                // Changed fires only when Add reports the authority as new, and plain http origins
                // are never listed.
                if (Uri.TryCreate(url, UriKind.Absolute, out var other) && other.Scheme == Uri.UriSchemeHttps &&
                    discoveredOrigins.Add(other.GetLeftPart(UriPartial.Authority))) Changed?.Invoke();
                return;
            }
            var headers = request.TryGetProperty("headers", out var raw) ? raw : default;
            var item = new JsonObject { ["method"] = Text(request, "method"), ["url"] = url, ["headers"] = HeaderStructure(headers) };
            var post = Text(request, "postData");
            if (post.Length > 0)
                item["postData"] = new JsonObject
                {
                    ["mimeType"] = headers.ValueKind == JsonValueKind.Object ? headers.EnumerateObject()
                        .FirstOrDefault(header => header.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value.ToString() : "",
                    ["text"] = post
                };
            var size = Encoding.UTF8.GetByteCount(url) + Encoding.UTF8.GetByteCount(post);
            // The caps are 200 requests and 4 << 20 = 4,194,304 bytes of URL plus post text. For
            // example, with 4,190,000 bytes pending, a 5,000-byte request would reach 4,195,000,
            // so it is counted in Omitted.
            if (pending.Count >= 200 || pendingBytes + size > 4 << 20) { Omitted++; return; }
            pending[id] = new Pending(new JsonObject
            {
                ["startedDateTime"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                ["_task"] = TaskKind,
                ["request"] = item
            }, TaskKind, size);
            pendingBytes += size;
        }
        catch (Exception caught) when (IsRecordingFailure(caught)) { Omitted++; }
    }
}
