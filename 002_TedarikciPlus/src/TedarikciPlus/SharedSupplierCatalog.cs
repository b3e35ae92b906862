/*
 * Keeps a shared catalog of supplier profiles cached as a JSON file, an encrypted per-user,
 * per-account outbox holding one pending capture, and a cart source that lists, reads and removes
 * supplier cart rows through a WebView2 session. LoadCache fills the in-memory catalog from the
 * cache file, and Accept checks a new catalog, writes it and only then swaps it in.
 * SupplierCartSource gets its accounts, browser sessions, authorization and busy state through
 * delegates from its creator. For portals that RequestPortal supports it uses that class; for the
 * others it runs learned page profiles as scripts and polls until the rows read cleanly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static class SharedSupplierCatalog
{
    internal static IReadOnlyList<SharedSupplierProfile> Profiles => profiles;
    internal static bool UseDrafts { get; set; }
    /// <summary>
    /// True when drafts are switched on globally, or when some grant matches the account's search
    /// key and its Until time is still in the future.
    /// </summary>
    internal static bool IsTraining(SupplierAccount account) => UseDrafts ||
        Grants.Any(g => g.Key == PortalSearchProfiles.Key(account) && g.Until > DateTimeOffset.UtcNow);

    /// <summary>
    /// Matches on the search profile key and returns the first hit, or null when no cached profile
    /// has that key.
    /// </summary>
    internal static SharedSupplierProfile? Find(SupplierAccount account) =>
        profiles.FirstOrDefault(p => p.Search.Key == PortalSearchProfiles.Key(account));

    internal static void LoadCache()
    {
        try
        {
            // A JSON literal null falls back to an empty list. Incomplete entries are dropped, and
            // names are normalised the same way Accept does before it stores them.
            profiles = JsonSerializer.Deserialize<SharedSupplierProfile[]>(File.ReadAllText(CachePath))?
                .Where(SupplierProfileIdentity.IsComplete).Select(p => p with { Name = SupplierProfileIdentity.DisplayName(p.Name) }).ToArray() ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { profiles = []; }
    }

    internal static void Accept(SharedSupplierProfile[] items)
    {
        // The whole batch is rejected before anything is written, so neither the file nor the
        // in-memory catalog changes when one item is incomplete.
        if (items.Any(p => !SupplierProfileIdentity.IsComplete(p))) throw new InvalidDataException("Ortak toptancı kataloğu geçersiz.");
        items = [.. items.Select(p => p with { Name = SupplierProfileIdentity.DisplayName(p.Name) })];
        Directory.CreateDirectory(AccountStore.DirectoryPath);
        // The catalog is written to a temporary file and then moved over the cache with overwrite.
        // The finally block removes a leftover temporary file when the write or the move throws;
        // after a successful move it no longer exists.
        var temporary = CachePath + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(items)); File.Move(temporary, CachePath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // The in-memory list changes only after the file is in place, so a failed write leaves the
        // previous catalog active.
        profiles = items;
    }

    internal static SharedSupplierProfile Build(SupplierAccount account)
    {
        // Collects the locally stored search, cart, sign-in and photo training for the account,
        // and Validate then rejects the result unless every required part is present.
        var profile = new SharedSupplierProfile(account.Supplier, SupplierProfileIdentity.CleanUrl(account.PortalUrl), 0,
            PortalSearchProfiles.Local.Find(account), PortalCartProfiles.Local.Find(account),
            PortalSignInProfiles.Local.Find(account), PortalPhotoTraining.Find(account));
        Validate(profile);
        return profile;
    }

    internal static void Validate(SharedSupplierProfile p)
    {
        // Requires a complete identity, valid sign-in, a routable search with a layout field, and
        // valid product, rows and remove cart profiles. Any gap throws a single message that lists
        // all the training steps.
        if (!SupplierProfileIdentity.IsComplete(p) || !PortalSignInProfiles.IsValid(p.SignIn) ||
            !PortalSearchProfiles.IsRoute(p.Search.Route) || p.Search.Layout.Field is null || !PortalCartProfiles.IsValid(p.Cart.Product) ||
            !PortalCartProfiles.IsValid(p.Cart.Rows) || !PortalCartProfiles.IsValid(p.Cart.Remove)) throw new InvalidDataException("Giriş, arama, sepete ekleme, sepet satırları, silme ve görsel eğitimlerini tamamlayın.");
    }

    /// <summary>
    /// Always replaced as a whole array and never changed in place; Profiles exposes whichever
    /// array is current.
    /// </summary>
    private static SharedSupplierProfile[] profiles = [];
    internal static SupplierTrainingGrant[] Grants { get; set; } = [];
    private static readonly string CachePath = Path.Combine(AccountStore.DirectoryPath, "shared-supplier-catalog.json");
}

/// <summary>
/// Holds at most one pending submission per user and account, in a single file; directory replaces
/// the account store path when it is given.
/// </summary>
internal sealed class SupplierCaptureOutbox(Guid userId, Guid accountId, string? directory = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The N format writes each Guid as 32 hex digits without hyphens, so the folder and file names
    /// are plain.
    /// </summary>
    private readonly string path = Path.Combine(directory ?? AccountStore.DirectoryPath, "CaptureOutbox", userId.ToString("N"), accountId.ToString("N") + ".dat");

    internal SupplierCaptureSubmission? Read()
    {
        if (!File.Exists(path)) return null;
        var file = new FileInfo(path);
        // The limit on the encrypted file (8 MiB) is larger than the plaintext limit in Save (4
        // MiB), leaving room for the overhead that encryption adds.
        if (file.Length > 8L * 1024 * 1024) throw new InvalidDataException("Bekleyen kayıt boyut sınırını aşıyor.");
        // CurrentUser-scope DPAPI means only the same Windows user can decrypt the file; for
        // anyone else Unprotect throws.
        var bytes = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The decrypted buffer is zeroed whether deserialisation succeeds or throws. A stored JSON
        // null becomes an InvalidDataException.
        try { return JsonSerializer.Deserialize<SupplierCaptureSubmission>(bytes, Json) ?? throw new InvalidDataException("Bekleyen kayıt okunamadı."); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    internal void Save(SupplierCaptureSubmission capture)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(capture, Json);
        try
        {
            // The size check runs inside the outer try, so the plaintext is zeroed even when it is
            // too large to save.
            if (bytes.Length > 4L * 1024 * 1024) throw new InvalidDataException("Bekleyen kayıt boyut sınırını aşıyor.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, System.Security.Cryptography.ProtectedData.Protect(bytes, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
                // Moving the temporary file over the target with overwrite replaces a previous
                // capture in one step.
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Deletes only when the stored submission carries this id, so a newer capture saved to the
    /// same path is kept. Read can still throw on an unreadable file.
    /// </summary>
    internal void Remove(Guid id) { if (Read()?.Id == id) File.Delete(path); }
}

/// <summary>The supplier carts that <see cref="RequestCartWindow"/> shows and edits.</summary>
internal interface ISupplierCartSource
{
    bool CanWork { get; }
    void SetBusy(bool value);
    CartSupplierChoice[] Choices();
    void OpenPortal(CartSupplierChoice choice);
    Task<RequestPortal.Cart[]> CartsAsync(CartSupplierChoice choice, CancellationToken token);
    Task<RequestPortal.CartItem[]> RowsAsync(CartSupplierChoice choice, int cartId, CancellationToken token);
    Task<bool> RemoveAsync(CartSupplierChoice choice, RequestPortal.CartItem selected, CancellationToken token);
}

internal sealed record CartSupplierChoice(SupplierAccount Account, string Label, string Detail, string State, bool Ready, bool Supported);

internal sealed class SupplierCartSource(Func<SupplierAccount[]> accounts, Func<SupplierAccount, CoreWebView2?> session, Action<SupplierAccount> openPortal, Func<bool> canWork, Func<Task<bool>> authorize, Action<bool> setBusy, Func<SupplierAccount, PortalCartProfile?>? profileFor = null, Action<string>? trace = null) : ISupplierCartSource
{
    /// <summary>
    /// A supplied lookup replaces the local cart profile store entirely.
    /// </summary>
    PortalCartProfile? Profile(SupplierAccount account) => profileFor is null ? PortalCartProfiles.Local.Find(account) : profileFor(account);
    public bool CanWork => canWork();
    public void SetBusy(bool value) => setBusy(value);
    /// <summary>
    /// Sorted by supplier and then user name, both case-insensitive in the current culture.
    /// </summary>
    public CartSupplierChoice[] Choices() => [.. accounts()
        .OrderBy(a => a.Supplier, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(a => a.UserName, StringComparer.CurrentCultureIgnoreCase)
        .Select(a => {
            // The && binds tighter than ||, so a learned portal counts only when its rows profile
            // exists and is valid.
            var supported = RequestPortal.Supports(a) || Profile(a)?.Rows is { } rows && PortalCartProfiles.IsValid(rows);
            var signedIn = session(a) is not null;
            // Detail falls back to the portal host when there is no user name. State prefers a
            // missing-training notice over the session state.
            return new CartSupplierChoice(a, a.Supplier, a.UserName.Length > 0 ? a.UserName : a.PortalHost,
                !supported ? "Sepet okuma eğitimi yok" : signedIn ? "Oturum açık" : "Giriş gerekli", signedIn, supported);
        })];

    /// <summary>
    /// Throws when the account has left the current list since the choices were built, or when its
    /// browser session is closed.
    /// </summary>
    CoreWebView2 Browser(CartSupplierChoice choice) => accounts().Contains(choice.Account)
        ? session(choice.Account) ?? throw new InvalidOperationException("Toptancı oturumu kapalı. Portalda giriş yapın.")
        : throw new InvalidOperationException("Toptancı hesabı değişti. Yeniden seçin.");

    /// <summary>
    /// Learned removal needs both a valid rows profile, to find the row, and a valid remove
    /// profile, to act on it.
    /// </summary>
    public bool CanRemove(CartSupplierChoice choice) => RequestPortal.Supports(choice.Account) ||
        Profile(choice.Account) is { Rows: { } rows, Remove: { } remove } && PortalCartProfiles.IsValid(rows) && PortalCartProfiles.IsValid(remove);

    public void OpenPortal(CartSupplierChoice choice)
    {
        // A choice whose account is gone is ignored quietly.
        if (accounts().Contains(choice.Account)) openPortal(choice.Account);
    }

    public async Task<RequestPortal.Cart[]> CartsAsync(CartSupplierChoice choice, CancellationToken token)
    {
        // Authorization runs before any portal access, and cancellation is checked only after it
        // returns.
        if (!await authorize()) throw new InvalidOperationException("Uygulama oturumu doğrulanamadı.");
        token.ThrowIfCancellationRequested();
        var browser = Browser(choice);
        // A learned portal is shown as a single synthetic cart with id 1 and a zero count.
        return RequestPortal.Supports(choice.Account) ? await RequestPortal.CartsAsync(browser, choice.Account, token)
            : [new RequestPortal.Cart(1, $"{choice.Label} sepeti", 0)];
    }

    public Task<RequestPortal.CartItem[]> RowsAsync(CartSupplierChoice choice, int cartId, CancellationToken token) =>
        RequestPortal.Supports(choice.Account) ? RequestPortal.CartAsync(Browser(choice), choice.Account, cartId, token) : LearnedRowsAsync(choice, token);

    private async Task<RequestPortal.CartItem[]> LearnedRowsAsync(CartSupplierChoice choice, CancellationToken token)
    {
        var browser = Browser(choice);
        var profile = Profile(choice.Account);
        // Throws unless a valid rows layout exists; the profile's Open setting is then used to
        // reach the cart page.
        if (profile?.Rows is not { } layout || !PortalCartProfiles.IsValid(layout)) throw new InvalidOperationException("Sepet okuma eğitimi gerekli.");
        var uri = new Uri(choice.Account.PortalUrl);
        var address = new B2bPortalAddress(uri);
        if (!await B2bPortalSearch.OpenCartViewAsync(browser, address, uri, layout, profile.Open, token))
            throw new InvalidOperationException("Öğretilen sepet sayfası açılamadı.");
        // Polls up to 25 times, 120 ms apart, until a snapshot has no unreadable rows. A null
        // snapshot also retries.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            var raw = await browser.ExecuteScriptAsync(LearnedPortalCart.RowsScript(address, layout.Route, null, layout, true)).WaitAsync(token);
            var snapshot = LearnedPortalCart.ReadRowsSnapshot(raw);
            if (snapshot is { Unreadable: 0 }) return [.. snapshot.Rows.Select(row =>
            {
                // A quantity outside 1..int.MaxValue fails the whole read immediately instead of
                // retrying, because the cast to int needs that range.
                var quantity = LearnedPortalCart.TryCartQuantity(new(new[] { row }, 0, null), SmartProductCode.Normalize(row.Code), null);
                if (quantity is not (> 0 and <= int.MaxValue))
                    throw new InvalidOperationException("Sepetteki miktar okunamadı. Portalda kontrol edin.");
                // Learned rows get zero ids and a key built from the code, so the code is the only
                // identity that removal can use.
                return new RequestPortal.CartItem(1, 0, 0, row.Code, row.Name ?? "", row.Brand ?? "", (int)quantity.Value,
                    row.Unit ?? "", null, $"learned:{row.Code}") { AddedBy = row.AddedBy };
            })];
            await Task.Delay(120, token);
        }
        throw new InvalidOperationException("Öğretilen sepet satırları eksiksiz okunamadı. Portalı kontrol edin.");
    }

    public async Task<bool> RemoveAsync(CartSupplierChoice choice, RequestPortal.CartItem selected, CancellationToken token)
    {
        if (!await authorize()) throw new InvalidOperationException("Uygulama oturumu doğrulanamadı.");
        trace?.Invoke("cart removal authorized");
        var browser = Browser(choice);
        if (RequestPortal.Supports(choice.Account)) return await RequestPortal.RemoveAsync(browser, choice.Account, selected, token);
        if (!CanRemove(choice)) throw new InvalidOperationException("Bu toptancı için satır silme eğitimi yok.");
        // A fresh read must hold exactly one row with this code, equal to the selected item, so
        // the row removed is the one the user saw.
        var before = await LearnedRowsAsync(choice, token);
        trace?.Invoke("cart removal reread completed");
        if (before.Count(r => r.Code == selected.Code) != 1 || before.Single(r => r.Code == selected.Code) != selected)
            throw new InvalidOperationException("Sepet satırı değişmiş. Yenileyip tekrar kontrol edin.");
        var profile = Profile(choice.Account)!;
        var layout = profile.Rows!;
        var remove = profile.Remove!;
        var address = new B2bPortalAddress(new Uri(choice.Account.PortalUrl));
        if (remove.ContextTarget is not null)
        {
            var opened = await browser.ExecuteScriptAsync(LearnedPortalCart.RemoveScript(address, layout, null, remove, selected.Code, true, true)).WaitAsync(token);
            // ExecuteScriptAsync returns JSON, so a string result arrives with its quotes.
            if (opened != "\"context-opened\"") throw new InvalidOperationException("Ürünün silme menüsü açılamadı.");
        }
        var matched = "";
        // With a context menu, the match is retried up to 20 times, 75 ms apart, while the menu
        // renders; without one there is a single attempt.
        for (var attempt = 0; attempt < 20; attempt++) { matched = await browser.ExecuteScriptAsync(LearnedPortalCart.RemoveScript(address, layout, null, remove, selected.Code, true)).WaitAsync(token); if (matched == "\"matched\"" || remove.ContextTarget is null) break; await Task.Delay(75, token); }
        if (matched != "\"matched\"") throw new InvalidOperationException("Ürünün silme alanı doğrulanamadı.");
        trace?.Invoke("cart removal control matched");
        // Cancellation is checked here and not passed to the submit script, so once the removal is
        // submitted it is awaited to completion.
        token.ThrowIfCancellationRequested();
        var result = await browser.ExecuteScriptAsync(LearnedPortalCart.ConfirmedRemoveScript(address, layout, remove, selected.Code));
        trace?.Invoke("cart removal submitted");
        if (result != "\"submitted\"") return false;
        // Verification runs on its own 12-second budget, separate from the caller's token.
        using var verification = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        try
        {
            for (var attempt = 0; attempt < 25; attempt++)
            {
                await Task.Delay(120, verification.Token);
                var after = await LearnedRowsAsync(choice, verification.Token);
                trace?.Invoke($"cart verification rows={after.Length}");
                // Success requires the code to be gone and every other row to be unchanged. For
                // example, removing B from A,B,C gives true for A,C but false for A alone.
                if (after.All(row => row.Code != selected.Code))
                    return before.Where(row => row.Code != selected.Code).OrderBy(row => row.Code)
                        .SequenceEqual(after.OrderBy(row => row.Code));
            }
        }
        catch (OperationCanceledException) when (verification.IsCancellationRequested) { }
        // A timeout or 25 reads that still show the code both end here as false.
        return false;
    }
}
