/*
 * Tests the cart code with fixed data. It covers reading a learned cart's rows into quantities,
 * the portal's sale-quantity rules, cart totals, which cart trainings PortalCartProfiles refuses,
 * and how SupplierCartSource lists suppliers and checks sessions before acting. Line builds cart
 * items in TRY without VAT unless a test overrides that.
 */
using System.Text.Json;
using Xunit;
using static TedarikciPlus.RequestPortal;

namespace TedarikciPlus.Tests;

public sealed class CartTests
{
    private static readonly PortalCartControl Control = new("input", "name", "qty");
    /// <summary>
    /// The fifth argument is Code. The test below sets Code = 2 and gets a refused profile, which
    /// couldn't differ from these Rows if Code were the sixth argument, already 2.
    /// </summary>
    private static readonly PortalCartRows Rows = new("/sepet", "#cart", "tr", "td,td,td", 0, 2);

    // Viewing a learned cart: the rows the page script read become lines with their quantities.
    [Fact]
    public void LearnedCartRowsAreReadIntoLinesWithQuantities()
    {
        var snapshot = LearnedPortalCart.ReadRowsSnapshot("""
            {"rows":[{"code":"BOSCH 0986452041","quantityText":"2 adet","name":"Balata"},{"code":"bosch 0986452041","quantityText":"3"},
                     {"code":"MANN W712","quantityText":"1,00"}],"unreadable":0}
            """);
        // Codes match regardless of case, so "2 adet" and "3" add up to 5 for one BOSCH code.
        Assert.Equal(5, LearnedPortalCart.TryCartQuantity(snapshot, "BOSCH 0986452041", null));
        // W712 with "MANN W712" as the third argument finds that row, and "1,00" with its decimal
        // comma reads as 1.
        Assert.Equal(1, LearnedPortalCart.TryCartQuantity(snapshot, "W712", "MANN W712"));
        // CartQuantity gives 0 for a code absent from the cart. TryCartQuantity gives null when
        // the quantity text has no number.
        Assert.Equal(0, LearnedPortalCart.CartQuantity(snapshot, "ELRING 1", null));
        var unclear = LearnedPortalCart.ReadRowsSnapshot("""{"rows":[{"code":"MANN W712","quantityText":"bir koli"}],"unreadable":0}""");
        Assert.Null(LearnedPortalCart.TryCartQuantity(unclear, "MANN W712", null));
    }

    // The portal's sale quantity: a pack sells in multiples, a minimum sells from that count, and an unknown rule says why.
    [Fact]
    public void SaleQuantityRulesAcceptOnlyWhatThePortalSells()
    {
        // An OrderMultiple of "4 adet" means packs of 4: 8 = 2 × 4 passes, 6 fails, and the
        // default is 4.
        var pack = PortalSaleQuantity.FromJson(JsonDocument.Parse("""{"OrderMultiple":"4 adet","Name":"Buji"}""").RootElement)!;
        Assert.True(pack.Accepts(8));
        Assert.False(pack.Accepts(6));
        Assert.Equal(4, pack.Default);
        Assert.Equal("Bu ürün 4 adedin katları halinde satılır.", pack.Message);
        // A bare "10" acts as a minimum: 9 is refused and 10 is the default. An empty first text
        // yields no rule.
        var minimum = PortalSaleQuantity.FromText("10", null)!;
        Assert.False(minimum.Accepts(9));
        Assert.Equal(10, minimum.Default);
        Assert.Null(PortalSaleQuantity.FromText("", "1"));
        // An unknown rule refuses nothing and keeps its reason as the message.
        var unknown = PortalSaleQuantity.Unknown("The portal cart table has not been recognized yet.");
        Assert.True(unknown.Accepts(1));
        Assert.Equal("The portal cart table has not been recognized yet.", unknown.Message);
        // The size comes from "Koli: 12 adet" in the detail text. Text without one gives a null
        // quantity.
        var detail = B2bPortalSearchDetailReader.Read("BOSCH 0986 · Koli: 12 adet · Stokta", "");
        Assert.Equal((12, "adet"), (detail.Quantity, detail.Unit));
        Assert.Null(B2bPortalSearchDetailReader.Read("BOSCH 0986", "Balata").Quantity);
    }

    private static CartItem Line(string code, int quantity, decimal? price, string unit = "Adet", string currency = "TRY", bool? vat = false) =>
        new(1, 1, 1, code, "Ürün", "BOSCH", quantity, unit, price, code) { Currency = currency, IncludesVat = vat };

