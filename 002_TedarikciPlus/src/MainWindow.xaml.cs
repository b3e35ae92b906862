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
using MailMessage = System.Net.Mail.MailMessage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WForms = System.Windows.Forms;

namespace TedarikciPlus;
public partial class MainWindow : Window
{
    private async Task RunSearchAsync(SearchTrainingContext context)
    {
        var engine = await Task.Run(() => smartSearchStore.LoadEngine(resolver, useManualSearch));
        if (engine is null || searchPending || cartAddPending || batchSignInPending)
        {
            return;
        }

        var accountId = context.Account.Id;
        var stockIndex = Array.FindIndex(partialResults ?? [], item => item.Account.Id == accountId);
        var stock = stockIndex >= 0 ? partialResults![stockIndex].Stock : null;
        var brandRoute = activeBrandRoute;
        if (stock?.CanContinue == true && !stock.Suggestions.Any(offer => !rejectedStockSuggestions.Contains(StockSuggestionKey.Create(
            stock.Plan.Scope, stock.Plan.CanonicalQuery, offer))))
        {
            return;
        }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        searchCancellation = cancellation;
        searchPending = true;
        ReferenceInput.IsReadOnly = true;
        SearchProgress.Visibility = Visibility.Visible;
        UpdateAccountButtons();
        void RecordMeasurements(SupplierSearch.Outcome[] results, bool recordMeasurements = false)
        {
            var confirmedProcesses = new HashSet<PartOffer>(ReferenceEqualityComparer.Instance);
            var assessedOffers = new List<AssessedOffer>();
            var measurements = new List<SearchMeasurement>();
            var progress = new List<string>();
            var liveResolver = continuousLearning?.Current ?? resolver;
            var successful = results.ToDictionary(item => item.Account.Id, static item => item.Result.Offers.ToHashSet(ReferenceEqualityComparer.Instance));
            var stockEvidence = new Dictionary<(ProductIdentity Product, Guid AccountId), HashSet<string>>();
            foreach (var item in results)
            {
                var itemStock = item.Stock;
                if (itemStock is null)
                {
                    continue;
                }
                var approval = liveResolver?.Shared.FindApproval(itemStock.Plan.Scope, reference, itemStock.Plan.Product);
                foreach (var offer in item.Result.Offers.Where(offer => !successful[item.Account.Id].Contains(offer)))
                {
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
                    keys.UnionWith(OfferMatching.OemKeys(offer.OemReference));
                    keys.UnionWith(OfferMatching.OemKeys(offer.Catalog?.OemCodes));
                }
            }
            SetStockCodeReports(results.Where(static item => item.Stock is not null).Select(item => (item.Account, item.Stock!.Report)));
            foreach (var item in results)
            {
                var vendor = SupplierDisplayName(item.Account);
                var integrationKey = SmartSearchEngine.IntegrationKey(item.Account.PortalUrl) ?? "";
                var offers = item.Result.Offers;
                var stock = item.Stock;
                var supplierOemKeys = stock is null ? null : stockEvidence
                    .Where(pair => pair.Key.Product == stock.Plan.Product && pair.Key.AccountId != item.Account.Id)
                    .SelectMany(static pair => pair.Value)
                    .ToHashSet(StringComparer.Ordinal);
                var approval = liveResolver?.Shared.FindApproval(stock?.Plan.Scope ?? "", reference, stock?.Plan.Product);
                var apiStockMatch = stock is null || approval is null ? null
                    : SharedStockRules.FindExact(stock.Plan.Input, approval.StockCode, offers);
                if (apiStockMatch is not null && (approval?.Matches(apiStockMatch) != true || successful[item.Account.Id].Contains(apiStockMatch)))
                {
                    apiStockMatch = null;
                }
                var apiExactMatch = stock?.Match ?? apiStockMatch;
                var supplierSuccess = successful[item.Account.Id];
                var assessed = AssessOffers(item.Account, offers, supplierSuccess);
                var assessedByOffer = assessed.ToDictionary(static item => item.Offer, ReferenceEqualityComparer.Instance);
                var computedProcesses = AdditionalProcessOffers(item.Account, offers, assessed, supplierSuccess);
                var supplierConfirmedProcesses = OfferMatching.Find(
                    offers, reference, OfferSearchMode.Automatic, computedProcesses.Contains).additional
                    .ToHashSet(ReferenceEqualityComparer.Instance);
                foreach (var offer in offers)
                {
                    if (stock is not null && rejectedStockSuggestions.Contains(StockSuggestionKey.Create(
                        stock.Plan.Scope, stock.Plan.CanonicalQuery, offer)))
                    {
                        continue;
                    }
                    var apiSupported = approval?.Matches(offer) == true && !supplierSuccess.Contains(offer);
                    var exactStockOffer = apiSupported || (apiExactMatch is not null && ReferenceEquals(apiExactMatch, offer));
                    var basis = assessedByOffer.GetValueOrDefault(offer)
                        ?? new AssessedOffer(offer, ProductMatch.Unverified, null);
                    var suggestionKey = stock is null || exactStockOffer || basis.Match == ProductMatch.Verified
                        || liveResolver?.SelectSupplierAlias(stock.Plan.Scope, reference) is not null
                        ? null : StockSuggestionKey.ForOffer(stock.Plan.Scope, stock.Plan.Input, offer, supplierSuccess.Contains(offer));
                    if (exactStockOffer && stock is not null)
                    {
                        basis = new AssessedOffer(offer, ProductMatch.Verified, stock.Plan.Product,
                            engine?.AssessPrice(integrationKey, offer));
                    }
                    else if (suggestionKey is not null && !supplierConfirmedProcesses.Contains(offer))
                    {
                        basis = new AssessedOffer(offer, ProductMatch.Possible, null);
                    }
                    var presented = PresentOffer(offer, vendor, item.Account,
                        useManualSearch || stock is not null ? basis : null, suggestionKey,
                        stock?.Plan.Input.Mode == InputMode.FlexibleCode, apiSupported ? approval?.Query : null,
                        basis.Product, supplierConfirmedProcesses.Contains(offer) || exactStockOffer,
                        suggestionKey?.IsHighConfidence(offer, supplierOemKeys ?? []),
                        basis.Match == ProductMatch.Verified && basis.Product is { } canonicalProduct
                            && liveResolver?.Shared.MatchesLearned(stock?.Plan.Scope ?? integrationKey, canonicalProduct, offer) == true
                                ? "Öğrenilmiş kod yapısıyla bulundu" : null,
                        suggestionKey?.ConfidenceReason(offer, supplierOemKeys ?? []));
                    assessedOffers.Add(basis with { Offer = presented });
                    if (basis.Match == ProductMatch.Verified || computedProcesses?.Contains(offer) == true)
                    {
                        confirmedProcesses.Add(presented);
                    }
                }
                if (recordMeasurements && useManualSearch && engine is not null && query is not null && item.Query is not null)
                {
                    measurements.Add(engine.Measure(item.Query, query, item.Result.Completed,
                        apiExactMatch is not null || assessed?.Any(static item => item.Match == ProductMatch.Verified) == true));
                }
                if (stock is null || stock.Attempted.Length == 0)
                {
                    progress.Add($"{vendor} · {item.Duration.TotalSeconds:F1} sn{(item.Query is { } returnedQuery && returnedQuery.Text != reference ? $" · Sorgu kodu {returnedQuery.Text}" : "")} · {(offers.Count > 0 ? $"{offers.Count} kayıt döndü" : item.Result.Status)}");
                    continue;
                }
                var action = apiExactMatch is not null ? $"{item.Query?.Text} ile bulundu"
                    : stock.Suggestions.Any(offer => !rejectedStockSuggestions.Contains(StockSuggestionKey.Create(
                        stock.Plan.Scope, stock.Plan.CanonicalQuery, offer))) ? "Ürün eşleştirmesi bekleniyor" : item.Result.Status;
                var pattern = continuousLearning?.Current.Shared.Progress
                    .Where(item => item.Integration == stock.Plan.Scope && item.Brand == stock.Plan.Input.Prefix)
                    .Select(static item => item.LengthPattern);
                var patternProgress = pattern is null ? "" : string.Join(" · ", pattern);
                progress.Add($"{vendor} · {action} · {item.Duration.TotalSeconds:F1} sn · {stock.Attempted.Length} sorgu · {string.Join(" → ", stock.Attempted)}{(patternProgress.Length > 0 ? $" · Kalıp {patternProgress}" : "")}");
            }
            if (useManualSearch)
            {
                ShowSmartSearchResults(assessedOffers);
            }
            else
            {
                ShowSearchResults(assessedOffers.Select(static item => item.Offer).ToArray(), reference, OfferSearchMode.Automatic,
                    confirmedProcesses.Contains);
            }
            SetSearchStatus(string.Join(Environment.NewLine, progress)
                + (skippedStatus.Length > 0 ? $"{Environment.NewLine}{skippedStatus.Trim(' ', '·')}" : ""), true);
            var trainingActions = results.Where(static item => item.Result.Training is not null)
                .Select(item => new SearchTrainingAction(item.Account, item.Result.Training.Value, SupplierDisplayName(item.Account) + " · Toptancıyı eğit")).ToArray();
            SearchTrainingActions.ItemsSource = trainingActions;
            if (trainingActions.Length > 0)
            {
                SearchDetailsButton.Visibility = Visibility.Visible;
            }
            if (measurements.Count > 0)
            {
                var day = DateOnly.FromDateTime(DateTime.UtcNow);
                _ = Task.Run(() => smartSearchStore.Record(measurements, day));
            }
        }

        SupplierSearch.Outcome StoppedSearchOutcome(SupplierAccount account)
            => completedResults.GetValueOrDefault(account.Id)
                ?? new(account, null, new B2bPortalSearch.Result("Arama durduruldu.", receivedOffers.GetValueOrDefault(account.Id) ?? []), null);

        var results = partialResults is null ? [] : (SupplierSearch.Outcome[])partialResults.Clone();
        RecordMeasurements(results);
        try
        {
            int completedSuppliers = 0;
            Task<SupplierSearch.Outcome[]> SearchAndLog(SupplierAccount[] stage)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                attemptedAccounts.AddRange(stage);
                return SupplierSearch.RunAsync(stage, reference, OfferSearchMode.Automatic, engine,
                    account => portals.TryGetValue(account.Id, out var portal) && portal.IsReady && portal.Session is not null,
                    QueryAccountTrackedAsync, cancellation.Token,
                    resolver is null ? null : supplierSearchGate,
                    outcome =>
                    {
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }
                        completedResults[outcome.Account.Id] = outcome;
                        RecordSupplierSearch(outcome);
                        _ = QueryAccountAsync(outcome.Account, outcome.Result.Offers);
                        SetSearchStatus($"{reference} · {++completedSuppliers}/{openAccounts.Length} toptancı tamamlandı…", false);
                    }, rejectedStockSuggestions.Contains);
            }

