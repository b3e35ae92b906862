/*
 * Deserializes recording events from JSON and aborts a matching in-page recorder through WebView2
 * script.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace TedarikciPlus;

internal static partial class LearnedPortalSearch
{
    /// <summary>
    /// Strings over 128,000 characters return null without being parsed.
    /// </summary>
    internal static RecordingEvent? ReadRecordingEvent(string json)
        => json.Length <= 128_000
            ? JsonSerializer.Deserialize<RecordingEvent>(json, Json)
            : null;

    /// <summary>
    /// The id is JSON-serialized into a script literal, so only a recorder whose id matches is
    /// aborted.
    /// </summary>
    internal static Task<string?> StopRecorderAsync(CoreWebView2 browser, string id)
        => browser.ExecuteScriptAsync($"if (window.__tedarikciPlusRecorder?.id === {JsonSerializer.Serialize(id)}) window.__tedarikciPlusRecorder.abort.abort();");
}
