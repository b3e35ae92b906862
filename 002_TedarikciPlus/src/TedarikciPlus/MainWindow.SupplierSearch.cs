/*
 * Runs a part or OEM reference search across the user's open supplier sessions, streams each
 * supplier's rows into a live preview, and then rebuilds the grid from the final per-supplier
 * outcomes. A brand route learned for the reference can limit the search to one supplier or query
 * matching suppliers first and the rest afterwards. Shared flags (searchPending,
 * searchCancellation) keep the search exclusive with sign-in and cart work and must be reset in
 * the finally blocks. After a completed search, refreshStockSearch and resumeStockSearch hold
 * closures over this search's state so later UI actions can rerun all suppliers or continue one
 * supplier's stock-code search.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using MailMessage = System.Net.Mail.MailMessage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WForms = System.Windows.Forms;

namespace TedarikciPlus;
public partial class MainWindow : Window
{
    private async Task RunSupplierSearchAsync(SupplierAccount? selected = null, bool ignoreBrandRouting = false)
    {
        // Does nothing while a search, batch sign-in or cart add is running, so only one of these
        // long operations owns the UI at a time.
        if (searchPending || batchSignInPending || cartAddPending) return;
        if (!await VerifyLicenseOnline()) return;
        // The same checks are repeated because the license call awaits, and another operation or
        // shutdown may have started meanwhile.
        if (searchPending || batchSignInPending || cartAddPending || lifetime.IsCancellationRequested) return;
        var reference = ReferenceInput.Text.Trim();
        // A rerun that ignores brand routing only proceeds for the reference the route status was
        // shown for; if the input has changed since, the request is dropped.
        if (ignoreBrandRouting && reference != routedReference) return;
        if (reference.Length == 0) { SetSearchStatus("Bir parça veya OEM numarası girin.", false); ReferenceInput.Focus(); return; }
        // An explicitly passed account replaces the user's supplier selection and also disables
        // brand routing below.
        var available = selected == null ? SelectedSearchAccounts() : new[] { selected };
        if (available.Length == 0)
        {
            // Distinguishes accounts existing but none selected from no accounts at all, and only
            // the first case moves focus to the supplier filter.
            if (accounts.Count > 0) { SearchSupplierQuery.Focus(); SetSearchStatus("Aramak için en az bir toptancı seçin.", false); }
            else SetSearchStatus("Aramaya başlamak için bir toptancı hesabı ekleyin.", false);
            return;
        }
        // Route lookup happens only for a selection-wide search that has not asked to ignore
        // routing.
        var brandRoute = selected == null && !ignoreBrandRouting ? brandSupplierMemory.FindRoute(reference, OfferSearchMode.Automatic) : null;
        // A priority-only route is dropped when the user has excluded suppliers from search; an
        // exclusive route still applies.
        if (brandRoute is { Exclusive: false } && excludedSearchSuppliers.Count > 0) brandRoute = null;
        var exclusive = brandRoute is { Exclusive: true };
        // An exclusive route keeps only accounts the route matches, so the search may end up with
        // zero accounts even when several are selected.
        var routedAccounts = exclusive ? available.Where(brandRoute!.Matches).ToArray() : available;
        var localSearchAccounts = PortalSearchProfiles.Local.ConfiguredAccounts(routedAccounts);
        // Accounts without a local search profile are counted here only to report them as skipped.
        var unconfiguredSearchAccounts = routedAccounts.Length - localSearchAccounts.Length;
        var openAccounts = localSearchAccounts.Where(account => account.IsAuthenticated).ToArray();
        // Priority accounts exist only for a non-exclusive route and only among authenticated
        // accounts; with no route or an exclusive one this is empty and a single stage runs.
        var prioritizedAccounts = brandRoute is { Exclusive: false } ? openAccounts.Where(brandRoute.Matches).ToArray() : [];
        // Two route keys map to fixed display names; any other key falls back to the first
        // prioritized account's supplier, which is null when nothing matched.
        var prioritySupplierName = brandRoute?.SupplierKey switch { "dinamik" => "Dinamik", "martas" => "Martaş", _ => prioritizedAccounts.FirstOrDefault()?.Supplier };
        var routeStatus = exclusive ? $"{brandRoute!.Brand} · Yalnızca {prioritySupplierName} aranıyor."
            : prioritizedAccounts.Length > 0 ? $"{brandRoute!.Brand} · Önce {prioritySupplierName} aranıyor." : null;
        // Worked example: 5 configured accounts with 3 signed in and 2 unconfigured give the
        // suffix " · 2 kapalı oturum atlandı · 2 arama kurulumu eksik tedarikçi atlandı".
        var skippedAccounts = localSearchAccounts.Length - openAccounts.Length;
        var skippedStatus = (skippedAccounts == 0 ? "" : $" · {skippedAccounts} kapalı oturum atlandı") +
            (unconfiguredSearchAccounts == 0 ? "" : $" · {unconfiguredSearchAccounts} arama kurulumu eksik tedarikçi atlandı");
        // With no signed-in account the grid is cleared and an empty result set is shown before
        // the reason is reported, so stale rows never stay visible.
        if (openAccounts.Length == 0)
        {
            ResetSearchResults(); ShowSearchResults([], reference);
            if (exclusive)
            {
                // The reason walks the filter chain in order: no routed account (deselected versus
                // never saved), then no search profile, then only closed sessions.
                var reason = routedAccounts.Length == 0 ? accounts.Any(brandRoute!.Matches) ? "Bu toptancı arama seçiminde kapalı." : "Hesap kayıtlı değil."
                        : localSearchAccounts.Length == 0 ? "Arama kurulumu eksik." : "Oturum kapalı. Önce giriş yapın.";
                var status = $"{brandRoute!.Brand} · Yalnızca {prioritySupplierName} aranır. {reason}";
                SetBrandRouteStatus(reference, status); SetSearchStatus(status, false); return;
            }
            SetSearchStatus(localSearchAccounts.Length == 0 ? "Arama kurulumu hazır tedarikçi yok. Ayarlardan toptancı desteği talep edin veya hazır profilleri yenileyin."
                : selected == null ? "Açık toptancı oturumu yok. Aramak için bir toptancıya giriş yapın."
                : $"{selected.Supplier} oturumu kapalı. Aramadan önce giriş yapın.", false);
            return;
        }
        // Linking to the window lifetime lets shutdown cancel the search; storing the source in
        // searchCancellation lets other code stop it. The finally below clears the field before
        // this using disposes the source.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        searchCancellation = cancellation; searchPending = true; RememberSearch(reference);
        // Smart search mode and the learning resolver are read once, so the whole search uses one
        // consistent setting even if they change mid-search.
        var useManualSearch = SmartSearchStore.Enabled;
        var resolver = continuousLearning?.Current;
        CodeAnalysis? query = null;
        SearchProgress.Visibility = Visibility.Visible;
        UpdateAccountButtons();
        ReferenceInput.IsReadOnly = true;
        ResetSearchResults();
        SetBrandRouteStatus(routeStatus == null ? null : reference, routeStatus);
        // Preview rows are queued by the streaming callbacks and moved into the bound collection
        // by the timer, so bursts of rows do not each update the grid.
        var preview = new ObservableCollection<PartOffer>();
        var pendingRows = new Queue<PartOffer>();
        // Keyed by account and row object so the same row reported again in a later callback from
        // that supplier is not previewed twice.
        var previewedRows = new HashSet<(Guid AccountId, PartOffer Offer)>();
        var completedResults = new Dictionary<Guid, SupplierSearch.Outcome>();
        var receivedOffers = new Dictionary<Guid, IReadOnlyList<PartOffer>>();
        var attemptedAccounts = new List<SupplierAccount>();
        var previewMode = OfferSearchMode.Automatic;
        // The timer runs at render priority every 16 ms and is started lazily by the first
        // streamed batch.
        var previewTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        Results.ItemsSource = preview; Results.Tag = null;
        // Price sorting is turned off for the preview collection; the final results replace the
        // items source.
        ResultPriceColumn.CanUserSort = false;
        // Each tick moves at most 160 queued rows; 1,000 queued rows therefore take seven ticks to
        // appear.
        previewTimer.Tick += (_, _) =>
        {
            var batch = new List<PartOffer>();
            while (batch.Count < 160 && pendingRows.TryDequeue(out var offer)) batch.Add(offer);
            foreach (var offer in batch) preview.Add(offer);
            // Enqueueing stops at 25,000 preview rows, but rows queued before the cap was reached
            // can still push past it, so the excess is trimmed from the end.
            if (preview.Count > 25_000) for (var i = preview.Count - 1; i >= 25_000; i--) preview.RemoveAt(i);
        };
        SetSearchStatus($"{reference} · {openAccounts.Length} açık oturumda aranıyor…{skippedStatus}", false);
        // Assigned once the engine loads inside the try; code that can run before that, such as a
        // cancelled search's partial render, reads it with null checks.
        SmartSearchEngine engine = null!;
        // Builds the final grid from per-supplier outcomes: gathers OEM evidence from stock
        // suggestions, assesses and presents every row, writes a progress line per supplier, and
        // optionally records measurements. It is called again after stock expansion, refresh and
        // cancellation, with measurements recorded only on the first full render.
        void RenderFinalResults(SupplierSearch.Outcome[] results, bool recordMeasurements = false)
        {
            var confirmedProcesses = new HashSet<PartOffer>(ReferenceEqualityComparer.Instance);
            var assessedOffers = new List<AssessedOffer>();
            var measurements = new List<SearchMeasurement>();
            var progress = new List<string>();
            var liveResolver = continuousLearning?.Current ?? resolver;
            // Per account, the rows the supplier returned for the search itself, excluding
            // stock-code suggestions; with no stock plan every row stays because the null check
            // compares unequal to true.
            var successful = results.ToDictionary(item => item.Account.Id, static item => item.Result.Offers
                .Where(offer => item.Stock?.Suggestions.Contains(offer) != true).ToHashSet(ReferenceEqualityComparer.Instance));
            // OEM keys found on accepted stock suggestions, grouped by product and account so
            // other suppliers can use them as corroborating evidence.
            var stockEvidence = new Dictionary<(ProductIdentity Product, Guid AccountId), HashSet<string>>();
            foreach (var item in results)
            {
                var itemStock = item.Stock;
                if (itemStock is null)
                {
                    continue;
                }
                var approval = liveResolver?.Shared.FindApproval(itemStock.Plan.Scope, reference, itemStock.Plan.Product);
                // Only the suggestion rows are visited here, because successful already holds
                // every other row.
                foreach (var offer in item.Result.Offers.Where(offer => !successful[item.Account.Id].Contains(offer)))
                {
                    // A suggestion is accepted when its parsed code has the plan's prefix and base
                    // code and a supported spelling; failing that, it still counts when it carries
                    // the manufacturer identity or matches a stored approval.
                    var exactStock = StockCodeShape.Parse(offer.Reference, false, itemStock.Plan.Input.Prefix);
                    if (exactStock?.Prefix != itemStock.Plan.Input.Prefix || exactStock.BaseCode != itemStock.Plan.Input.BaseCode
                        || !SharedStockRules.SupportsSpelling(offer, itemStock.Plan.Input))
                    {
                        if (!SharedStockRules.HasManufacturerIdentity(offer, itemStock.Plan.Input) && approval?.Matches(offer) != true)
                        {
                            continue;
                        }
                    }
                    var key = (itemStock.Plan.Product, item.Account.Id);
                    if (!stockEvidence.TryGetValue(key, out var keys))
                    {
                        stockEvidence[key] = keys = new HashSet<string>(StringComparer.Ordinal);
                    }
                    // Both the row's own OEM reference and its catalog OEM codes add keys; the
                    // ordinal set removes duplicates across rows.
                    keys.UnionWith(OfferMatching.OemKeys(offer.OemReference));
                    keys.UnionWith(OfferMatching.OemKeys(offer.Catalog?.OemCodes));
                }
            }
            SetStockCodeReports(results.Where(static item => item.Result.CodeReport is not null).Select(item => (item.Account, item.Result.CodeReport!)));
            foreach (var item in results)
            {
                var vendor = SupplierDisplayName(item.Account);
                var integrationKey = SmartSearchEngine.IntegrationKey(item.Account.PortalUrl) ?? "";
                var offers = item.Result.Offers;
                var stock = item.Stock;
                // Evidence from the same product but other accounts only, so a supplier's
                // suggestions are never confirmed by its own rows.
                var supplierOemKeys = stock is null ? null : stockEvidence
                    .Where(pair => pair.Key.Product == stock.Plan.Product && pair.Key.AccountId != item.Account.Id)
                    .SelectMany(static pair => pair.Value)
                    .ToHashSet(StringComparer.Ordinal);
                // Without a stock plan the approval is looked up with an empty scope and no
                // product.
                var approval = liveResolver?.Shared.FindApproval(stock?.Plan.Scope ?? "", reference, stock?.Plan.Product);
                var apiStockMatch = stock is null || approval is null ? null
                    : SharedStockRules.FindExact(stock.Plan.Input, approval.StockCode, offers);
                // The approval's exact stock match is kept only when the approval itself matches
                // that row and the row is a suggestion rather than a normal search result.
                if (apiStockMatch is not null && (approval?.Matches(apiStockMatch) != true || successful[item.Account.Id].Contains(apiStockMatch)))
                {
                    apiStockMatch = null;
                }
                // A match found by the stock search itself takes precedence over the
                // approval-based one.
                var apiExactMatch = stock?.Match ?? apiStockMatch;
                var supplierSuccess = successful[item.Account.Id];
                var assessed = AssessOffers(item.Account, offers, supplierSuccess);
                var assessedByOffer = assessed.ToDictionary(static item => item.Offer, ReferenceEqualityComparer.Instance);
                var computedProcesses = AdditionalProcessOffers(item.Account, offers, assessed, supplierSuccess);
                // Offers that OfferMatching.Find returns for the reference when given the verified
                // set as its predicate, compared by reference.
                var supplierConfirmedProcesses = OfferMatching.Find(
                    offers, reference, OfferSearchMode.Automatic, computedProcesses.Contains).Offers
                    .ToHashSet(ReferenceEqualityComparer.Instance);
                foreach (var offer in offers)
                {
                    // Suggestions the user has rejected for this scope and query are left out of
                    // the final grid entirely.
                    if (stock is not null && rejectedStockSuggestions.Contains(StockSuggestionKey.Create(
                        stock.Plan.Scope, stock.Plan.CanonicalQuery, offer)))
                    {
                        continue;
                    }
                    // Approval support applies only to suggestion rows; a normal result that
                    // matches the approval is not marked as approval-supported.
                    var apiSupported = approval?.Matches(offer) == true && !supplierSuccess.Contains(offer);
                    var exactStockOffer = apiSupported || (apiExactMatch is not null && ReferenceEquals(apiExactMatch, offer));
                    var basis = assessedByOffer.GetValueOrDefault(offer)
                        ?? new AssessedOffer(offer, ProductMatch.Unverified, null);
                    // A suggestion key is created only when a stock plan exists and the row is not
                    // an exact stock match, not verified, and no supplier alias resolves; such
                    // rows become reviewable suggestions.
                    var suggestionKey = stock is null || exactStockOffer || basis.Match == ProductMatch.Verified
                        || liveResolver?.SelectSupplierAlias(stock.Plan.Scope, reference) is not null
                        ? null : StockSuggestionKey.ForOffer(stock.Plan.Scope, stock.Plan.Input, offer, supplierSuccess.Contains(offer));
                    // Exact stock matches are upgraded to verified against the plan's product and
                    // get a price assessment, which is null if the engine did not load.
                    if (exactStockOffer && stock is not null)
                    {
                        basis = new AssessedOffer(offer, ProductMatch.Verified, stock.Plan.Product,
                            engine?.AssessPrice(integrationKey, offer));
                    }
                    else if (suggestionKey is not null && !supplierConfirmedProcesses.Contains(offer))
                    {
                        basis = new AssessedOffer(offer, ProductMatch.Possible, null);
                    }
                    // The assessment basis reaches the presented row only in smart mode or when a
                    // stock plan exists; the learned-structure note appears only for verified rows
                    // whose product matches a learned code shape.
                    var presented = PresentOffer(offer, vendor, item.Account,
                        useManualSearch || stock is not null ? basis : null, suggestionKey,
                        stock?.Plan.Input.Mode == InputMode.FlexibleCode, apiSupported ? approval?.Query : null,
                        basis.Product, supplierConfirmedProcesses.Contains(offer) || exactStockOffer,
                        suggestionKey?.IsHighConfidence(offer, supplierOemKeys ?? []),
                        basis.Match == ProductMatch.Verified && basis.Product is { } canonicalProduct
                            && liveResolver?.Shared.MatchesLearned(stock?.Plan.Scope ?? integrationKey, canonicalProduct, offer) == true
                                ? "Öğrenilmiş kod yapısıyla bulundu" : null,
                        suggestionKey?.ConfidenceReason(offer, supplierOemKeys ?? []));
                    // The stored assessment keeps its match data but points at the presented row,
                    // which is the object the grid and confirmed set use.
                    assessedOffers.Add(basis with { Offer = presented });
                    if (basis.Match == ProductMatch.Verified || computedProcesses?.Contains(offer) == true)
                    {
                        confirmedProcesses.Add(presented);
                    }
                }
                // Measurements need the first full render, smart mode, a loaded engine and both
                // the overall and per-supplier query analyses; success means an exact stock match
                // or any verified row.
                if (recordMeasurements && useManualSearch && engine is not null && query is not null && item.Query is not null)
                {
                    measurements.Add(engine.Measure(item.Query, query, item.Result.Completed,
                        apiExactMatch is not null || assessed?.Any(static item => item.Match == ProductMatch.Verified) == true));
                }
                // Suppliers without stock attempts get a short line with duration, the query code
                // actually sent when it differs, and the row count or the supplier's status.
                if (stock is null || stock.Attempted.Length == 0)
                {
                    progress.Add($"{vendor} · {item.Duration.TotalSeconds:F1} sn{(item.Query is { } returnedQuery && returnedQuery.Text != reference ? $" · Sorgu kodu {returnedQuery.Text}" : "")} · {(offers.Count > 0 ? $"{offers.Count} kayıt döndü" : item.Result.Status)}");
                    continue;
                }
                // The action reports an exact match with the query that found it, then pending
                // user review when unrejected suggestions remain, and otherwise the supplier's
                // status.
                var action = apiExactMatch is not null ? $"{item.Query?.Text} ile bulundu"
                    : stock.Suggestions.Any(offer => !rejectedStockSuggestions.Contains(StockSuggestionKey.Create(
                        stock.Plan.Scope, stock.Plan.CanonicalQuery, offer))) ? "Ürün eşleştirmesi bekleniyor" : item.Result.Status;
                // Learned length patterns for this integration and brand prefix are appended when
                // the learning service is present.
                var pattern = continuousLearning?.Current.Shared.Progress
                    .Where(item => item.Integration == stock.Plan.Scope && item.Brand == stock.Plan.Input.Prefix)
                    .Select(static item => item.LengthPattern);
                var patternProgress = pattern is null ? "" : string.Join(" · ", pattern);
                progress.Add($"{vendor} · {action} · {item.Duration.TotalSeconds:F1} sn · {stock.Attempted.Length} sorgu · {string.Join(" → ", stock.Attempted)}{(patternProgress.Length > 0 ? $" · Kalıp {patternProgress}" : "")}");
            }
            // Smart mode shows rows with their assessments; otherwise the plain result view
            // receives the rows and the confirmed set as its predicate.
            if (useManualSearch)
            {
                ShowSmartSearchResults(assessedOffers);
            }
            else
            {
                ShowSearchResults(assessedOffers.Select(static item => item.Offer).ToArray(), reference, OfferSearchMode.Automatic,
                    confirmedProcesses.Contains);
            }
            // The skipped-accounts suffix starts with a separator, so spaces and dots are trimmed
            // before it becomes its own status line.
            SetSearchStatus(string.Join(Environment.NewLine, progress)
                + (skippedStatus.Length > 0 ? $"{Environment.NewLine}{skippedStatus.Trim(' ', '·')}" : ""), true);
            // A training action is offered for each supplier whose result asks for training, and
            // the details button is revealed when any exist.
            var trainingActions = results.Where(static item => item.Result.Training is not null)
                .Select(item => new SearchTrainingAction(item.Account, item.Result.Training.Value, SupplierDisplayName(item.Account) + " · Toptancıyı eğit")).ToArray();
            SearchTrainingActions.ItemsSource = trainingActions;
            if (trainingActions.Length > 0)
            {
                SearchDetailsButton.Visibility = Visibility.Visible;
            }
            if (measurements.Count > 0)
            {
                // Measurements are written under the current UTC date on a worker thread so the UI
                // does not wait for the store.
                var day = DateOnly.FromDateTime(DateTime.UtcNow);
                _ = Task.Run(() => smartSearchStore.Record(measurements, day));
            }
        }

        // A supplier's reported rows as the engine assesses them against the search; the verified ones count as matches.
        AssessedOffer[] AssessOffers(SupplierAccount account, IReadOnlyList<PartOffer> offers, HashSet<object> reported)
        {
            // Rows from a portal the engine has no integration key for are left unverified instead
            // of being assessed.
            var integration = SmartSearchEngine.IntegrationKey(account.PortalUrl);
            // The shared analysis is computed only in smart mode or with a resolver; otherwise
            // each call analyzes the reference again.
            var analysis = query ?? engine.Analyze(reference);
            // Conflicting rows are found once for the whole list and passed to each assessment as
            // a flag.
            var conflicts = ProductObservation.ConflictingOffers(offers);
            return [.. offers.Where(reported.Contains).Select(offer => integration is null
                ? new AssessedOffer(offer, ProductMatch.Unverified, null)
                : engine.Assess(integration, offer, analysis, OfferSearchMode.Automatic, conflicts.Contains(offer)))];
        }

        // Verified rows that were also among the supplier's reported rows, held in a
        // reference-equality set for quick membership checks.
        HashSet<object> AdditionalProcessOffers(SupplierAccount account, IReadOnlyList<PartOffer> offers,
            IEnumerable<AssessedOffer> assessed, HashSet<object> reported) =>
            assessed.Where(item => item.Match == ProductMatch.Verified && reported.Contains(item.Offer))
                .Select(item => item.Offer).ToHashSet(ReferenceEqualityComparer.Instance);

        // A stopped supplier keeps its completed outcome when it has one; otherwise it gets a
        // stopped status with whatever rows had streamed in, or none.
        SupplierSearch.Outcome StoppedSearchOutcome(SupplierAccount account)
            => completedResults.GetValueOrDefault(account.Id)
                ?? new(account, null, new B2bPortalSearch.Result("Arama durduruldu.", receivedOffers.GetValueOrDefault(account.Id) ?? []), null);

        // Declared outside the try so the stock-expansion and refresh closures can read and
        // replace it after this method returns.
        SupplierSearch.Outcome[] results = [];
        try
        {
            // The engine is loaded on the thread pool, then the reference is analyzed once when
            // smart mode or a resolver needs it.
            engine = await Task.Run(() => smartSearchStore.LoadEngine(resolver, useManualSearch));
            if (useManualSearch || resolver != null) query = engine.Analyze(reference);
            // Shared by all completion callbacks for the running stage, and reset by refresh so
            // its progress count starts again from zero.
            int completedSuppliers = 0;
            // Each supplier's own search: its rows enter the preview as they are read.
            Task<B2bPortalSearch.Result> searchAccount(SupplierAccount accountToQuery, string code, CancellationToken token) =>
                QueryAccountTrackedAsync(accountToQuery, code, token, offers =>
                {
                    // Callbacks arriving after cancellation are ignored so a stopped search stops
                    // feeding the preview.
                    if (token.IsCancellationRequested) return;
                    // Each callback replaces the supplier's row list, so a stopped supplier later
                    // reports the latest list it sent.
                    receivedOffers[accountToQuery.Id] = offers;
                    foreach (var offer in offers)
                        if (preview.Count < 25_000 && previewedRows.Add((accountToQuery.Id, offer))) pendingRows.Enqueue(offer);
                    if (!previewTimer.IsEnabled) previewTimer.Start();
                });
            // Queries one stage of accounts and returns outcomes in the stage's order, whatever
            // order they finish in.
            async Task<SupplierSearch.Outcome[]> Query(SupplierAccount[] stage, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                // Recorded before querying so a cancelled search can still show partial rows for
                // every account it started.
                attemptedAccounts.AddRange(stage);
                var outcomes = new SupplierSearch.Outcome[stage.Length];
                // Each position writes only its own slot in outcomes, so the parallel callbacks
                // never touch the same array entry.
                await DynamicConcurrency.ForEachAsync(stage.Length, 15, async (position, pollCancellation) =>
                {
                    var account = stage[position];
                    // Each account is run on its own; the readiness check requires a ready portal
                    // with a session, and the search gate is passed only when a learning resolver
                    // exists.
                    var outcome = await SupplierSearch.RunAsync([account], reference, OfferSearchMode.Automatic, engine,
                        accountToQuery => portals.TryGetValue(accountToQuery.Id, out var portal) && portal.IsReady && portal.Session is not null,
                        searchAccount, pollCancellation,
                        resolver is null ? null : supplierSearchGate,
                        outcome =>
                        {
                            // Completion callbacks after cancellation are dropped so completed
                            // counts and stored outcomes stop changing.
                            if (token.IsCancellationRequested)
                            {
                                return;
                            }
                            completedResults[outcome.Account.Id] = outcome;
                            RecordSupplierSearch(outcome);
                            SetSearchStatus($"{reference} · {++completedSuppliers}/{openAccounts.Length} toptancı tamamlandı…", false);
                        }, rejectedStockSuggestions.Contains);
                    outcomes[position] = outcome[0];
                }, token);
                return outcomes;
            }

            // Continues one supplier's stock-code search after the first render, then rebuilds the
            // whole grid with that supplier's new outcome.
            async Task ExpandSupplierAsync(Guid accountId)
            {
                var index = Array.FindIndex(results, item => item.Account.Id == accountId);
                SupplierSearch.StockSearch? stock = null;
                // Runs only while no other operation is busy, the engine has loaded and the
                // account is among the current results.
                if (!searchPending && !cartAddPending && !batchSignInPending && engine is not null && index >= 0)
                {
                    stock = results[index].Stock;
                }
                // Continues only when the stock search can go on and no unrejected suggestion is
                // still waiting for the user's review.
                if (stock?.CanContinue == true && !stock.Suggestions.Any(offer => !rejectedStockSuggestions.Contains(
                    StockSuggestionKey.Create(stock.Plan.Scope, stock.Plan.CanonicalQuery, offer))))
                {
                    // Takes the same busy state as a full search so the cancel button and other
                    // operations treat it as one.
                    using var searchToken = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    searchCancellation = searchToken;
                    searchPending = true;
                    ReferenceInput.IsReadOnly = true;
                    SearchProgress.Visibility = Visibility.Visible;
                    UpdateAccountButtons();
                    try
                    {
                        var started = Stopwatch.StartNew();
                        var stockOutcome = await SupplierSearch.RunStockAsync(results[index].Account, reference, engine!, stock,
                            (account, code, token) => QueryAccountTrackedAsync(account, code, token), supplierSearchGate,
                            rejectedStockSuggestions.Contains, searchToken.Token);
                        searchToken.Token.ThrowIfCancellationRequested();
                        // The new duration adds this run's time to the earlier one, so the
                        // progress line shows the total for the supplier.
                        stockOutcome = stockOutcome with { Duration = results[index].Duration + started.Elapsed };
                        results[index] = stockOutcome;
                        RecordSupplierSearch(stockOutcome);
                        RenderFinalResults(results);
                    }
                    catch (OperationCanceledException) when (searchToken.IsCancellationRequested)
                    {
                        if (!lifetime.IsCancellationRequested)
                        {
                            RenderFinalResults(results);
                            SetSearchStatus("Arama durduruldu. Önceki sonuçlar korundu.", true);
                        }
                    }
                    finally
                    {
                        // Restores the idle state in every outcome, including failures other than
                        // cancellation.
                        previewTimer.Stop();
                        searchCancellation = null;
                        searchPending = false;
                        ReferenceInput.IsReadOnly = false;
                        SearchProgress.Visibility = Visibility.Collapsed;
                        UpdateAccountButtons();
                    }
                }
            }

            // With priority accounts, matching suppliers are queried first and the rest only in a
            // second stage.
            if (prioritizedAccounts.Length != 0)
            {
                results = await Query(prioritizedAccounts, cancellation.Token);
                // The second stage holds the open accounts the route skips.
                var remainingAccounts = openAccounts.Where(brandRoute!.Skips).ToArray();
                // The second stage runs when such accounts remain and every first-stage result
                // belongs to a matching supplier.
                if (remainingAccounts.Length != 0 && !results.Any(result => !brandRoute.Matches(result.Account)))
                {
                    SetBrandRouteStatus(reference, $"{brandRoute.Brand} · {prioritySupplierName} sonrasında diğer toptancılar aranıyor.");
                    var firstResults = results;
                    var secondResults = await Query(remainingAccounts, cancellation.Token);
                    // Results keep stage order, priority suppliers first, which also fixes their
                    // order in the final grid.
                    results = [.. firstResults, .. secondResults];
                    SetBrandRouteStatus(reference, $"{brandRoute.Brand} · Önce {prioritySupplierName}, ardından diğer toptancılar arandı.");
                }
                else SetBrandRouteStatus(reference, $"{brandRoute.Brand} · {prioritySupplierName} arandı.");
            }
            else
            {
                // Without priority accounts, every open account is queried in one stage; for an
                // exclusive route these are only the matching suppliers.
                results = await Query(openAccounts, cancellation.Token);
                if (exclusive) SetBrandRouteStatus(reference, $"{brandRoute!.Brand} · Yalnızca {prioritySupplierName} arandı.");
            }
            // A cancellation that arrives just after the last stage still goes through the
            // partial-results path instead of rendering as complete.
            cancellation.Token.ThrowIfCancellationRequested();
            previewTimer.Stop();
            // Only this first full render records measurements; later re-renders from expansion or
            // cancellation pass false.
            RenderFinalResults(results, true);
            // Reruns every open account with the lifetime token only, so searchCancellation stays
            // null and the stop action cannot interrupt a refresh; a refresh is ignored while
            // another search is pending.
            refreshStockSearch = async () =>
            {
                if (searchCancellation != null || searchPending) return;
                searchPending = true;
                try { completedSuppliers = 0; results = await Query(openAccounts, lifetime.Token); RenderFinalResults(results, true); }
                finally { previewTimer.Stop(); searchPending = false; UpdateAccountButtons(); }
            };
            // Lets a later UI action continue a single supplier's stock search over this search's
            // results.
            resumeStockSearch = ExpandSupplierAsync;
            SetSearchStatus(useManualSearch ? "Arama tamamlandı. Bilinen kodlar deneniyor; bilinmeyenler olduğu gibi bırakılıyor."
                : "Arama tamamlandı.", false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer search has already replaced this handle and owns the UI.
            if (!lifetime.IsCancellationRequested)
            {
                // Every account that was started appears, either with its completed outcome or
                // with its streamed rows marked as stopped.
                var partialResults = attemptedAccounts.Select(StoppedSearchOutcome).ToArray();
                // After a stop, refresh only redraws the partial results and sends no new queries.
                RenderFinalResults(partialResults); refreshStockSearch = () => RenderFinalResults(partialResults);
                SetSearchStatus($"Arama durduruldu · {completedResults.Count}/{openAccounts.Length} toptancı tamamlandı. Gelen sonuçlar korundu.", true);
            }
        }
        finally
        {
            // Always returns the window to idle, including the read-only reference box and
            // progress indicator, whether the search completed, stopped or threw.
            previewTimer.Stop();
            searchCancellation = null;
            searchPending = false;
            ReferenceInput.IsReadOnly = false;
            SearchProgress.Visibility = Visibility.Collapsed;
            UpdateAccountButtons();
        }
    }
}