            async Task ExpandSupplierAsync(Guid accountId)
            {
                var index = Array.FindIndex(results, item => item.Account.Id == accountId);
                SupplierSearch.StockSearch? stock = null;
                if (!searchPending && !cartAddPending && !batchSignInPending && engine is not null && index >= 0)
                {
                    stock = results[index].Stock;
                }
                if (stock?.CanContinue == true && !stock.Suggestions.Any(offer => !rejectedStockSuggestions.Contains(
                    StockSuggestionKey.Create(stock.Plan.Scope, stock.Plan.CanonicalQuery, offer))))
                {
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
                            QueryAccountTrackedAsync, supplierSearchGate,
                            rejectedStockSuggestions.Contains, searchToken.Token);
                        searchToken.Token.ThrowIfCancellationRequested();
                        stockOutcome = stockOutcome with { Duration = results[index].Duration + started.Elapsed };
                        results[index] = stockOutcome;
                        RecordSupplierSearch(stockOutcome);
                        RecordMeasurements(results);
                    }
                    catch (OperationCanceledException) when (searchToken.IsCancellationRequested)
                    {
                        if (!lifetime.IsCancellationRequested)
                        {
                            RecordMeasurements(results);
                            SetSearchStatus("Arama durduruldu. Önceki sonuçlar korundu.", true);
                        }
                    }
                    finally
                    {
                        previewTimer.Stop();
                        searchCancellation = null;
                        searchPending = false;
                        ReferenceInput.IsReadOnly = false;
                        SearchProgress.Visibility = Visibility.Collapsed;
                        UpdateAccountButtons();
                    }
                }
            }

            var outcomes = new SupplierSearch.Outcome[openAccounts.Length];
            await DynamicConcurrency.ForEachAsync(openAccounts.Length, 15, async (position, pollCancellation) =>
            {
                // Eligibility and the UI wait may resolve at any time. Apply
                // every newly admitted account immediately instead of waiting
                // for a fixedly sized wave to end.
                while (unlockedCars.Count == 0 && !lifetime.IsCancellationRequested
                    && !pollCancellation.IsCancellationRequested)
                {
                    await Task.Delay(250, pollCancellation);
                }
                if (lifetime.IsCancellationRequested || pollCancellation.IsCancellationRequested)
                {
                    return;
                }
                var account = openAccounts[position];
                Task<B2bPortalSearch.Result> searchAccount(SupplierAccount accountToQuery, string code, CancellationToken cancellation)
                {
                    if (!portals.TryGetValue(accountToQuery.Id, out var searchPortal))
                    {
                        return QueryAccountTrackedAsync(accountToQuery, code, cancellation);
                    }
                    return Task.Run(() => B2bPortalSearch.RunKeepingResultPageAsync(accountToQuery, code, searchPortal,
                        page => CaptureSearchPagerPage(accountToQuery, page),
                        offers =>
                        {
                            if (cancellation.IsCancellationRequested)
                            {
                                return;
                            }
                            receivedOffers[accountToQuery.Id] = offers;
                            _ = QueryAccountAsync(accountToQuery, offers);
                        }, cancellation));
                }
                var outcome = await SupplierSearch.RunAsync([account], reference, OfferSearchMode.Automatic, engine,
                    ready: accountToQuery => portals.TryGetValue(accountToQuery.Id, out var portal) && portal.IsReady && portal.Session is not null,
                    searchAccount, CancellationToken.None,
                    (resolver is not null || receivesWhenLocked?.Contains(account.Id) == true)
                        ? supplierSearchGate : null,
                    null, rejectedStockSuggestions.Contains,
                    receivesWhenLocked: receivesWhenLocked?.Contains(account.Id) == true)
                    .WaitAsync(pollCancellation);
                outcomes[position] = outcome;
            });
            results = outcomes;
            // Catchable successful responses have been recorded already.
            // Stage diagnostics only, if any account produced no offer.
            foreach (var account in openAccounts)
            {
                var index = Array.FindIndex(results, item => item.Account.Id == account.Id);
                if (index >= 0 && results[index].Result.Offers.Count == 0
                    && (resolver is not null || receivesWhenLocked?.Contains(account.Id) == true))
                {
                    await ReadPortalResultAsync(account, new List<PartOffer>());
                }
            }
            await ExpandSupplierAsync(Guid.Empty);
            RecordMeasurements(results);

            if (resolver is not null)
            {
                var groups = results.Select(item => (
                    Account: item.Account,
                    InitialQueries: (item.Stock?.Plan.Queries.Length ?? 0) == 0
                        && (item.Query ?? (InputParser.Parse(reference) is { } input
                            ? new SupplierQuery(input, reference, (InputParser.CarCoreLength(input.Mode) is { } core
                                && input.BaseCode.Length == core && input.BaseCode.Length < input.Value.Length
                                    ? InputMode.FlexibleCode : input.Mode), 0, 0, true, 0, false, false) : null)) is { } query
                            ? [query]
                            : item.Stock?.Plan.ForAccount(item.Account.Id) ?? [],
                        Offers: item.Result.Offers.ToArray())).ToArray();
                (bool created, bool expanded) = await Task.Factory.StartNew(() =>
                {
                    var created = smartSearchStore.RecordLiveRun(resolver!, groups, reference, query?.Input.BaseCode ?? "", query?.Input.Prefix ?? 0);
                    bool denied(SupplierAccount account) => !brandRoute.Matches(account);
                    if (!todayExhausted && DateTime.Now - start < _smartSearchBudget
                        && continuousLearning?.Completed is null)
                    {
                        var missing = resolver?.Shared.CandidatesByAccount ?? new();
                        if (!missing.ContainsKey(Guid.Empty) && completedResults.TryGetValue(Guid.Empty, out var trainingOutcome)
                            && trainingOutcome.Stock?.Plan is { CanContinue: true } trainingStock
                            && brandRoute.HasStockedMatch(trainingOutcome, reference)
                            && !trainingStock.Plan.Suggestions(resolver!.Shared.Suggestions).Any(offer
                                => rejectedStockSuggestions.Contains(StockSuggestionKey.Create(
                                    trainingStock.Plan.Scope, trainingStock.Plan.CanonicalQuery, offer))))
                        {
                            missing[Guid.Empty] = [new SupplierQuery(trainingStock.Plan.Input, trainingStock.Plan.CanonicalQuery,
                                InputMode.StockCode, 0, 0, false, 1, false, false)];
                        }
                        var expanded = missing.Count > 0;
                        // This also repairs old progress once, whether or not new
                        // candidates are generated in this pass.
                        overallSearchPending = smartSearchStore.MarkContinuousLearningStarted();
                        if (expanded)
                        {
                            overallSearchPending |= smartSearchStore.ClearCompletion();
                            continuousLearning = new(resolver!, normalBrands, normalBrandOems, brandRoute, lifetime.Token);
                            var map = accounts.Select((account, index) => (index, account))
                                .Where(item => missing.ContainsKey(item.account.Id))
                                .ToDictionary(item => item.index, item => missing[item.account.Id]);
                            if (map.Count > 0)
                            {
                                continuousLearning.Queue(map);
                            }
                        }
                        return (created, expanded);
                    }
                    return (created, false);
                }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, smartSearchBackground).Unwrap();
                if (expanded)
                {
                    SetSearchStatus("Arama tamamlandı. Geri kalan kampanyadaki karakter deneme mertebeleri tamamlanıyor; kapatmanız gerekmiyor.", false);
                }
                else
                {
                    SetSearchStatus(todayExhausted
                        ? "Arama tamamlandı. Bugün kazanılan toplam bütçe doldu."
                        : useManualSearch ? "Arama tamamlandı. Bilinen kodlar deneniyor; bilinmeyenler olduğu gibi bırakılıyor."
                            : "Arama tamamlandı. Veribulma doğru ürünü bulunca gelecek aramaları hızlandıracak.",
                        false);
                }
            }
            else
            {
                var newSeed = TryReplaceSmartSearchSkeleton();
                switch (apiSeedStatus)
                {
                    case ApiSeedStatus.Downloaded when newSeed:
                        SetSearchStatus("Arama tamamlandı. Veribulma aktif, ürün tohumu indirildi ve uyarlamalı sonraki deneme hazır.", false);
                        break;
                    case ApiSeedStatus.Offline:
                        SetSearchStatus("Arama tamamlandı. Diğer toptancılarda standart deneme sırası kullanıldı; ürün tohumu için internet bağlantısı gerekiyor.", false);
                        break;
                    default:
                        SetSearchStatus("Arama tamamlandı.", false);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer search has already replaced this handle and owns the UI.
            if (!lifetime.IsCancellationRequested)
            {
                RecordMeasurements(results);
                SetSearchStatus("Arama durduruldu. Önceki sonuçlar korundu.", true);
            }
        }
        finally
        {
            previewTimer.Stop();
            searchCancellation = null;
            searchPending = false;
            ReferenceInput.IsReadOnly = false;
            SearchProgress.Visibility = Visibility.Collapsed;
            UpdateAccountButtons();
            if (loginWaitCountdownActive)
            {
                StartLoginWaitCountdown();
            }
        }
    }
}
