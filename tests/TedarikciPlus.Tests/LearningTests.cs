using Xunit;

namespace TedarikciPlus.Tests;

// Direct mode against the PostgreSQL server that .ci/run starts (CONTINUOUS_SEARCH_POSTGRES). The tests of one class
// run one after another, so the last one may point the connection at a server that isn't there for a moment.
public sealed class LearningTests
{
    /// <summary>
    /// A fresh host per account gives each test its own integration key, so rows left in the shared
    /// database by other runs don't match.
    /// </summary>
    private static SupplierAccount Account() =>
        new(Guid.NewGuid(), "Öğrenen Oto", "", "u", "p", $"https://b2b-{Guid.NewGuid():N}.example/web/login");

    /// <summary>
    /// Connect gives null when the variable is unset. Throwing here makes the test fail with that
    /// reason instead of a null dereference.
    /// </summary>
    private static ContinuousSearchLearning Connect() =>
        ContinuousSearchLearning.Connect(TestData.Folder())
        ?? throw new InvalidOperationException("CONTINUOUS_SEARCH_POSTGRES is not set.");

    /// <summary>
    /// Polls up to 150 times, 100 ms apart (about 15 s). After that it returns one more read even
    /// if unfinished, so the assertion shows the value.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<T> read, Func<T, bool> done)
    {
        for (var attempt = 0; attempt < 150; attempt++)
        {
            var value = read();
            if (done(value)) return value;
            await Task.Delay(100);
        }
        return read();
    }

    // Learning from a search: a supplier row naming its stock code and the manufacturer's code reaches the memory and
    // comes back as the code to send to that supplier.
    [Fact]
    public async Task SearchResultsAreLearnedAndComeBackInTheSnapshot()
    {
        var learning = Connect();
        try
        {
            var account = Account();
            var integration = SearchResolver.IntegrationKey(account.PortalUrl)!;
            var offer = new PartOffer("Öğrenen Oto", "BOSCH", "Balata", "BX 12345", 10m, "Var", "")
            {
                CodeState = StockCodeState.Available,
                Catalog = new CatalogFields(ManufacturerCode: "0986452041")
            };
            // Enqueue learns in the background, so the result is polled rather than read at once.
            learning.Enqueue([new SupplierSearch.Outcome(account, null, new B2bPortalSearch.Result("", [offer]) { Completed = true })]);
            var product = new ProductIdentity("BOSCH", "0986452041");
            Assert.Equal("BX 12345", await EventuallyAsync(() => learning.Current.Select(integration, product), code => code is not null));

            // Three products found under one code shape make the supplier's stock pattern for the brand.
            learning.EnqueueEvidence(new[] { "W712", "W713", "W714" }.Select(code => new StockPatternEvidence(integration, "MANN", code, "MN", "-", true)));
            var progress = await EventuallyAsync(() => learning.Current.Shared.Progress.FirstOrDefault(item => item.Integration == integration),
                item => item is { Active: true });
            Assert.Equal(("MANN", "MN", "-", 3), (progress?.Brand, progress?.Prefix, progress?.Separator, progress?.ConfirmedProducts));
            // An active pattern gives a code for a product never searched: prefix, separator, then
            // the code.
            Assert.Equal(["MN-W799"], learning.Current.Shared.SelectLearned(integration, new ProductIdentity("MANN", "W799")));
        }
        finally { learning.Close(); }
    }