    [Fact]
    public void CartSummariesTotalOnlyLinesThatShareCurrencyAndVat()
    {
        CartItem[] lines = [Line("A", 2, 10.5m), Line("B", 1, 100m, unit: "adet")];
        // 2 × 10.5 + 1 × 100 = 121, written with a decimal comma. "Adet" and "adet" count as one
        // unit, so 2 + 1 = 3 adet.
        Assert.Equal("Toplam 121,00 ₺", CartMetadata.Summary(lines));
        Assert.Equal("2 ürün satırı · 3 adet", CartMetadata.QuantitySummary(lines));
        // A line in another currency, with VAT, or without a price makes the total uncomputable.
        Assert.Equal("Toplam hesaplanamıyor", CartMetadata.Summary([.. lines, Line("C", 1, 5m, currency: "EUR")]));
        Assert.Equal("Toplam hesaplanamıyor", CartMetadata.Summary([.. lines, Line("C", 1, 5m, vat: true)]));
        Assert.Equal("Toplam hesaplanamıyor", CartMetadata.Summary([.. lines, Line("C", 1, null)]));
        // A line in Koli mixes units, so only the line count is left.
        Assert.Equal("3 ürün satırı", CartMetadata.QuantitySummary([.. lines, Line("C", 1, 5m, unit: "Koli")]));
        // An empty cart shows a dash rather than zero.
        Assert.Equal("Toplam —", CartMetadata.Summary([]));
    }

    [Fact]
    public void IncompleteCartTrainingIsRefused()
    {
        var product = new PortalCartProduct("/ara", Control, Control, new("button", "text", "Sepete ekle"));
        // A span as the quantity field, or an order-confirmation route, makes the product step
        // invalid.
        Assert.True(PortalCartProfiles.IsValid(product));
        Assert.False(PortalCartProfiles.IsValid(product with { Quantity = new("span", "class", "qty") }));
        Assert.False(PortalCartProfiles.IsValid(product with { Route = "/siparis/onay" }));
        Assert.True(PortalCartProfiles.IsValid(Rows));
        Assert.False(PortalCartProfiles.IsValid(Rows with { Code = 2 }));
        var profiles = new PortalCartProfiles(Path.Combine(TestData.Folder(), "cart.json"));
        // The same profile is refused when false and a remove control are added, and accepted
        // without them.
        Assert.False(profiles.TrySave(new PortalCartProfile("k", product, null, "/sepet", Rows, false, new PortalCartRemove(Control))));
        Assert.True(profiles.TrySave(new PortalCartProfile("k", product, null, "/sepet", Rows)));
        Assert.Equal("/sepet", Assert.Single(profiles.Read()).ViewRoute);
        // A training that stopped after the add step is kept, but its missing rows can't carry a cart add.
        Assert.True(profiles.TrySave(new PortalCartProfile("k", product)));
        // The second save under "k" replaced the first, so the single stored profile has rows that
        // IsValid refuses.
        Assert.False(PortalCartProfiles.IsValid(Assert.Single(profiles.Read()).Rows));
    }

    // The cart window's source: who can show a cart, and what stops it before any portal is touched.
    [Fact]
    public async Task CartSourceOffersOnlyTrainedOrNativeSuppliersAndChecksTheSession()
    {
        var native = new SupplierAccount(Guid.NewGuid(), "Remar", "", "u", "p", "https://b2b.remarotomotiv.com/login");
        var trained = new SupplierAccount(Guid.NewGuid(), "Eğitimli", "", "u", "p", "https://b2b.example.com/web/login");
        var untrained = new SupplierAccount(Guid.NewGuid(), "Yeni", "", "u", "p", "https://b2b.new.example/web/login");
        var authorized = true;
        // Only the trained account gets a cart profile. The second delegate gives null for every
        // account, and the fifth reads authorized so the test can flip it.
        var source = new SupplierCartSource(() => [native, trained, untrained], _ => null, _ => { }, () => true,
            () => Task.FromResult(authorized), _ => { },
            account => account == trained ? new PortalCartProfile("k", null!, null, "/sepet", Rows) : null);

        var choices = source.Choices();
        // Choices are sorted by label, not by the accounts' order. Remar has no profile yet still
        // counts as a cart supplier, like the trained one.
        Assert.Equal(["Eğitimli", "Remar", "Yeni"], choices.Select(choice => choice.Label));
        Assert.Equal(["Giriş gerekli", "Giriş gerekli", "Sepet okuma eğitimi yok"], choices.Select(choice => choice.State));
        // The trained supplier, first by label, has no open session, so CartsAsync refuses.
        var closed = await Assert.ThrowsAsync<InvalidOperationException>(() => source.CartsAsync(choices[0], CancellationToken.None));
        Assert.Equal("Toptancı oturumu kapalı. Portalda giriş yapın.", closed.Message);
        // With the app session check now false, RemoveAsync refuses with the app-session message
        // instead.
        authorized = false;
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => source.RemoveAsync(choices[1], Line("A", 1, 1m), CancellationToken.None));
        Assert.Equal("Uygulama oturumu doğrulanamadı.", expired.Message);
    }
}
