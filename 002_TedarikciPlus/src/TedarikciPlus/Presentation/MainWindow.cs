using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace TedarikciPlus
{
    public partial class MainWindow
    {
        async Task Search(SupplierAccount? selected = null, bool ignoreBrandRouting = false)
        {
            if (searchPending || batchSignInPending || cartAddPending) return;
            if (!await VerifyLicenseOnline()) return;
            if (searchPending || batchSignInPending || cartAddPending || lifetime.IsCancellationRequested) return;
            var reference = ReferenceInput.Text.Trim();
            if (ignoreBrandRouting && reference != routedReference) return;
            if (reference.Length == 0) { SetSearchStatus("Bir parça veya OEM numarası girin.", isError: false); ReferenceInput.Focus(); return; }
            var available = selected == null ? SelectedSearchAccounts() : new[] { selected };
            if (available.Length == 0)
            {
                if (accounts.Count > 0) { SearchSupplierQuery.Focus(); SetSearchStatus("Aramak için en az bir toptancı seçin.", isError: false); }
                else SetSearchStatus("Aramaya başlamak için bir toptancı hesabı ekleyin.", isError: false);
                return;
            }
            var brandRoute = selected == null && !ignoreBrandRouting ? brandSupplierMemory.FindRoute(reference) : null;
            if (brandRoute is { Exclusive: false } && excludedSearchSuppliers.Count > 0) brandRoute = null;
            var exclusive = brandRoute is { Exclusive: true };
            var routedAccounts = exclusive ? available.Where(brandRoute!.Matches).ToArray() : available;
            var localSearchAccounts = PortalSearchProfiles.Local.ConfiguredAccounts(routedAccounts);
            var unconfiguredSearchAccounts = routedAccounts.Length - localSearchAccounts.Length;
            var openAccounts = localSearchAccounts.Where(account => account.IsAuthenticated).ToArray();
            var prioritizedAccounts = brandRoute is { Exclusive: false } ? openAccounts.Where(brandRoute.Matches).ToArray() : [];
            var prioritySupplierName = brandRoute?.SupplierKey switch { "dinamik" => "Dinamik", "martas" => "Martaş", _ => prioritizedAccounts.FirstOrDefault()?.Supplier };
            var routeStatus = exclusive ? $"{brandRoute!.Brand} · Yalnızca {prioritySupplierName} aranıyor."
                : prioritizedAccounts.Length > 0 ? $"{brandRoute!.Brand} · Önce {prioritySupplierName} aranıyor." : null;
            var skippedAccounts = localSearchAccounts.Length - openAccounts.Length;
            var skippedStatus = (skippedAccounts == 0 ? "" : $" · {skippedAccounts} kapalı oturum atlandı") +
                (unconfiguredSearchAccounts == 0 ? "" : $" · {unconfiguredSearchAccounts} arama kurulumu eksik tedarikçi atlandı");
            if (openAccounts.Length == 0)
            {
                ResetSearchResults(); ShowSearchResults([], reference);
                if (exclusive)
                {
                    var reason = routedAccounts.Length == 0 ? accounts.Any(brandRoute!.Matches) ? "Bu toptancı arama seçiminde kapalı." : "Hesap kayıtlı değil."
                            : localSearchAccounts.Length == 0 ? "Arama kurulumu eksik." : "Oturum kapalı. Önce giriş yapın.";
                    var status = $"{brandRoute!.Brand} · Yalnızca {prioritySupplierName} aranır. {reason}";
                    SetBrandRouteStatus(reference, status); SetSearchStatus(status, isError: false); return;
                }
                SetSearchStatus(localSearchAccounts.Length == 0 ? "Arama kurulumu hazır tedarikçi yok. Ayarlardan toptancı desteği talep edin veya hazır profilleri yenileyin."
                    : selected == null ? "Açık toptancı oturumu yok. Aramak için bir toptancıya giriş yapın."
                    : $"{selected.Supplier} oturumu kapalı. Aramadan önce giriş yapın.", isError: false);
                return;
            }
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            searchCancellation = cancellation; searchPending = true; RememberSearch(reference);
            var useManualSearch = SmartSearchStore.Enabled;
            var resolver = continuousLearning?.Current;
            SmartSearchEngine? engine = null;
            ManualSearchQuery? query = null;
            SearchProgress.Visibility = Visibility.Visible;
            UpdateAccountButtons();
            ReferenceInput.IsReadOnly = true;
            ResetSearchResults();
            SetBrandRouteStatus(routeStatus == null ? null : reference, routeStatus);
            var preview = new ObservableCollection<PartOffer>();
            var pendingRows = new Queue<PartOffer>();
            var previewedRows = new HashSet<(Guid AccountId, PartOffer Offer)>();
            var completedResults = new Dictionary<Guid, SupplierSearch.Outcome>();
            var receivedOffers = new Dictionary<Guid, IReadOnlyList<PartOffer>>();
            var attemptedAccounts = new List<SupplierAccount>();
            var previewMode = OfferSearchMode.Automatic;
            var previewTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            Results.ItemsSource = preview; Results.Tag = null;
            ResultPriceColumn.CanUserSort = false;
            previewTimer.Tick += (_, _) =>
            {
                var batch = new List<PartOffer>();
                while (batch.Count < 160 && pendingRows.TryDequeue(out var offer)) batch.Add(offer);
                preview.AddRange(batch);
                if (preview.Count > 25_000) for (var i = preview.Count - 1; i >= 25_000; i--) preview.RemoveAt(i);
            };
            SetSearchStatus($"{reference} · {openAccounts.Length} açık oturumda aranıyor…{skippedStatus}", isError: false);
            try
            {
                if (useManualSearch || resolver != null)
                {
                    engine = await Task.Run(() => new SmartSearchEngine(resolver), cancellation.Token);
                    query = engine.Analyze(reference);
                }
                cancellation.Token.ThrowIfCancellationRequested();
                var completedSuppliers = 0;
                async Task<SupplierSearch.Outcome[]> Query(IEnumerable<SupplierAccount> accountsToQuery)
                {
                    attemptedAccounts.AddRange(accountsToQuery);
                    return await SupplierSearch.QueryAsync(accountsToQuery, reference, client, errors, reports, configurations, offerCatalog, credentials, continuousLearning, useManualSearch, cancellation.Token,
                    received: (account, offers) =>
                    {
                        receivedOffers[account.Id] = offers;
                        if (completedResults.TryGetValue(account.Id, out var final))
                            completedResults[account.Id] = final with { Offers = offers };
                    }, skippedPartialVariants: brandRoute?.Skipped == true,
                    exactFirst: brandRoute != null, updateConfiguration: false, productCatalog: productCatalog, priceRules: priceRules,
                    onOffer: (account, offer) =>
                    {
                        if (preview.Count >= 25_000) return; if (!previewedRows.Add((account.Id, offer))) return; pendingRows.Enqueue(offer);
                        if (!previewTimer.IsEnabled) previewTimer.Start();
                    },
                    onComplete: result =>
                    {
                        if (cancellation.IsCancellationRequested) return;
                        var complete = result with { Completed = true };
                        completedResults[result.Account.Id] = complete;
                        if (receivedOffers.TryGetValue(result.Account.Id, out var offers) && !ReferenceEquals(offers, result.Offers))
                            complete = complete with { Offers = offers };
                        Dispatcher.InvokeAsync(() =>
                        {
                            cancellation.Token.ThrowIfCancellationRequested();
                            var completedOffers = complete.Offers.Count(offer => !offer.IsError);
                            var completedFailures = complete.Offers.Count(offer => offer.IsError);
                            SetSearchStatus($"{++completedSuppliers}/{openAccounts.Length} toptancı tamamlandı · {preview.Count:N0}+ sonuç", false);
                            AddActivity(new ActivityEntry(DateTime.Now, reference, result.Account.NameMaskedForDisplay(), null,
                                completedOffers, complete.Offers.Where(offer => offer.IsError).Select(offer => offer.Error ?? "Hata").ToArray(), result.Status, string.Join("\n", result.Offers.Where(o => o.IsError && !string.IsNullOrWhiteSpace(o.ErrorDetail)).Select(o => o.ErrorDetail).Distinct())));
                        });
                    });
                }
                SupplierSearch.Outcome[] results;
                if (prioritizedAccounts.Length != 0)
                {
                    results = await Query(prioritizedAccounts);
                    var remainingAccounts = openAccounts.Where(brandRoute!.Skips).ToArray();
                    if (remainingAccounts.Length != 0 && !results.Any(result => !brandRoute.Matches(result.Account)))
                    {
                        SetBrandRouteStatus(reference, $"{brandRoute.Brand} · {prioritySupplierName} sonrasında diğer toptancılar aranıyor.");
                        var firstResults = results;
                        var secondResults = await Query(remainingAccounts);
                        var combined = new SupplierSearch.Outcome[firstResults.Length + secondResults.Length];
                        var copyPosition = 0;
                        ReadOnlySpan<SupplierSearch.Outcome> first = firstResults;
                        first.CopyTo(combined.AsSpan(copyPosition, first.Length));
                        copyPosition += first.Length;
                        ReadOnlySpan<SupplierSearch.Outcome> second = secondResults;
                        second.CopyTo(combined.AsSpan(copyPosition, second.Length));
                        copyPosition += second.Length;
                        results = combined;
                        SetBrandRouteStatus(reference, $"{brandRoute.Brand} · Önce {prioritySupplierName}, ardından diğer toptancılar arandı.");
                    }
                    else SetBrandRouteStatus(reference, $"{brandRoute.Brand} · {prioritySupplierName} arandı.");
                }
                else
                {
                    results = await Query(openAccounts);
                    if (exclusive) SetBrandRouteStatus(reference, $"{brandRoute!.Brand} · Yalnızca {prioritySupplierName} arandı.");
                }
                cancellation.Token.ThrowIfCancellationRequested();
                previewTimer.Stop();
                RenderFinalResults(results, true);
                refreshStockSearch = async () =>
                {
                    if (searchCancellation != null || searchPending) return;
                    searchPending = true;
                    try { RenderFinalResults(await Query(openAccounts), true); }
                    finally { searchPending = false; }
                };
                resumeStockSearch = async accountId =>
                {
                    if (searchCancellation != null || searchPending) return;
                    var account = accounts.FirstOrDefault(candidate => candidate.Id == accountId);
                    if (account == null || !account.IsAuthenticated) return;
                    var stockLimit = SupplierConfigurations.Configuration(account).Limits.MaxResults;
                    var stockProbe = Math.Max(stockLimit, SmartSearch.FilteringCandidateLimit);
                    searchPending = true;
                    try
                    {
                        var resumed = await SupplierSearch.QueryAsync([account], reference, client, errors, reports, configurations, offerCatalog, credentials, continuousLearning, useManualSearch, CancellationToken.None, received: (_, offers) => receivedOffers[account.Id] = offers, skippedPartialVariants: brandRoute?.Skipped == true, exactFirst: brandRoute != null, maxResultsLimit: stockProbe, updateConfiguration: false, productCatalog: productCatalog, priceRules: priceRules).ConfigureAwait(false);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (!completedResults.TryGetValue(accountId, out var completed)) return;
                            completedResults[accountId] = resumed[0];
                            RenderFinalResults(completedResults.Values.OrderBy(item => item.Account.Supplier, StringComparer.CurrentCultureIgnoreCase).ToArray(), true);
                        });
                    }
                    finally { searchPending = false; }
                };
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                if (!lifetime.IsCancellationRequested)
                {
                    var partialResults = attemptedAccounts.Select(account => completedResults.TryGetValue(account.Id, out var result) ? result
                        : receivedOffers.TryGetValue(account.Id, out var offers) ? new SupplierSearch.Outcome(account, offers, OfferSearchMode.Automatic,
                        offers.FirstOrDefault(offer => offer.IsError)?.Error ?? "Arama durduruldu", false)
                        : new SupplierSearch.Outcome(account, [], OfferSearchMode.Automatic, SupplierSearch.CancelledMessage, false)).ToArray();
                    RenderFinalResults(partialResults); refreshStockSearch = () => RenderFinalResults(partialResults);
                    SetSearchStatus($"Arama durduruldu · {completedResults.Count}/{openAccounts.Length} toptancı tamamlandı. Gelen sonuçlar korundu.", true);
                }
            }
            finally
            {
                previewTimer.Stop(); searchCancellation = null; searchPending = false;
                SearchProgress.Visibility = Visibility.Collapsed; ReferenceInput.IsReadOnly = false;
                UpdateAccountButtons();
            }
        }

    }
}