    // Approving a suggestion (one, a second time, and undone) and a manual stock pattern saved and deleted.
    [Fact]
    public async Task ApprovalsAndPatternsAreSharedAndUndone()
    {
        var learning = Connect();
        try
        {
            var integration = SearchResolver.IntegrationKey(Account().PortalUrl)!;
            var approval = SharedProductApproval.FromSuggestion(
                new StockSuggestionKey(integration, "BOSCH 0986452041", "BX 0986452041", "BOSCH", ""))!;
            Assert.True(await learning.SaveProductApprovalAsync(approval, false, CancellationToken.None));
            // The same suggestion under a new Id is not saved a second time.
            Assert.False(await learning.SaveProductApprovalAsync(approval with { Id = Guid.NewGuid() }, false, CancellationToken.None));
            Assert.Equal(approval, Assert.Single(learning.LoadProductApprovals(integration)));
            // True removes the approval.
            Assert.True(await learning.SaveProductApprovalAsync(approval, true, CancellationToken.None));
            Assert.Empty(learning.LoadProductApprovals(integration));

            var pattern = new SharedStockPattern(integration, "MANN", "MN", "-");
            await learning.SavePatternAsync(pattern, false, CancellationToken.None);
            // A manual pattern turns "MANN W712" into "MN-W712". Deleting it below leaves nothing
            // to select.
            Assert.Equal("MN-W712", learning.Current.Shared.SelectManual(integration, "MANN W712"));
            await learning.SavePatternAsync(pattern, true, CancellationToken.None);
            Assert.Null(learning.Current.Shared.SelectManual(integration, "MANN W712"));
        }
        finally { learning.Close(); }
    }

    // Hiding a wrong suggestion: it goes to the shared review with the installations that reported it.
    [Fact]
    public async Task HiddenSuggestionsAreReviewedWithTheirReports()
    {
        var learning = Connect();
        try
        {
            var integration = SearchResolver.IntegrationKey(Account().PortalUrl)!;
            var key = new StockSuggestionKey(integration, "BOSCH 0986452041", "BX 0986452041", "BOSCH", "");
            // Two different installation ids count as two reports. Withdrawing one of them leaves
            // 1.
            await learning.SaveRejectionAsync(Guid.NewGuid(), key, true, CancellationToken.None);
            var second = Guid.NewGuid();
            await learning.SaveRejectionAsync(second, key, true, CancellationToken.None);
            StockReviewItem Item(IReadOnlyList<StockReviewItem> items) => items.Single(item => item.Integration == integration);
            Assert.Equal(2, Item(await learning.ReadReviewAsync(CancellationToken.None)).Reports);
            await learning.SaveRejectionAsync(second, key, false, CancellationToken.None);
            Assert.Equal(1, Item(await learning.ReadReviewAsync(CancellationToken.None)).Reports);
        }
        finally { learning.Close(); }
    }

    // What the learning rests on: a search result that can't be sent yet stays in the outbox for the next try, and a
    // connection without its database or role is refused.
    [Fact]
    public async Task UnsentLearningStaysAndAnIncompleteConnectionIsRefused()
    {
        // The variable is process-wide, so the finally block puts back the value the other tests
        // connect with.
        var saved = Environment.GetEnvironmentVariable("CONTINUOUS_SEARCH_POSTGRES");
        try
        {
            // A connection string without a username and database is refused at once.
            Environment.SetEnvironmentVariable("CONTINUOUS_SEARCH_POSTGRES", "Host=/nonexistent;Port=1");
            Assert.Null(ContinuousSearchLearning.Connect(TestData.Folder()));
            var folder = TestData.Folder();
            // A complete string still connects, even though no server listens on that socket
            // folder.
            Environment.SetEnvironmentVariable("CONTINUOUS_SEARCH_POSTGRES",
                $"Host={Path.Combine(folder, "no-server")};Port=1;Username=tedarikci;Database=continuous_search");
            var learning = ContinuousSearchLearning.Connect(folder)!;
            var offer = new PartOffer("Öğrenen Oto", "BOSCH", "Balata", "BX 1", 10m, "Var", "") { CodeState = StockCodeState.Available };
            learning.Enqueue([new SupplierSearch.Outcome(Account(), null, new B2bPortalSearch.Result("", [offer]) { Completed = true })]);
            var pending = await EventuallyAsync(() => Directory.GetFiles(folder, "*.pending", SearchOption.AllDirectories),
                files => files.Length > 0);
            // Waits 1.5 s after the file appears, so a send attempt has time to run; the file must
            // still be there afterwards.
            await Task.Delay(1500);
            Assert.True(File.Exists(Assert.Single(pending)));
            learning.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CONTINUOUS_SEARCH_POSTGRES", saved);
        }
    }
}
