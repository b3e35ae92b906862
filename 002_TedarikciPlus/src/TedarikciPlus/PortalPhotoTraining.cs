/*
 * Keeps a portal's local training files and learns or replays the control in a result row that
 * opens a product photo. A reset removes one account's entries from four local JSON arrays. A
 * photo profile is read from the local file while the account is training and from the shared
 * catalog otherwise. A profile is saved only after validation, and it replaces any entry with the
 * same key. ReadPhotoAsync runs a script in WebView2: the first call records the user's click or
 * clicks the learned control, and later calls poll until a new, large, visible image appears.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>The local training files of a portal, all of which a reset clears for that portal.</summary>
internal static class PortalTrainingProfiles
{
    /// <summary>
    /// These are the four training files a reset clears; files that do not exist are skipped.
    /// </summary>
    private static readonly string[] Files =
        ["portal-signin-profiles.json", "portal-search-profiles.json", "portal-cart-profiles.json", "portal-photo-profiles.json"];

    internal static void Reset(SupplierAccount account, string? directory = null)
    {
        var key = PortalSearchProfiles.Key(account);
        foreach (var path in Files.Select(file => Path.Combine(directory ?? AccountStore.DirectoryPath, file)).Where(File.Exists))
        {
            // A file whose root is not an array throws instead of being overwritten.
            var profiles = JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? throw new JsonException("Eğitim dosyası okunamadı.");
            // Nodes are deep-cloned because a JsonNode can belong to only one parent array.
            // Entries without a Key are kept.
            var kept = new JsonArray([.. profiles.Where(profile => profile?["Key"]?.GetValue<string>() != key).Select(profile => profile?.DeepClone())]);
            // The file is written only when an entry was actually removed.
            if (kept.Count != profiles.Count) SupplierRuleFiles.Save(path, kept);
        }
    }
}

/// <summary>
/// The learned photo step of a portal: which control in a result row opens the product's photo. Training records the
/// control the user clicks in the row of a given code; a search replays it and reads the photo that opens.
/// </summary>
internal static class PortalPhotoTraining
{
    private static readonly string LocalPath = Path.Combine(AccountStore.DirectoryPath, "portal-photo-profiles.json");

    /// <summary>
    /// A training account reads the local file; any other account takes the photo step of its
    /// shared catalog profile.
    /// </summary>
    internal static PortalPhotoProfile? Find(SupplierAccount account) =>
        SharedSupplierCatalog.IsTraining(account)
            ? Read().FirstOrDefault(profile => profile.Key == PortalSearchProfiles.Key(account))
            : SharedSupplierCatalog.Find(account)?.Photo;

    internal static bool Save(PortalPhotoProfile? profile, string? path = null)
    {
        path ??= LocalPath;
        // A profile must have a key and a valid route, and NoImages must be true exactly when
        // there is no control. For example, NoImages set together with a control is rejected.
        if (profile is null || profile.Key.Length == 0 || !PortalSearchProfiles.IsRoute(profile.Route)
            || profile.NoImages != (profile.Control is null)) return false;
        try
        {
            // The entry with the same key is dropped and the new one appended. IO and access
            // failures give false instead of throwing.
            SupplierRuleFiles.Save(path, Read(path).Where(item => item.Key != profile.Key).Append(profile).ToArray());
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    internal static PortalPhotoProfile[] Read(string? path = null)
    {
        // A file that is missing, unreadable or malformed reads as an empty array.
        try { return SupplierRuleFiles.Read<PortalPhotoProfile[]>(path ?? LocalPath) ?? []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>
    /// Trailing slashes and letter case are ignored, so "/Search/" matches "/search".
    /// </summary>
    internal static bool SameRoute(string first, string second) =>
        string.Equals(first.TrimEnd('/'), second.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The script fails with "page" when the origin, the top frame, or the timeOrigin-and-href
    /// stamp differ. Its state lives on window between calls. A start call needs exactly one row
    /// that contains the code, snapshots the current images, and either clicks the single matching
    /// learned control or listens once for the user's click in that row. Later calls report the
    /// first new visible image of at least 120×120 pixels, together with the control.
    /// </summary>
    private const string Script = """
        (({ origin, stamp, code, control, start }) => {
            const normalize = value => String(value ?? '').replace(/\s+/g, ' ').trim().toLocaleUpperCase('tr-TR');
            if (location.origin !== origin || window !== window.top
                || stamp && String(performance.timeOrigin) + '|' + location.href !== stamp) return { failure: 'page' };
            const state = window.__tedarikciPlusPhoto ??= { images: new Set([...document.images].map(image => image.currentSrc || image.src)) };
            const rows = [...document.querySelectorAll('tr,[role=row]')].filter(row => normalize(row.innerText).includes(code));
            const locate = element => {
                for (const attribute of ['title', 'aria-label', 'data-action', 'class', 'id'])
                    if (element.getAttribute(attribute)) return { tag: element.localName, attribute, value: element.getAttribute(attribute) };
                return { tag: element.localName, attribute: 'tag', value: '' };
            };
            if (start) {
                if (rows.length !== 1) return { failure: rows.length ? 'ambiguous' : 'missing' };
                state.images = new Set([...document.images].map(image => image.currentSrc || image.src));
                if (control) {
                    const matches = [...rows[0].querySelectorAll(control.tag)].filter(element => control.attribute === 'tag'
                        || element.getAttribute(control.attribute) === control.value);
                    if (matches.length !== 1) return { failure: 'control' };
                    state.control = control;
                    matches[0].click();
                } else {
                    state.control = null;
                    rows[0].addEventListener('click', event => { state.control = locate(event.target.closest('a,button,img,span,i,div') ?? event.target); },
                        { capture: true, once: true });
                }
                return { waiting: true };
            }
            if (!state.control) return { waiting: true };
            const opened = [...document.images].filter(image => !state.images.has(image.currentSrc || image.src)
                && image.naturalWidth >= 120 && image.naturalHeight >= 120 && image.getClientRects().length > 0);
            return opened.length ? { source: opened[0].currentSrc || opened[0].src, control: state.control } : { waiting: true };
        })
        """;

    /// <summary>
    /// The script's lowercase keys bind to these properties because the Web serializer defaults
    /// read names without regard to case.
    /// </summary>
    private sealed record Answer(string? Source, PortalPhotoControl? Control, bool Waiting, string? Failure);

    // With no control, waits for the user's click in the code's row; the capture then names that control.
    internal static async Task<PortalPhotoCapture?> ReadPhotoAsync(CoreWebView2 browser, B2bPortalAddress address, string code,
        string route, PortalPhotoControl? control, CancellationToken token, string? stamp = null, Action<string>? failed = null)
    {
        // The browser must show the same result route that the profile learned, compared without
        // regard to case or a trailing slash.
        if (PortalSearchProfiles.Route(address, browser.Source, true) is not { } current || !SameRoute(current, route))
        {
            failed?.Invoke("Ürün sonuç ekranı açık değil.");
            return null;
        }
        // All of the script's arguments travel as one serialized object literal, with the code
        // normalized before it is sent.
        async Task<Answer?> Ask(bool start) => JsonSerializer.Deserialize<Answer>(await browser.ExecuteScriptAsync(
            $"{Script}({JsonSerializer.Serialize(new { origin = address.Origin, stamp, code = SmartProductCode.Normalize(code), control, start }, Json)})")
            .WaitAsync(token), Json);
        var answer = await Ask(true);
        // Polls every 250 ms: up to 600 times (about 150 s) while waiting for the user's click,
        // and 40 times (about 10 s) when replaying a learned control.
        for (var attempt = 0; answer is { Waiting: true } && attempt < (control is null ? 600 : 40); attempt++)
        {
            await Task.Delay(250, token);
            answer = await Ask(false);
        }
        // A capture needs both the photo source and the control that opened it.
        if (answer is { Source: { } source, Control: { } used }) return new PortalPhotoCapture(source, used);
        // A null answer, or polling that ran out while still waiting, gets the general "photo did
        // not open" message.
        failed?.Invoke(answer?.Failure switch
        {
            "missing" => "Bu stok kodu sonuç ekranında görünmüyor.",
            "ambiguous" => "Bu stok kodu sonuç ekranında birden çok satırda görünüyor.",
            "control" => "Öğrenilen görsel düğmesi satırda bulunamadı.",
            _ => "Ürün fotoğrafı açılmadı."
        });
        return null;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
