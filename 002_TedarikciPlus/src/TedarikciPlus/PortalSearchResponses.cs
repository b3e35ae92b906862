/*
 * Watches a WebView2 browser's network traffic through DevTools protocol events and passes search
 * results parsed from JSON responses to a callback. The constructor subscribes to four Network
 * events, but PrepareAsync must be awaited to enable the Network domain before any of them fire.
 * OnStarted records qualifying same-origin requests, OnResponded keeps only JSON or text/plain
 * responses together with their status, and OnFinished fetches a 2xx body, parses it on a pool
 * thread and hands the rows to receive. All four handlers share the Requests table keyed by
 * DevTools requestId, and Dispose stops them all.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal sealed class PortalSearchResponses : IDisposable
{
    private readonly CoreWebView2 browser;
    private readonly B2bPortalAddress address;
    /// <summary>
    /// When null, requests are chosen by the product-search and XHR/Fetch checks in OnStarted; when
    /// set, only requests with its exact path and method are tracked.
    /// </summary>
    private readonly PortalJsonRows? mapping;
    private readonly Action<PortalJsonResults.Result[]> receive;
    private readonly CoreWebView2DevToolsProtocolEventReceiver started;
    private readonly CoreWebView2DevToolsProtocolEventReceiver responded;
    private readonly CoreWebView2DevToolsProtocolEventReceiver finished;
    private readonly CoreWebView2DevToolsProtocolEventReceiver failed;
    private readonly Requests requests = new();
    private bool disposed;

    internal PortalSearchResponses(
        CoreWebView2 browser,
        B2bPortalAddress address,
        PortalJsonRows? mapping,
        Action<PortalJsonResults.Result[]> receive)
    {
        this.browser = browser;
        this.address = address;
        this.mapping = mapping;
        this.receive = receive;
        started = browser.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent");
        responded = browser.GetDevToolsProtocolEventReceiver("Network.responseReceived");
        finished = browser.GetDevToolsProtocolEventReceiver("Network.loadingFinished");
        failed = browser.GetDevToolsProtocolEventReceiver("Network.loadingFailed");
        started.DevToolsProtocolEventReceived += OnStarted;
        responded.DevToolsProtocolEventReceived += OnResponded;
        finished.DevToolsProtocolEventReceived += OnFinished;
        failed.DevToolsProtocolEventReceived += OnFailed;
    }

    internal async Task PrepareAsync(CancellationToken token)
    {
        // WaitAsync only abandons the wait on cancellation; the protocol call itself keeps
        // running.
        await browser.CallDevToolsProtocolMethodAsync("Network.enable", "{}").WaitAsync(token);
    }

    private void OnStarted(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        if (disposed)
        {
            return;
        }

        using var json = JsonDocument.Parse(args.ParameterObjectAsJson);
        var root = json.RootElement;
        var id = root.GetProperty("requestId").GetString();
        var request = root.GetProperty("request");
        var method = request.GetProperty("method").GetString();
        var url = request.GetProperty("url").GetString();
        // Drops any entry already stored under this id before filtering, so a reused id never
        // carries over an earlier request's method, path or status.
        requests.Complete(id);
        if (!address.IsSameOrigin(url) ||
            method is not ("GET" or "POST"))
        {
            return;
        }

        // This check applies only without a mapping: a request passes if the address calls it a
        // product search or DevTools reports its type as XHR or Fetch.
        if (mapping is null &&
            !address.IsProductSearch(method, url) &&
            (!root.TryGetProperty("type", out var type) ||
             type.GetString() is not ("XHR" or "Fetch")))
        {
            return;
        }

        // AbsolutePath excludes the query string, so a mapping matches a path whatever parameters
        // follow it.
        var path = new Uri(url!).AbsolutePath;
        if (mapping is not null &&
            (mapping.Path != path ||
             mapping.Method != method))
        {
            return;
        }

        // wallTime is in seconds since the Unix epoch, possibly fractional; for example, 90.5
        // gives one minute 30.5 seconds after the epoch.
        var wallTime = DateTimeOffset.UnixEpoch.AddSeconds(
            root.GetProperty("wallTime").GetDouble());
        requests.Start(id!, new(method!, path, wallTime));
    }

    private void OnResponded(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        if (disposed)
        {
            return;
        }

        using var json = JsonDocument.Parse(args.ParameterObjectAsJson);
        var trace = json.RootElement;
        var requestId = trace.GetProperty("requestId").GetString();
        var response = trace.GetProperty("response");
        // A missing mimeType becomes empty and is rejected; any type containing "json", such as
        // application/json, or exactly text/plain is kept.
        var mime = response.GetProperty("mimeType").GetString() ?? "";
        if (!mime.Contains("json", StringComparison.OrdinalIgnoreCase) &&
            !mime.Equals("text/plain", StringComparison.OrdinalIgnoreCase))
        {
            requests.Complete(requestId);
            return;
        }

        // DevTools sends the status as a JSON number, so it is read as a double and truncated to
        // int.
        var status = response.GetProperty("status").GetDouble();
        requests.Respond(requestId!, (int)status);
    }

    private void OnFailed(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        if (disposed)
        {
            return;
        }

        using var json = JsonDocument.Parse(args.ParameterObjectAsJson);
        requests.Complete(json.RootElement.GetProperty("requestId").GetString());
    }

    /// <summary>
    /// The handler is async void, so exceptions outside the filtered catch escape to the caller's
    /// context instead of being observed by a task.
    /// </summary>
    private async void OnFinished(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        if (disposed)
        {
            return;
        }

        using var json = JsonDocument.Parse(args.ParameterObjectAsJson);
        var id = json.RootElement.GetProperty("requestId").GetString();
        var request = requests.Complete(id);
        // Untracked requests, requests with no recorded status, and codes outside 200–299 are
        // skipped; for example, 204 passes and 304 does not.
        if (request?.Status is not ( >= 200 and < 300 ))
        {
            return;
        }

        // Oversized responses are rejected from the reported transfer size before their body is
        // fetched.
        if (json.RootElement.TryGetProperty("encodedDataLength", out var size) &&
            size.GetDouble() > 8_000_000)
        {
            return;
        }

        try
        {
            var result = await browser.CallDevToolsProtocolMethodAsync(
                "Network.getResponseBody",
                JsonSerializer.Serialize(new { requestId = id }));
            // Dispose may have run during the await, so the flag is checked again.
            if (disposed)
            {
                return;
            }

            using var body = JsonDocument.Parse(result);
            var payload = body.RootElement.GetProperty("body").GetString()!;
            if (body.RootElement.GetProperty("base64Encoded").GetBoolean())
            {
                payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            // This limit counts characters after any base64 decoding.
            if (payload.Length > 8_000_000)
            {
                return;
            }

            // The stock profile is loaded again for every completed response.
            var stockProfile = PortalStockCodes.Load(address.SearchIntegrationAddress,
                PortalStockCodes.ConfigPath);
            // The arrival time is taken before parsing, so time spent parsing is not included in
            // it.
            var received = DateTimeOffset.UtcNow;
            var rows = await Task.Run(() =>
            {
                using var capture = JsonDocument.Parse(payload);
                // Each result's Requested value is overwritten with the wallTime recorded when the
                // request started.
                return PortalJsonResults.Parse(capture.RootElement, request!.Method, request.Path,
                        received, mapping, stockProfile)
                    .Select(result => result with { Requested = request.Started })
                    .ToArray();
            });
            if (!disposed)
            {
                receive(rows);
            }
        }
        catch (Exception error) when (error is COMException or InvalidOperationException or
            JsonException or FormatException or IOException or UnauthorizedAccessException)
        {
            // These exception types drop the response without notice.
            return;
        }
    }

    /// <summary>
    /// Status stays null until OnResponded accepts the response.
    /// </summary>
    internal sealed record Request(string Method, string Path, DateTimeOffset Started,
        int? Status = null);

    /// <summary>
    /// Tracks in-flight requests by requestId: Start adds an entry, Respond attaches a status, and
    /// Complete removes it.
    /// </summary>
    internal sealed class Requests
    {
        private readonly Dictionary<string, Request> pending = [];

        internal void Start(string id, Request request) => pending[id] = request;

        /// <summary>
        /// A status for an id that was never started or is already completed is ignored.
        /// </summary>
        internal void Respond(string id, int status)
        {
            if (pending.TryGetValue(id, out var request))
            {
                pending[id] = request with { Status = status };
            }
        }

        internal Request? Complete(string? id)
        {
            // Returns the removed request, or null when the id was not tracked.
            return pending.Remove(id!, out var request) ? request : null;
        }

        internal void Clear() => pending.Clear();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before unsubscribing, so a finish handler already waiting on a body
        // fetch will see it and will not call receive.
        disposed = true;
        started.DevToolsProtocolEventReceived -= OnStarted;
        responded.DevToolsProtocolEventReceived -= OnResponded;
        finished.DevToolsProtocolEventReceived -= OnFinished;
        failed.DevToolsProtocolEventReceived -= OnFailed;
        requests.Clear();
    }
}
