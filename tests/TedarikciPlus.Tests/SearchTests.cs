/*
 * Drives the supplier search pipeline with each portal replaced by a delegate: SupplierSearch
 * sends a code out to the accounts, OfferMatching keeps the exact matches and OfferPricing picks
 * the cheapest. Further tests cover the gate that lets one search run per portal integration,
 * bounded parallelism, reading stock codes from native JSON rows in their encodings, stock-code
 * profile files, learned-search snapshots, brand routing, and how a finished search is recorded as
 * smart-search evidence. Each engine and store lives in its own temporary folder, so learned
 * statistics do not carry over between tests.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace TedarikciPlus.Tests;

public sealed class SearchTests
{
    /// <summary>
    /// The helper accounts differ only in supplier name and host; accounts on one host share an
    /// integration, which the second search test relies on.
    /// </summary>
    private static SupplierAccount Account(string supplier, string host) =>
        new(Guid.NewGuid(), supplier, "C1", "kullanici", "parola", $"https://{host}/web/login");

    private static PartOffer Offer(string supplier, string brand, string reference, decimal price, string stock = "Stokta var") =>
        new(supplier, brand, "Fren balatası", reference, price, stock, "") { CodeState = StockCodeState.Available };

    /// <summary>
    /// A smart search engine loaded from a store in a new, unique folder.
    /// </summary>
    private static SmartSearchEngine Engine() =>
        new SmartSearchStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).LoadEngine();

    // The search job: a typed code goes to every supplier that can search, each supplier's rows come back, the exact
    // matches are kept and the cheapest stocked one is recommended against the next supplier's price.
    [Fact]
    public async Task TypedCodeIsSearchedInEverySupplierAndTheCheapestMatchIsRecommended()
    {
        var first = Account("Birinci Oto", "b2b.birinci.example");
        var second = Account("İkinci Parça", "b2b.ikinci.example");
        var closed = Account("Kapalı Oto", "b2b.kapali.example");
        // No rows are registered for the closed account, so the delegate would throw if it were
        // called for it; the test therefore also shows that the closed account is never searched.
        var rows = new Dictionary<Guid, PartOffer[]>
        {
            [first.Id] = [Offer("Birinci Oto", "BOSCH", "BOSCH 0986452041", 410m), Offer("Birinci Oto", "BOSCH", "BOSCH 0986452042", 90m)],
            [second.Id] = [Offer("İkinci Parça", "BOSCH", "BOSCH 0986452041", 385.5m)],
        };
        var searched = new List<string>();

        // The predicate says which accounts are ready to search; the delegate acts as the portal
        // and returns each account's rows as a completed result.
        var outcomes = await SupplierSearch.RunAsync([first, second, closed], "BOSCH 0986452041", OfferSearchMode.Automatic, Engine(),
            account => account != closed,
            (account, code, token) =>
            {
                searched.Add(account.Supplier + ":" + code);
                return Task.FromResult(new B2bPortalSearch.Result("", rows[account.Id]) { Completed = true });
            }, CancellationToken.None);

        // Searches can run concurrently, so the recorded calls are sorted before they are
        // compared.
        Assert.Equal(["Birinci Oto:BOSCH 0986452041", "İkinci Parça:BOSCH 0986452041"], searched.Order());
        // Outcomes come back in the order of the accounts passed in, and the account that is not
        // ready gets a status instead of a search.
        Assert.Equal("Bu portal ürünü sorgulamaya hazır değil.", outcomes[2].Result.Status);
        var offers = outcomes.SelectMany(outcome => outcome.Result.Offers).ToArray();
        // Only the two offers whose reference equals the typed code match, at 410 and 385.5; the
        // 0986452042 row at 90 is dropped although it is cheapest, and Automatic resolves to
        // PartCode.
        var (matches, mode) = OfferMatching.Find(offers, "BOSCH 0986452041", OfferSearchMode.Automatic);
        Assert.Equal(OfferSearchMode.PartCode, mode);
        Assert.Equal(2, matches.Length);
        var recommendations = OfferPricing.LocalRecommendations(matches, "BOSCH 0986452041");
        var best = Assert.Single(recommendations);
        Assert.Equal("İkinci Parça", best.Key.Supplier);
        Assert.Equal(385.5m, best.Value.Price);
        // The saving is the gap to the next supplier's price times the quantity: (410 − 385.5) × 2
        // = 49, written in Turkish style as 49,00 ₺.
        Assert.Equal("Arama fiyatlarına göre bu alımda 49,00 ₺ tasarruf ettiniz.", best.Value.SavingsMessage(2));
    }

    [Fact]
    public async Task SupplierSearchRunsAnIntegrationOnceAndReportsAFailedPortal()
    {
        var first = Account("Birinci Oto", "b2b.birinci.example");
        // A second account on the same host with a different user name belongs to the same
        // integration, so it is not searched again.
        var sameIntegration = first with { Id = Guid.NewGuid(), UserName = "ikinci" };
        var failing = Account("Hatalı Oto", "b2b.hatali.example");
        // Counted with Interlocked because the delegate can run on several threads at once.
        var calls = 0;

        var outcomes = await SupplierSearch.RunAsync([first, sameIntegration, failing], "BOSCH 0986452041", OfferSearchMode.Automatic,
            Engine(), _ => true, (account, code, token) =>
            {
                Interlocked.Increment(ref calls);
                return account == failing ? throw new InvalidOperationException("portal")
                    : Task.FromResult(new B2bPortalSearch.Result("", []) { Completed = true });
            }, CancellationToken.None);

        // There are two calls, one for the first account and one for the failing one, because the
        // duplicate integration is skipped.
        Assert.Equal(2, calls);
        Assert.Equal("Bu portal için başka bir hesapla arama yapıldı.", outcomes[1].Result.Status);
        // The exception does not escape RunAsync; it becomes a result marked not completed, with a
        // generic status.
        Assert.Equal("Portal araması tamamlanamadı.", outcomes[2].Result.Status);
        Assert.False(outcomes[2].Result.Completed);
    }

    // A portal's own search answer becomes the supplier's result with the stock code report read from it; a refused
    // answer asks for the portal's sign-in.
    [Fact]
    public void PortalAnswerCarriesItsStockCodeReportAndARefusalAsksForSignIn()
    {
        var report = new StockCodeReport(1, 0, 0, 0, ["/Items"], ["/Code"], false);
        // A 200 answer with one offer is described as one result for the code, marked completed
        // and carrying the very same report object.
        var answer = B2bPortalSearch.Describe(new(200, [Offer("Mepa", "BOSCH", "BOSCH 0986452041", 410m)], report), "BOSCH 0986452041");
        Assert.Equal(("BOSCH 0986452041 için 1 sonuç", true), (answer.Status, answer.Completed));
        Assert.Same(report, answer.CodeReport);
        // A 401 answer with no rows asks for the sign-in training step.
        Assert.Equal(PortalTrainingStep.SignIn, B2bPortalSearch.Describe(new(401, null), "BOSCH 0986452041").Training);
    }

    /// <summary>
    /// A time provider whose clock moves only when the test sets Now, so the gate's timing is
    /// deterministic.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        internal DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void GateRunsOneSearchPerIntegrationAndHoldsBackAFailedAccount()
    {
        var clock = new Clock();
        var gate = new SupplierSearchGate(clock);
        var account = Guid.NewGuid();
        // The first account takes the integration, and a second account on the same integration is
        // refused while that search runs.
        Assert.True(gate.TryStart("portal", account));
        Assert.False(gate.TryStart("portal", Guid.NewGuid()));
        gate.Finish("portal", account, failed: true);
        clock.Now += TimeSpan.FromSeconds(1);
        // One second after a failed finish the integration is free again, yet the failed account
        // is still held back while a different account may start.
        Assert.False(gate.TryStart("portal", account));
        Assert.True(gate.TryStart("portal", Guid.NewGuid()));
    }

    [Fact]
    public async Task DynamicConcurrencyNeverRunsMoreThanItsLimit()
    {
        int running = 0, most = 0;
        var done = new bool[12];
        // Twelve items with a limit of three; each body counts itself in, records the highest
        // count seen and waits 10 ms so that the runs overlap.
        await DynamicConcurrency.ForEachAsync(done.Length, 3, async (position, token) =>
        {
            var now = Interlocked.Increment(ref running);
            // The peak is a read-modify-write on a plain int, so it is updated under a lock.
            lock (done) most = Math.Max(most, now);
            await Task.Delay(10, token);
            done[position] = true;
            Interlocked.Decrement(ref running);
        }, CancellationToken.None);
        // The peak reaches the limit exactly, and every position runs.
        Assert.Equal(3, most);
        Assert.All(done, Assert.True);
    }

    // A native product row's stock code: plain, in the portal's marked or legacy encodings, missing, or disagreeing fields.
    [Fact]
    public void NativeRowStockCodesAreReadDecodedAndChecked()
    {
        static JsonElement Row(string json) => JsonDocument.Parse(json).RootElement;
        // A fixed marker text in base64, which comes before the base64 payload in the portal's
        // marked encoding.
        var marker = Convert.ToBase64String(Encoding.ASCII.GetBytes("7480a729-6468-4957-97c9-3b96adc0aeff"));
        var marked = Convert.ToBase64String(Encoding.UTF8.GetBytes("BOSCH 0986"));
        // The legacy encoding writes each character's byte as two hex digits, then XORs each of
        // those digits with 0x72 and writes it again as two hex digits, so one character becomes
        // four: B is 42, '4' (0x34) ^ 0x72 = 0x46 and '2' (0x32) ^ 0x72 = 0x40, giving 4640.
        var legacy = string.Concat("BOSCH 0986452041".Select(character => ((byte)character).ToString("X2"))
            .SelectMany(hex => hex).Select(digit => ((byte)(digit ^ 0x72)).ToString("X2")));
        // A verified, active profile that reads two fields, the second declared as plain text.
        var profile = new PortalStockProfile("https://b2b.example/search", "ProductSearch", Verified: true, Active: true,
            Fields: [new("/ProductCode"), new("/Kod", StockCodeFormat.Plain)]);

        // Without a profile the reader looks at ProductCode and trims the surrounding spaces.
        Assert.Equal(new StockCodeValue("BOSCH 0986452041", StockCodeState.Available),
            PortalStockCodes.Read(Row("""{"ProductCode":" BOSCH 0986452041 "}"""), "BOSCH", null));
        Assert.Equal(new StockCodeValue("BOSCH 0986", StockCodeState.Available),
            PortalStockCodes.Read(Row($$"""{"ProductCode":"{{marker + marked}}"}"""), "BOSCH", null));
        Assert.Equal("BOSCH 0986452041", PortalStockCodes.Read(Row($$"""{"ProductCode":"{{legacy}}"}"""), "BOSCH", null).Text);
        Assert.Equal(StockCodeState.Missing, PortalStockCodes.Read(Row("""{"Name":"x"}"""), "BOSCH", null).State);
        // When the profile's two fields hold different codes the state is Conflicting, rather than
        // either value.
        Assert.Equal(StockCodeState.Conflicting,
            PortalStockCodes.Read(Row("""{"ProductCode":"BOSCH 1","Kod":"BOSCH 2"}"""), "BOSCH", profile).State);
        // A profile not yet verified gives the code's state as Unverified.
        Assert.Equal(StockCodeState.Unverified,
            PortalStockCodes.Read(Row("""{"ProductCode":"BOSCH 1"}"""), "BOSCH", profile with { Verified = false }).State);
        // AtPath steps into a string property that itself holds JSON and continues the path inside
        // the parsed text.
        Assert.Equal(JsonValueKind.Array,
            PortalStockCodes.AtPath(Row("""{"Result":"{\"Rows\":[1]}"}"""), "/Result/Rows").ValueKind);
    }

    [Fact]
    public void StockCodeProfileFileGivesTheActiveProfileOfAPortal()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "portal-stock-codes.json");
        // The template lists the portal with active set to false, so Load returns null until the
        // flag is switched on in the file.
        PortalStockCodes.CreateTemplate(path, ["https://b2b.example/search"]);
        Assert.Null(PortalStockCodes.Load("https://b2b.example/search", path));
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"active\": false", "\"active\": true"));
        Assert.Equal("/ProductCode", PortalStockCodes.Load("https://b2b.example/search", path)?.Fields?[0].Path);
    }

    // A learned search reads the page's answer: an empty or unchanged grid is not a new result.
    [Fact]
    public void LearnedSearchSnapshotIsReadAndOnlyANewGridCounts()
    {
        var before = LearnedPortalSearch.ReadSnapshot("""
            {"controls":null,"columns":{"code":"Kod"},"rows":[{"code":"BOSCH 1","price":"10","stock":"Var","description":"","brand":"BOSCH","oem":""}],
             "empty":false,"document":1,"revision":1,"submitted":false,"route":"/ara"}
            """)!;
        // The same document with a higher revision and the first row's code changed to the
        // searched code.
        var after = before with { Revision = 2, Rows = [before.Rows[0] with { Code = "BOSCH 0986452041" }] };
        Assert.False(LearnedPortalSearch.IsNewResult(before, before));
        // A changed grid counts only when it shows the searched code; for another code the same
        // change is ignored.
        Assert.True(LearnedPortalSearch.IsNewResult(before, after, "BOSCH 0986452041"));
        Assert.False(LearnedPortalSearch.IsNewResult(before, after, "MANN W712"));
        Assert.Null(LearnedPortalSearch.ReadSnapshot("null"));
    }

    // A brand that only one supplier sells routes its codes to that supplier alone; a compact code is searched flexibly.
    [Fact]
    public void ExclusiveBrandRouteKeepsOnlyItsSupplierAndCompactCodesAreFlexible()
    {
        // Even with an empty folder, this brand's code resolves to an exclusive route.
        var route = new BrandSupplierMemory(TestData.Folder()).FindRoute("KRAFTVOLL 12345", OfferSearchMode.Automatic)!;
        Assert.True(route.Exclusive);
        var dinamik = new SupplierAccount(Guid.NewGuid(), "Dinamik Oto", "", "", "", "https://bayi.adaoto.com.tr/web/login");
        Assert.False(route.Skips(dinamik));
        Assert.True(route.Skips(Account("Birinci Oto", "b2b.birinci.example")));
        // With a space between brand and number the input is a stock code; written together it
        // parses only when compact codes are allowed, and then as a flexible code.
        Assert.Equal(InputMode.StockCode, StockCodeShape.Parse("BOSCH 0986452041")!.Mode);
        Assert.Equal(InputMode.FlexibleCode, StockCodeShape.Parse("BOSCH0986452041", allowCompact: true)!.Mode);
        Assert.Null(StockCodeShape.Parse("   "));
        Assert.False(SmartProductCode.IsCode(" "));
    }

    // A finished search teaches the smart search: a verified hit of a candidate strategy is kept as its evidence,
    // a failed query only counts as a failure.
    [Fact]
    public void FinishedSearchIsRecordedAsEvidenceOfItsStrategy()
    {
        var folder = TestData.Folder();
        var store = new SmartSearchStore(folder);
        var key = new StrategyKey("portal", SearchStrategy.BaseCode);
        // The first measurement is a verified hit of the Original strategy that names BaseCode as
        // its candidate, together with the product found; the second is a plain failure of
        // BaseCode.
        store.Record([new SearchMeasurement(new StrategyKey("portal", SearchStrategy.Original), true, true, key, new ProductIdentity("BOSCH", "0986452041")),
            new SearchMeasurement(key, false, false)], new DateOnly(2026, 12, 10));
        var learning = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "smart-search-learning.json"))).RootElement;
        // The hit becomes the single candidate, with the product as its evidence.
        var candidate = Assert.Single(learning.GetProperty("Candidates").EnumerateArray());
        Assert.Equal("BOSCH", candidate.GetProperty("Evidence")[0].GetProperty("Product").GetProperty("Brand").GetString());
        // The failed BaseCode query only adds to its failure count.
        var failed = learning.GetProperty("Statistics").EnumerateArray().Single(item => item.GetProperty("Key").GetProperty("Strategy").GetString() == "BaseCode");
        Assert.Equal(1, failed.GetProperty("Failures").GetInt64());
    }
}
