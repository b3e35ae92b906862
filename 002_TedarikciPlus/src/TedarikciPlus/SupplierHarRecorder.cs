/*
 * Records the embedded browser's network traffic into a size-bounded, sanitized HAR-style archive,
 * spaces out portal queries, and reads and writes JSON rule files and supplier keys. In the
 * recorder, DevTools events carry data through a map of pending items keyed by request id.
 * Response metadata is stored on the item; when loading finishes or fails the item is taken out,
 * its body is read for some textual types, and Add sanitizes it and appends it. StartAsync must
 * subscribe before traffic matters, StopAsync drains body reads and flushes what is left, and
 * Dispose drops everything. The pacer queues queries per portal origin and lets at most two run at
 * once across all origins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal sealed partial class SupplierHarRecorder : IDisposable
{
    private readonly CoreWebView2 browser;
    private readonly Func<string, Task<string>> readResponseBody;
    private readonly string portalUrl;
    private readonly HarSanitizer sanitizer;
    /// <summary>
    /// Origins seen in traffic but not yet allowed; AllowOrigin moves an entry out of here into the
    /// allowed list.
    /// </summary>
    private readonly HashSet<string> discoveredOrigins = new(StringComparer.OrdinalIgnoreCase);
    private string[] origins;
    private readonly CoreWebView2DevToolsProtocolEventReceiver started, responded, finished, failed;
    /// <summary>
    /// Requests awaiting completion, keyed by DevTools request id; pendingBytes mirrors the summed
    /// Bytes of these items.
    /// </summary>
    private readonly Dictionary<string, Pending> pending = new();
    private readonly List<JsonElement> entries = [];
    /// <summary>
    /// Body reads in flight; OnFinished skips reading when four are running, and StopAsync waits on
    /// this set.
    /// </summary>
    private readonly HashSet<Task> reads = [];
    private bool stopped, disposed;
    /// <summary>
    /// Serialized size of accepted entries, checked against the archive limit in Add.
    /// </summary>
    private int bytes, pendingBytes;
    internal IReadOnlyCollection<string> DiscoveredOrigins => discoveredOrigins;
    internal string[] AllowedOrigins => [.. origins];
    /// <summary>
    /// Rebuilds the allowed list through HarSanitizer.Origins with the portal URL, so later entries
    /// are archived against the widened list; throws once recording has stopped.
    /// </summary>
    internal void AllowOrigin(string origin)
    {
        if (stopped || disposed) throw new InvalidOperationException("Kayıt açık değil.");
        origins = HarSanitizer.Origins(portalUrl, [.. origins, origin]);
        discoveredOrigins.Remove(origin);
        Changed?.Invoke();
    }
    internal string TaskKind { get; set; } = "login";
    internal int Count => entries.Count;
    internal int Omitted { get; private set; }
    internal bool Full { get; private set; }
    internal DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    internal event Action? Changed;
    /// <summary>
    /// Removing through here keeps pendingBytes equal to the bytes of items still waiting.
    /// </summary>
    private bool TakePending(string id, out Pending item)
    {
        if (pending.Remove(id, out item!)) { pendingBytes -= item.Bytes; return true; }
        item = null!;
        return false;
    }
    private sealed record Pending(JsonObject Entry, string Task, int Bytes) { internal string Mime = ""; internal int Status; internal JsonArray Headers = []; }

    internal SupplierHarRecorder(CoreWebView2 browser, SupplierAccount account, string[] origins, Func<string, Task<string>>? readResponseBody = null)
    {
        // The default body reader asks DevTools for the body by request id; the sanitizer is
        // seeded with the account's password, user name and customer code.
        this.browser = browser; portalUrl = account.PortalUrl; this.origins = origins; this.readResponseBody = readResponseBody ?? (id => browser.CallDevToolsProtocolMethodAsync("Network.getResponseBody", JsonSerializer.Serialize(new { requestId = id }))); sanitizer = new([account.Password, account.UserName, account.CustomerCode]);
        started = browser.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent");
        responded = browser.GetDevToolsProtocolEventReceiver("Network.responseReceived");
        finished = browser.GetDevToolsProtocolEventReceiver("Network.loadingFinished");
        failed = browser.GetDevToolsProtocolEventReceiver("Network.loadingFailed");
    }

    /// <summary>
    /// Handlers are attached before Network.enable so no event between enabling and subscribing is
    /// lost.
    /// </summary>
    internal async Task StartAsync(CancellationToken ct)
    {
        started.DevToolsProtocolEventReceived += OnStarted;
        responded.DevToolsProtocolEventReceived += OnResponded;
        finished.DevToolsProtocolEventReceived += OnFinished;
        failed.DevToolsProtocolEventReceived += OnFailed;
        try
        {
            // DevTools buffers are capped at 8 MiB total (8 << 20), 1 MiB per resource (1 << 20)
            // and 512 KiB of post data (512 << 10).
            await browser.CallDevToolsProtocolMethodAsync("Network.enable", JsonSerializer.Serialize(new { maxTotalBufferSize = 8 << 20, maxResourceBufferSize = 1 << 20, maxPostDataSize = 512 << 10 })).WaitAsync(ct);
        }
        catch
        {
            // Network handlers must not survive a failed start.
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Returns "" for a non-object node, a missing property or a non-string value, so callers never
    /// see null.
    /// </summary>
    private static string Text(JsonElement node, string name) => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// Keeps only header names, at most the first 100, each with a redacted value, so no header
    /// value reaches the archive.
    /// </summary>
    private static JsonArray HeaderStructure(JsonElement raw)
    {
        var safe = new JsonArray();
        if (raw.ValueKind == JsonValueKind.Object)
            foreach (var caught in raw.EnumerateObject().Take(100))
                safe.Add(new JsonObject { ["name"] = caught.Name, ["value"] = HarSanitizer.Redacted });
        return safe;
    }
    private void OnResponded(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        if (stopped || disposed) return;
        try
        {
            using var doc = JsonDocument.Parse(args.ParameterObjectAsJson); var root = doc.RootElement;
            // Responses for unknown ids, or without a response object, are ignored.
            if (!pending.TryGetValue(Text(root, "requestId"), out var item) || !root.TryGetProperty("response", out var response)) return;
            // Status arrives as a JSON number and is truncated to int, e.g. 200.0 gives 200.
            item.Mime = Text(response, "mimeType"); if (response.TryGetProperty("headers", out var headers)) item.Headers = HeaderStructure(headers); if (response.TryGetProperty("status", out var status)) item.Status = (int)status.GetDouble();
        }
        catch (Exception caught) when (IsRecordingFailure(caught)) { Omitted++; }
    }
    /// <summary>
    /// Async void handler: the exception filter counts expected failures in Omitted instead of
    /// letting them escape to the event source.
    /// </summary>
    private async void OnFinished(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        if (stopped || disposed) return;
        try
        {
            using var doc = JsonDocument.Parse(args.ParameterObjectAsJson); var root = doc.RootElement; var id = Text(root, "requestId"); if (!TakePending(id, out var item)) return;
            double encoded = root.TryGetProperty("encodedDataLength", out var value) ? value.GetDouble() : 0;
            // Only JSON, exact text/html and JavaScript bodies are read; anything else is recorded
            // without text.
            bool textual = item.Mime.Contains("json", StringComparison.OrdinalIgnoreCase) || item.Mime.Equals("text/html", StringComparison.OrdinalIgnoreCase) || item.Mime.Contains("javascript", StringComparison.OrdinalIgnoreCase);
            // Large bodies, non-text types, or a fifth concurrent read all fall back to an entry
            // with no body text.
            if (!textual || encoded > SupplierCaptureLimits.MaxBodyBytes || reads.Count >= 4) { Add(item, null); return; }
            var read = ReadBody(id, item);
            reads.Add(read);
            // The read is removed from the set even if it throws, so StopAsync never waits on a
            // finished task.
            try { await read; } finally { reads.Remove(read); }
        }
        catch (Exception caught) when (IsRecordingFailure(caught)) { Omitted++; }
    }
    private async Task ReadBody(string id, Pending item)
    {
        string? stored = null;
        try
        {
            // A body that takes longer than four seconds raises TimeoutException, which counts as
            // omitted.
            var raw = await readResponseBody(id).WaitAsync(TimeSpan.FromSeconds(4));
            // Raw responses longer than 1,048,576 characters are not parsed; the entry is still
            // added with no text.
            if (raw.Length <= 1 << 20)
            {
                using var content = JsonDocument.Parse(raw); var root = content.RootElement; var value = Text(root, "body");
                // Base64 bodies are decoded to bytes and read as UTF-8 before measuring and
                // sanitizing.
                if (root.TryGetProperty("base64Encoded", out var encoded) && encoded.ValueKind == JsonValueKind.True) value = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                // JavaScript goes through HarTextSanitizer with the shared Scrub; other types
                // through sanitizer.Body; bodies over MaxBodyBytes are dropped to null.
                stored = Encoding.UTF8.GetByteCount(value) <= SupplierCaptureLimits.MaxBodyBytes ? item.Mime.Contains("javascript", StringComparison.OrdinalIgnoreCase) ? new HarTextSanitizer(sanitizer.Scrub).Clean(value) : sanitizer.Body(value) : null;
            }
        }
        catch (Exception caught) when (IsRecordingFailure(caught)) { Omitted++; }
        // Reached after failures too, so a request is still recorded without its body unless the
        // recorder was disposed.
        if (!disposed) Add(item, stored);
    }
    private void OnFailed(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        if (stopped || disposed) return;
        try
        {
            using var doc = JsonDocument.Parse(args.ParameterObjectAsJson);
            if (TakePending(Text(doc.RootElement, "requestId"), out var item)) Add(item, null);
        }
        catch (Exception caught) when (IsRecordingFailure(caught)) { Omitted++; }
    }
    /// <summary>
    /// Once Full is set every later entry is dropped, and a disposed recorder accepts nothing.
    /// </summary>
    private void Add(Pending item, string? text)
    {
        if (disposed || Full) return;
        try
        {
            item.Entry["response"] = new JsonObject { ["status"] = item.Status, ["headers"] = item.Headers, ["content"] = new JsonObject { ["mimeType"] = item.Mime, ["text"] = text ?? "" } };
            // The entry is wrapped in a one-entry archive so it passes the same sanitizer and
            // origin filtering as the final archive.
            var candidateDocument = sanitizer.Archive(JsonSerializer.SerializeToElement(new { log = new { entries = new[] { item.Entry } } }), portalUrl, origins);
            var entry = candidateDocument.GetProperty("log").GetProperty("entries")[0].Clone();
            int entryBytes = Encoding.UTF8.GetByteCount(entry.GetRawText());
            // Keeps 2 KiB of headroom below MaxArchiveBytes for the archive wrapper; the entry
            // that would cross it is discarded and Full is raised.
            if (bytes + entryBytes > SupplierCaptureLimits.MaxArchiveBytes - 2 * 1024) { Full = true; Changed?.Invoke(); return; }
            entries.Add(entry); bytes += entryBytes; Changed?.Invoke();
        }
        catch (Exception caught) when (IsRecordingFailure(caught)) { Omitted++; }
    }
    /// <summary>
    /// Only these exception types are swallowed and counted; any other error propagates.
    /// </summary>
    private static bool IsRecordingFailure(Exception error) => error is ArgumentException or System.Runtime.InteropServices.COMException or InvalidOperationException or JsonException or FormatException or TimeoutException or OperationCanceledException;
    internal CaptureTaskEvidence Evidence(string kind, bool complete, bool noPhoto = false, bool noNetwork = false)
    {
        var matching = entries.Where(e => e.GetProperty("_task").GetString() == kind).ToArray();
        // Successful means status 200 through 399; noNetwork holds only when requested and no
        // entry matched this task kind.
        return new CaptureTaskEvidence(kind, complete, matching.Length, matching.Count(e => { int code = e.GetProperty("response").GetProperty("status").GetInt32(); return code is >= 200 and < 400; }), noPhoto, noNetwork && matching.Length == 0);
    }
    /// <summary>
    /// Sanitizes the whole entry list again against the current portal URL and allowed origins.
    /// </summary>
    internal JsonElement Archive() => sanitizer.Archive(JsonSerializer.SerializeToElement(new { log = new { entries } }), portalUrl, origins);
    /// <summary>
    /// Unsubscribing first stops new events; body reads then get five seconds, and a timeout counts
    /// as one omission.
    /// </summary>
    internal async Task StopAsync()
    {
        stopped = true; Unsubscribe();
        try { await Task.WhenAll([.. reads]).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { Omitted++; }
        // Requests that never finished are still recorded, without response text.
        foreach (var item in pending.Values) Add(item, null);
        pending.Clear(); pendingBytes = 0;
    }
    private void Unsubscribe()
    {
        started.DevToolsProtocolEventReceived -= OnStarted;
        responded.DevToolsProtocolEventReceived -= OnResponded;
        finished.DevToolsProtocolEventReceived -= OnFinished;
        failed.DevToolsProtocolEventReceived -= OnFailed;
    }
    /// <summary>
    /// Idempotent; after this, Add and ReadBody stop adding and recorded entries are gone.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; stopped = true; Unsubscribe(); pending.Clear(); pendingBytes = 0; entries.Clear();
    }
}

internal sealed class SupplierQueryPacer(TimeSpan? interval = null, TimeSpan? failureDelay = null)
{
    /// <summary>
    /// Turn serializes queries for one origin; ReadyAt is a TickCount64 deadline; Failures drives
    /// the backoff.
    /// </summary>
    private sealed class PortalQueue { internal readonly SemaphoreSlim Turn = new(1, 1); internal long ReadyAt; internal int Failures; }
    private readonly ConcurrentDictionary<string, PortalQueue> portals = new();
    /// <summary>
    /// Global cap of two queries running at once across all origins.
    /// </summary>
    private readonly SemaphoreSlim concurrent = new(2, 2);
    private readonly TimeSpan spacing = interval ?? TimeSpan.FromSeconds(2), retry = failureDelay ?? TimeSpan.FromSeconds(10);

    internal async Task<B2bPortalSearch.Result> RunAsync(string portalUrl, Func<Task<B2bPortalSearch.Result>> query, CancellationToken cancellation)
    {
        // Origin is scheme plus authority, lower-cased, so URLs on the same host share one queue.
        string origin = new Uri(portalUrl).GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        var portal = portals.GetOrAdd(origin, _ => new PortalQueue());
        await portal.Turn.WaitAsync(cancellation);
        bool acquired = false, started = false, failed = true;
        try
        {
            // Waits out the spacing or backoff set by the previous query to this origin.
            long wait = portal.ReadyAt - Environment.TickCount64;
            if (wait > 0) await Task.Delay(TimeSpan.FromMilliseconds(wait), cancellation);
            await concurrent.WaitAsync(cancellation); acquired = true;
            cancellation.ThrowIfCancellationRequested();
            started = true;
            var result = await query(); failed = !result.Completed;
            return result;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { failed = false; throw; }
        finally
        {
            // Pacing is updated only if the query actually ran; cancellation while waiting leaves
            // ReadyAt untouched.
            if (started)
            {
                // Failures caps at 5 and resets on a completed result; cancellation by the
                // caller's token counts as success.
                portal.Failures = failed ? Math.Min(portal.Failures + 1, 5) : 0;
                // With defaults, failures 1 to 5 wait 10, 20, 40, 80 and then 120 seconds (160
                // capped), never less than the spacing.
                double delay = failed ? Math.Max(spacing.TotalMilliseconds, Math.Min(120_000, retry.TotalMilliseconds * Math.Pow(2, portal.Failures - 1))) : spacing.TotalMilliseconds;
                portal.ReadyAt = Environment.TickCount64 + (long)delay;
            }
            if (acquired) concurrent.Release();
            portal.Turn.Release();
        }
    }
}

internal static class SupplierRuleFiles
{
    /// <summary>
    /// A missing file or directory yields default; parse or access errors propagate.
    /// </summary>
    internal static T? Read<T>(string path) { try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)); } catch (FileNotFoundException) { return default; } catch (DirectoryNotFoundException) { return default; } }

    internal static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temporary file and moving it over the target means readers see
        // either the old or the new whole file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // After a successful move the temporary path no longer exists; on failure the leftover
        // temporary file is removed.
        try { File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value)); File.Move(temp, path, true); }
        finally { File.Delete(temp); }
    }
    /// <summary>
    /// Host checks come first, then the normalized supplier name, and finally a key built from the
    /// host or the name.
    /// </summary>
    internal static string SupplierKey(SupplierAccount account)
    {
        string host = SupplierAccount.TryPortalUri(account.PortalUrl, out var uri) ? uri.IdnHost : "";
        if (UnderDomain(host, "adaoto.com.tr")) return "dinamik";
        if (UnderDomain(host, "martas.com.tr")) return "martas";
        // Normalizes the supplier name and keeps only letters and digits before comparing to known
        // spellings.
        string normal = new(SmartProductCode.Normalize(account.Supplier).Where(char.IsLetterOrDigit).ToArray());
        if (normal is "DINAMIK" or "DINAMIKOTO" or "ADAOTO") return "dinamik";
        // Accepts the name written with Ş or with plain S.
        string normalTurkish = normal.Replace('Ş', 'S');
        if (normalTurkish is "MARTAS" or "MARTASOTOMOTIV") return "martas";
        // Prefix keeps host-based and name-based keys from colliding.
        return host.Length > 0 ? "portal:" + host : "name:" + normal;
    }
    /// <summary>
    /// Matches the domain itself or any subdomain, using an ordinal comparison.
    /// </summary>
    private static bool UnderDomain(string host, string domain) => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
}
