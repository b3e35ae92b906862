using System.Security.Cryptography;
using TedarikciPlus.Security;
using Xunit;

namespace TedarikciPlus.Tests;

public sealed class MainWindowTests
{
    // Searching a result on the web: the brand with the stock code, or with the product name when no code is safe to copy.
    [Fact]
    public void WebSearchUsesTheChosenEngineAndTheSafestText()
    {
        var coded = new PartOffer("Toptancı", "BOSCH", "Fren balatası ön", "0 986 452 041", 10m, "Var", "") { CodeState = StockCodeState.Available };
        // Spaces in the stock code are sent as %20. Yandex takes the text in "text", Google in
        // "q".
        Assert.Equal("https://yandex.com/search/?text=BOSCH%200%20986%20452%20041",
            MainWindow.BuildOnlineSearchAddress("Yandex", coded).AbsoluteUri);
        // With the code Missing, the product name is searched instead. Turkish letters go out as
        // UTF-8 percent escapes.
        Assert.Equal("https://www.google.com/search?q=BOSCH%20Fren%20balatas%C4%B1%20%C3%B6n",
            MainWindow.BuildOnlineSearchAddress("Google", coded with { CodeState = StockCodeState.Missing }).AbsoluteUri);
    }

    // A supplier's extra discount, saved to its rules file and read back, lowers the price shown for that supplier once.
    [Fact]
    public void SupplierDiscountIsSavedReadBackAndAppliedOnce()
    {
        var path = Path.Combine(TestData.Folder(), "supplier-discounts.json");
        SupplierRuleFiles.Save(path, new Dictionary<string, decimal> { ["dinamik"] = 12.5m });
        var percent = SupplierRuleFiles.Read<Dictionary<string, decimal>>(path)!["dinamik"];
        var offer = new PartOffer("Dinamik", "BOSCH", "Balata", "BOSCH 1", 1200m, "Var", "", "1.200,00 ₺ KDV HARİÇ");
        // 1200 × (1 − 0,125) = 1050. The portal price text is rewritten in the same "1.050,00 ₺
        // KDV HARİÇ" form.
        var discounted = OfferPricing.ApplySupplierDiscount(offer, percent);
        Assert.Equal(1050m, discounted.Price);
        Assert.Equal("1.050,00 ₺ KDV HARİÇ", discounted.PortalPrice);
        Assert.Equal("%12,5 ek iskonto", discounted.SupplierDiscountLabel);
        Assert.False(discounted.PriceIncludesVat);
        // A second call returns the same instance, so the discount is never taken twice.
        Assert.Same(discounted, OfferPricing.ApplySupplierDiscount(discounted, percent));
        Assert.Null(SupplierRuleFiles.Read<Dictionary<string, decimal>>(Path.Combine(TestData.Folder(), "none.json")));
    }

    // Installing an update: a release signed with any key but the release key is refused before anything is fetched,
    // and a start after an update confirms only a well-formed update id.
    [Fact]
    public async Task UpdateSignedByAnotherKeyIsRefusedAndOnlyAnUpdateStartIsConfirmed()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var release = SignedPackages.Sign(new ReleaseManifest("99.0.0", "", "package.zip", 10, new string('0', 64), []),
            other.ExportPkcs8PrivateKeyPem());
        // The first argument is null!, so the refusal has to come before it is used.
        await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdates.PrepareAsync(null!, release, null, CancellationToken.None));
        var id = Guid.NewGuid().ToString("N");
        var folder = Directory.CreateDirectory(Path.Combine(AccountStore.DirectoryPath, "Updates", id)).FullName;
        File.WriteAllText(Path.Combine(folder, "plan.json"), "{}");
        // "--minimized" is not an update start, so no ack is written even though a plan exists for
        // that id.
        AppUpdates.ConfirmStartup(["--minimized", id]);
        Assert.False(File.Exists(Path.Combine(folder, "ack.json")));
        // An id that is a relative path throws rather than being joined to the Updates folder.
        Assert.Throws<InvalidDataException>(() => AppUpdates.ConfirmStartup(["--updated", "../../elsewhere"]));
    }
}
