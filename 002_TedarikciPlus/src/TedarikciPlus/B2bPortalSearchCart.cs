/*
 * Adds a search result to the supplier's cart by running the learned add script in the page that
 * showed it, and reads pack sizes from result rows. TrySubmitAsync starts a PortalCartSubmission
 * watcher, then loops on the script's one-word reply. "opening" moves to the next gate,
 * "missing-product" is retried after the first pass, and "submitted" waits for the watcher to
 * confirm the request. B2bPortalSearchDetailReader finds the matching row's text and extracts a
 * pack count and unit with a regular expression. PartLabels holds the text shown after a confirmed
 * addition.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>Adds a result row to the supplier's cart through the learned add step, in the page that showed it.</summary>
static class B2bPortalSearchCart
{
    internal static async Task<PortalCartSubmission.Result> TrySubmitAsync(
        SupplierAccount account, B2bPortalAddress address, CoreWebView2 browser, string code, string? brandedCode,
        LearnedPortalCart.ReplayIdentity identity, PortalCartProduct product, int quantity, PortalCartOpen? open,
        bool reused, int gates, CancellationToken token, string? stamp)
    {
        // The watcher is started before the first script runs and is disposed when the method
        // returns on any path.
        using var network = new PortalCartSubmission(browser, address);
        await network.StartAsync(token);
        // pass starts at 1 and counts gates opened. wait counts retries for a missing product. For
        // example, with gates 3, "opening" on passes 1 and 2 leads to pass 3, where a further
        // "opening" no longer matches the guarded case.
        for (int pass = 1, wait = 0; ; )
        {
            // Checked on every pass, because a retry may find the browser on the login page.
            if (address.IsLoginPage(browser.Source))
                return new PortalCartSubmission.LoginRequired("Portal oturumu kapandı. Giriş yapıp ürünü yeniden ekleyin.");
            // The script's reply is a JSON string. A null reply becomes an empty string, which
            // reaches the default case and the generic row failure.
            var response = JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync(LearnedPortalCart.AddScript(
                address, product, code, quantity, pass < gates, brandedCode, stamp, false, reused, false, identity)).WaitAsync(token)) ?? "";
            switch (response)
            {
                case "submitted":
                    // "submitted" only means the script acted. If the watched request is not
                    // confirmed, resubmission is blocked so the item is not added twice.
                    return await network.WaitAsync(token) ? new PortalCartSubmission.SubmitSettled()
                        : new PortalCartSubmission.BlockResubmissionUnconfirmed("Sepete ekleme isteği tamamlanmadı. Tekrar eklemeden önce toptancının sepetini kontrol edin.");
                case "opening" when pass < gates:
                    pass++;
                    await Task.Delay(200, token);
                    continue;
                // A missing product is retried only after the first pass, at most 14 times 200 ms
                // apart. On pass 1, or once the retries are used up, it falls to the default case
                // and is rejected.
                case "missing-product" when pass > 1 && ++wait < 15:
                    await Task.Delay(200, token);
                    continue;
                case "ambiguous-product":
                    return new PortalCartSubmission.AmbiguousIdentity(B2bPortalSearch.RowFailure(response), null);
                // "opening" reaches this case only when no gates remain, which is treated the same
                // as learned controls that can no longer be found.
                case "missing-controls" or "controls-changed" or "opening":
                    return new PortalCartSubmission.AmbiguousIdentity(
                        "Öğretilen sepete ekleme alanları bulunamadı. Paneli Eğit’te sepete ekleme adımını yenileyin.", PortalTrainingStep.CartAdd);
                case "quantity-rejected":
                    return new PortalCartSubmission.Rejected("Portal bu adedi kabul etmedi. Ürün eklenmedi.");
                default:
                    return new PortalCartSubmission.Rejected(B2bPortalSearch.RowFailure(response));
            }
        }
    }
}

/// <summary>Reads the pack of a matched product from its row on the portal's results page.</summary>
static class B2bPortalSearchDetailReader
{
    internal sealed record Detail(int? Quantity, string? Unit, string Message);

    /// <summary>
    /// Matches a pack keyword, then up to 12 non-digits, a count of 1 to 5 digits and an optional
    /// unit. For example, "Koli içi: 24 adet" gives 24 and "adet".
    /// </summary>
    private static readonly Regex PackText = new(
        @"(?:paket|koli|kutu|ambalaj|pack)\D{0,12}?([0-9]{1,5})\s*(adet|ad\.?|pcs|lt|kg|m)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static async Task<Detail> ReadSaleQuantityAsync(SupplierAccount account, CoreWebView2 browser,
        B2bPortalAddress address, CancellationToken token, string code, string description, string brand)
    {
        // The row text is returned only when exactly one row of 2000 characters or fewer contains
        // the code, after its text is upper-cased with Turkish rules. Otherwise, or on another
        // origin, the script returns null.
        var script = $$"""
            ((origin, code) => {
                if (location.origin !== origin) return null;
                const normalize = value => String(value ?? '').replace(/\s+/g, ' ').trim().toLocaleUpperCase('tr-TR');
                const rows = [...document.querySelectorAll('tr,[role=row],li,.product,.item')]
                    .filter(row => normalize(row.innerText).includes(code) && row.innerText.length <= 2000);
                return rows.length === 1 ? rows[0].innerText : null;
            })({{JsonSerializer.Serialize(address.Origin)}}, {{JsonSerializer.Serialize(code)}})
            """;
        return Read(JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync(script).WaitAsync(token)), description);
    }

    /// <summary>
    /// The row must have been found. Its text is then joined with the description, so a pack
    /// mentioned in the description also counts. A count of 0 or one that does not parse gives the
    /// "no pack information" result.
    /// </summary>
    internal static Detail Read(string? text, string description)
    {
        if (text is null || PackText.Match(text + " " + description) is not { Success: true } match
            || !int.TryParse(match.Groups[1].Value, out var quantity) || quantity < 1)
            return new(null, null, "Portal paket bilgisi bildirmiyor.");
        // With no unit in the text, the unit defaults to "adet"; a matched unit is lower-cased.
        var unit = match.Groups[2].Success ? match.Groups[2].Value.ToLowerInvariant() : "adet";
        return new(quantity, unit, $"Bir paket {quantity} {unit} içerir.");
    }
}

/// <summary>The texts of a confirmed cart addition.</summary>
static class PartLabels
{
    // A cart line above this count is not compared: the portal's own counter, not an addition, decides it.
    internal const long PriceComparisonMaximum = 100_000;

    /// <summary>
    /// Text is given only when the cart count rose by exactly the ordered quantity. For example,
    /// quantity 5 with delta 5 gives a message, while delta 10 gives null.
    /// </summary>
    internal static string? SavingsMessage(int quantity, long delta) =>
        delta == quantity ? $"Sepetteki miktar {delta} adet arttı." : null;
}
