/*
 * Runs the main window's cart submission, licence enforcement, default online search engine
 * setting and result-row presentation. SubmitCartOffer first calls VerifyLicenseOnline, then
 * reuses the cached result page for the account in B2bPortalSearch.AddToCartAsync, and may
 * afterwards run the result's restore callback. The licence timer and the input pre-processor
 * installed by InitializeLicense watch the lease, and every licence failure goes through
 * EndLicensedSession. That method cancels `lifetime`, hides the other windows, closes this one and
 * raises LicenseSessionEnded. PresentOffer builds each display row, ShowOffers orders the rows,
 * and SetResultRows stores them before ApplyResultFilters runs.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

public partial class MainWindow
{
    /// <summary>
    /// Raised through the dispatcher after Close, with the user-facing reason that
    /// EndLicensedSession received.
    /// </summary>
    internal event Action<string> LicenseSessionEnded;

    /// <summary>
    /// Returns without doing anything while another submission, quantity lookup, search or batch
    /// sign-in is running, or when the preview holds no offer.
    /// </summary>
    private async void SubmitCartOffer(object sender, RoutedEventArgs e)
    {
        if (cartSubmitting || cartQuantityLookup is not null || searchPending || batchSignInPending ||
            CartOfferPreview.DataContext is not PartOffer offer)
            return;
        // The view version is captured before the awaited licence check so that the recheck below
        // can tell whether another cart preview replaced this one during the await.
        var view = cartViewVersion;
        if (!await VerifyLicenseOnline())
            return;
        // Rechecked because any of these flags, the lifetime token or the overlay may have changed
        // while VerifyLicenseOnline was awaited.
        if (cartSubmitting || cartQuantityLookup is not null || searchPending || batchSignInPending ||
            lifetime.IsCancellationRequested || view != cartViewVersion || CartOverlay.Visibility != Visibility.Visible)
            return;

        // NumberStyles.None accepts digits only, after trimming the outer whitespace: "12" passes,
        // while "+12", "1.5", "1,000" and values too large for int fail. A parsed zero is rejected
        // by the `<= 0` test.
        if (!int.TryParse(CartQuantityInput.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
        {
            CartSubmitStatus.Text = "Pozitif bir tam sayı girin.";
            CartQuantityInput.Focus();
            return;
        }

        // Copied to a local so that the same rule object is used for both the check and its
        // message.
        var saleQuantity = cartSaleQuantity;
        if (saleQuantity != null && !saleQuantity.Accepts(quantity))
        {
            CartSubmitStatus.Text = saleQuantity.Message;
            CartQuantityInput.Focus();
            return;
        }

        // A non-null issue or a missing profile stops the submission and shows the issue text, or
        // a fallback text when there is only a missing profile.
        var issue = CartOfferIssue(offer, out var account, out var profile);
        if (issue is not null || profile is null)
        {
            CartSubmitStatus.Text = issue ?? "Sepet profili okunamadı.";
            return;
        }
        // The submission is refused while this supplier's portal window is visible. The user must
        // return to the panel first.
        portals.TryGetValue(account.Id, out var portal);
        if (portal?.IsVisible == true)
        {
            CartSubmitStatus.Text = "İşleme başlamak için açık toptancı penceresinden Panele dön’ü seçin.";
            return;
        }

        // Reuses the page from the last search for this account instead of running a new search.
        var page = resultPages[account.Id];
        // CloseCart checks cartSubmitting, so the overlay cannot be closed while the add is in
        // flight.
        cartSubmitting = true;
        ShowCartTraining(null);
        CartQuantityInput.IsEnabled = SubmitCartButton.IsEnabled = CloseCartButton.IsEnabled = false;
        CartSubmitStatus.Text = account.Supplier + " portalındaki mevcut sonuç kullanılıyor…";
        UpdateAccountButtons();
        // Computed before the await and used only when the addition is confirmed, to report
        // savings for the entered quantity.
        var recommendation = CartRecommendation(offer);
        B2bPortalSearch.CartResult result;
        try
        {
            result = await B2bPortalSearch.AddToCartAsync(account, offer, quantity, profile, page, lifetime.Token);
            // Marks the account as restoring until the finally block after restore() removes it.
            if (result.RestoreResults is not null)
                restoringCartAccounts.Add(account.Id);

            CartSubmitStatus.Text = result.RestoreResults is null
                ? result.Message
                : result.Message + Environment.NewLine + "Arama sonuçları hazırlanıyor…";
            if (result.AdditionConfirmed)
                SetCartSavingsStatus(result.SavingsStatus(recommendation, quantity));
            ShowCartTraining(result.Training);
            // Resubmission stays disabled when the result blocks it or when a training step must
            // be repaired first.
            CartQuantityInput.IsEnabled = SubmitCartButton.IsEnabled = !result.BlockResubmission && result.Training is null;
        }
        finally
        {
            // Runs even when AddToCartAsync throws, so the flag and the close button never stay
            // locked.
            cartSubmitting = false;
            CloseCartButton.IsEnabled = true;
            UpdateAccountButtons();
        }
        // Without a restore callback the submission is finished. Otherwise the search results are
        // rebuilt below.
        if (result.RestoreResults is not { } restore)
            return;
        var restored = false;
        try
        {
            // If restore throws, `restored` stays false and the cleanup below still runs.
            restored = await restore();
        }
        finally
        {
            restoringCartAccounts.Remove(account.Id);
            // The failed page is removed and disposed only if it is still the one stored for the
            // account. A newer search may have replaced it, and that page must be kept.
            if (!restored && resultPages.TryGetValue(account.Id, out var currentPage) && ReferenceEquals(currentPage, page))
            {
                resultPages.Remove(account.Id);
                page.Dispose();
            }
            // The status is updated only if the same cart view is still open. A closed or replaced
            // preview keeps its own text.
            if (view == cartViewVersion && CartOverlay.Visibility == Visibility.Visible)
                CartSubmitStatus.Text = restored
                    ? result.Message
                    : result.Message + Environment.NewLine + "Sonraki ekleme için aramayı yenileyin.";
            UpdateAccountButtons();
        }
    }

    /// <summary>
    /// The step is stored in the button's Tag for RepairCartTraining. A null step hides the button.
    /// </summary>
    private void ShowCartTraining(PortalTrainingStep? step)
    {
        RepairCartTrainingButton.Tag = step;
        RepairCartTrainingButton.Visibility = step.HasValue ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RepairCartTraining(object sender, RoutedEventArgs e)
    {
        // Ignored while a cart add, search or batch sign-in is pending, or when the Tag or the
        // preview has no step or offer.
        if (cartAddPending || searchPending || batchSignInPending ||
            RepairCartTrainingButton.Tag is not PortalTrainingStep step ||
            CartOfferPreview.DataContext is not PartOffer offer)
            return;
        // Only the account is needed here, so any issue text is ignored and the portal's training
        // opens for the stored step.
        CartOfferIssue(offer, out var account, out _);
        if (account is not null)
            GetSupplierPortal(account).ShowTraining(step, false);
    }

    private void CloseCartPreview(object sender, RoutedEventArgs e) => CloseCart();
    private void DismissCartPreview(object sender, MouseButtonEventArgs e) => CloseCart();
    private void HandleDesignKeys(object sender, KeyEventArgs e)
    {
        // Escape acts only while the cart overlay is visible. Handled stops the key from reaching
        // other handlers.
        if (e.Key != Key.Escape || CartOverlay.Visibility != Visibility.Visible)
            return;
        CloseCart();
        e.Handled = true;
    }

    private void CloseCart(bool restoreFocus = true)
    {
        // Does nothing during a submission, so the state that SubmitCartOffer relies on stays in
        // place.
        if (cartSubmitting || CartOverlay.Visibility != Visibility.Visible)
            return;
        cartQuantityLookup?.Cancel();
        cartQuantityLookup = null;
        CartOverlay.Visibility = Visibility.Collapsed;
        // Clearing the DataContext makes the preview-based guards in SubmitCartOffer and
        // RepairCartTraining return early.
        CartOfferPreview.ClearValue(FrameworkElement.DataContextProperty);
        CartNavigation.ClearValue(Button.TagProperty);
        if (activeNavigation is not null) activeNavigation.Tag = "Active";
        // Focus goes back to the element that opened the cart. If that element cannot take focus,
        // it goes to the active navigation item.
        if (restoreFocus && cartTrigger?.Focus() != true) activeNavigation?.Focus();
        cartTrigger = null;
    }

    internal void InitializeLicense(LicenseApiClient client)
    {
        licenseClient = client;
        // The per-user smart search folder is Users/<user id in "N" form, 32 hex digits with no
        // hyphens>, under the account directory.
        if (client.Current is SessionLease session)
            smartSearchStore = new SmartSearchStore(
                Path.Combine(AccountStore.DirectoryPath, "Users", session.User.Id.ToString("N")), AccountStore.DirectoryPath);
        // A local connection is tried first. The client-based connection is used only when that
        // returns null.
        continuousLearning = ContinuousSearchLearning.Connect(AccountStore.DirectoryPath)
            ?? ContinuousSearchLearning.Connect(AccountStore.DirectoryPath, client);
        // Only the owner role works on supplier drafts.
        SharedSupplierCatalog.UseDrafts = client.Current?.User.Role == "owner";
        UpdateSupplierManagement();
        RefreshSharedSuppliers();
        UpdateLicenseDisplay();
        // Treating initialisation as a fresh check keeps the first timer tick from validating
        // online right away.
        lastLicenseCheck = Stopwatch.GetTimestamp();
        // An expired local lease ends the session at once. Otherwise online validation runs at
        // most once per 20 seconds and never overlaps: 12 s after the last check the tick is
        // skipped, and 21 s after it validation runs.
        licenseTimer.Tick += async (_, _) =>
        {
            if (licenseEnded) return;
            if (!client.IsLeaseValid)
            {
                EndLicensedSession("Lisans doğrulamasının süresi doldu. Devam etmek için tekrar giriş yapın.");
                return;
            }
            if (licenseCheckPending || Stopwatch.GetElapsedTime(lastLicenseCheck) < TimeSpan.FromSeconds(20))
                return;
            await VerifyLicenseOnline();
        };
        licenseTimer.Start();
        // Every input event passes through CheckLicenseBeforeInput before it reaches any element.
        InputManager.Current.PreProcessInput += CheckLicenseBeforeInput;
        Closed += (_, _) =>
        {
            // InputManager.Current is application-wide, so the handler must be detached when the
            // window closes. The timer is stopped and the client disposed in the same step.
            InputManager.Current.PreProcessInput -= CheckLicenseBeforeInput;
            licenseTimer.Stop();
            client.Dispose();
        };
    }

    private void CheckLicenseBeforeInput(object sender, PreProcessInputEventArgs args)
    {
        // Input is cancelled when the lease is invalid and also when no client is set. Once the
        // session has ended, input passes through again.
        if (licenseEnded || licenseClient?.IsLeaseValid == true)
            return;
        args.Cancel();
        // The session is ended later through the dispatcher, outside the input pre-processing
        // call.
        Dispatcher.BeginInvoke(() => EndLicensedSession("Lisans doğrulamasının süresi doldu. Tekrar giriş yapın."));
    }

    private void UpdateLicenseDisplay()
    {
        var session = licenseClient?.Current;
        if (session is null)
            return;
        // Owners see no expiry. Other users see the company and the local expiry time in
        // dd.MM.yyyy HH:mm form.
        LicenseSummary.Text = session.User.Role == "owner"
            ? "Uygulama sahibi · Süre sınırı yok"
            : $"{session.License?.Company} · Bitiş: {session.License?.ExpiresAt.ToLocalTime():dd.MM.yyyy HH:mm}";
        ManageLicensesButton.Visibility = session.User.Role == "owner" || session.User.CompanyManager
            ? Visibility.Visible : Visibility.Collapsed;
        ManageLicensesButton.Content = session.User.Role == "owner"
            ? "Web yönetim paneli" : "Firma kullanıcıları";
    }

    private async Task<bool> VerifyLicenseOnline()
    {
        // Returns true only when validation succeeded and the session was not ended while it ran.
        if (licenseEnded || licenseClient is null)
            return false;
        // The timer reads this flag so that it never starts a second validation while one is
        // running.
        licenseCheckPending = true;
        try
        {
            await licenseClient.ValidateAsync(lifetime.Token);
            lastLicenseCheck = Stopwatch.GetTimestamp();
            UpdateLicenseDisplay();
            // Successful validation also triggers an update check when the last one is over 5
            // minutes old, and a supplier refresh when the last one is over a minute old and no
            // search, sign-in or cart add is busy.
            if (DateTimeOffset.UtcNow - lastUpdateCheck > TimeSpan.FromMinutes(5))
                _ = CheckForUpdateAsync();
            if (DateTimeOffset.UtcNow - lastSupplierSync > TimeSpan.FromMinutes(1) &&
                !searchPending && !batchSignInPending && !cartAddPending)
                RefreshSharedSuppliers();
            return !licenseEnded;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception error) when (IsLicenseError(error))
        {
            // Server-side licence errors show the server's own message. Transport, parsing and
            // crypto failures show a generic connection message.
            EndLicensedSession(error is LicenseApiException
                ? error.Message
                : "Lisans sunucusuyla bağlantı kesildi. Bağlantınızı kontrol edip tekrar giriş yapın.");
            return false;
        }
        finally
        {
            licenseCheckPending = false;
        }
    }

    private static bool IsLicenseError(Exception error) =>
        error is LicenseApiException or HttpRequestException or OperationCanceledException
        or ObjectDisposedException or IOException or JsonException or CryptographicException;

    private void EndLicensedSession(string message)
    {
        // Runs before the licenseEnded check, so adapters are cleared on every call, repeated
        // calls included.
        AdapterRuntime.Clear();
        if (licenseEnded) return;
        // Set first so that repeated calls, such as one from CheckLicenseBeforeInput, return
        // immediately.
        licenseEnded = true;
        licenseTimer.Stop();
        lifetime.Cancel();
        exiting = true;
        IsEnabled = false;
        foreach (var window in Application.Current.Windows.Cast<Window>().ToArray())
            if (window != this)
            {
                window.IsEnabled = false;
                window.Hide();
            }
        // Explicit shutdown mode keeps the application alive after this window closes, so the
        // LicenseSessionEnded handler can continue.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Close();
        // Deferred so that subscribers run after Close has finished.
        Dispatcher.BeginInvoke(() => LicenseSessionEnded?.Invoke(message));
    }

    private void ManageLicenses(object sender, RoutedEventArgs e)
    {
        var session = licenseClient?.Current;
        // A session whose lease is no longer valid opens nothing.
        if (session is null || !licenseClient!.IsLeaseValid) return;
        // The owner gets the web admin panel in the default browser. A company manager gets the
        // modal users dialog.
        if (session.User.Role == "owner")
            Process.Start(new ProcessStartInfo(licenseClient.AdminPanelUri.AbsoluteUri) { UseShellExecute = true });
        else if (session.User.CompanyManager)
            new CompanyUsersWindow(licenseClient) { Owner = this }.ShowDialog();
    }

    private async void SignOutApplication(object sender, RoutedEventArgs e)
    {
        // Logout failures are ignored, so the local session always ends afterwards.
        try
        {
            if (licenseClient is not null)
                await licenseClient.LogoutAsync(lifetime.Token);
        }
        catch (Exception error) when (IsLicenseError(error)) { }
        EndLicensedSession("Oturumunuz kapatıldı.");
    }

    private static string SearchEngineSettingsPath =>
        Path.Combine(AccountStore.DirectoryPath, "search-engine.txt");

    private void InitializeOnlineSearch()
    {
        initializingOnlineSearch = true;
        try
        {
            // A stored value is used only if it is in OnlineSearchEngines. Otherwise the current
            // engine stays.
            if (File.Exists(SearchEngineSettingsPath))
            {
                var engine = File.ReadAllText(SearchEngineSettingsPath).Trim();
                if (OnlineSearchEngines.Contains(engine))
                    onlineSearchEngine = engine;
            }
        }
        catch (Exception error) when (IsStorageError(error))
        {
            AppMessageBox.Show(this, "Arama motoru ayarı okunamadı. Bu oturumda Google kullanılacak.", "Arama motoru",
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
        // initializingOnlineSearch is still true here, so the SelectionChanged raised by these
        // assignments is ignored.
        DefaultSearchEngine.ItemsSource = OnlineSearchEngines;
        DefaultSearchEngine.SelectedItem = onlineSearchEngine;
        initializingOnlineSearch = false;
    }

    private void ChangeDefaultSearchEngine(object sender, SelectionChangedEventArgs e)
    {
        if (initializingOnlineSearch || DefaultSearchEngine.SelectedItem is not string engine || engine == onlineSearchEngine)
            return;
        // Writing to a temporary file and moving it over the settings file with overwrite replaces
        // the whole file in one step.
        var temporaryFile = SearchEngineSettingsPath + ".tmp";
        try
        {
            Directory.CreateDirectory(AccountStore.DirectoryPath);
            File.WriteAllText(temporaryFile, engine);
            File.Move(temporaryFile, SearchEngineSettingsPath, true);
            onlineSearchEngine = engine;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            // Reverting raises SelectionChanged again, but it returns early because the selected
            // engine equals onlineSearchEngine.
            DefaultSearchEngine.SelectedItem = onlineSearchEngine;
            AppMessageBox.Show(this, "Arama motoru ayarı kaydedilemedi. Önceki seçiminiz korunuyor.", "Arama motoru",
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
    }

    private void SearchProductOnline(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PartOffer offer })
            return;
        try
        {
            // Disposing releases only the Process handle. A null return from Process.Start is
            // allowed by `using`.
            using var _ = Process.Start(new ProcessStartInfo(
                BuildOnlineSearchAddress(onlineSearchEngine, offer).AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            AppMessageBox.Show(ResultDialogOwner, "İnternet araması açılamadı. Varsayılan tarayıcınızı kontrol edin.",
                "İnternette ara", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
    }

    private void ReleaseResultPages()
    {
        // The result generation is advanced before the cached pages are disposed and the photo
        // cache is emptied.
        resultGeneration++;
        foreach (var page in resultPages.Values)
            page.Dispose();
        resultPages.Clear();
        productPhotos.Clear();
    }

    /// <summary>
    /// The match label is chosen in this order: an approved product query, then an explicit reason,
    /// then a pending stock suggestion, then the assessment's match level.
    /// </summary>
    private PartOffer PresentOffer(PartOffer offer, string supplierLabel, SupplierAccount account,
        AssessedOffer assessment = null, StockSuggestionKey suggestion = null, bool shareSuggestionReport = false,
        string approvedProductQuery = null, ProductIdentity matchedProduct = null,
        bool suggestionMatchesSearch = false, bool? suggestionHighConfidence = null,
        string matchReason = null, string suggestionReason = null)
    {
        // With a price basis and a price, the price is formatted in tr-TR style with ₺ for TRY and
        // the currency code otherwise: 1234.5 TRY becomes "1.234,50 ₺".
        var portalPrice = assessment?.PriceBasis is var basis && basis is not null && offer.Price is { } basisPrice
            ? $"{basisPrice.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))} {(basis.Currency == "TRY" ? "₺" : basis.Currency)}"
            : offer.PortalPrice;
        // The supplier discount is looked up by the account's supplier key and applied to the raw
        // offer.
        var presentedOffer = OfferPricing.ApplySupplierDiscount(offer,
            supplierDiscounts.GetValueOrDefault(SupplierRuleFiles.SupplierKey(account)));
        // G29 prints the basis quantity without trailing decimal zeros, so a quantity of 1.500
        // shows as 1.5.
        var priceBasis = assessment?.PriceBasis is { } priceBasisValue
            ? $"{priceBasisValue.Quantity:G29} {priceBasisValue.Unit} · KDV {(priceBasisValue.IncludesVat ? "dahil" : "hariç")} · {priceBasisValue.Currency}"
            : null;
        var discountDetails = presentedOffer.OriginalPriceLabel is { } originalPrice
            ? $"Portal fiyatı: {originalPrice} · {presentedOffer.SupplierDiscountLabel}"
            : null;
        // When a discount applies, the discounted offer's portal price is kept and the label holds
        // the basis line and the discount line separated by a newline.
        var row = presentedOffer with
        {
            Supplier = supplierLabel,
            PortalPrice = discountDetails is null ? portalPrice : presentedOffer.PortalPrice,
            Photo = offer.Photo ?? productPhotos.GetValue(offer, row =>
                new ProductPhoto(null, row.RequestProduct is null ? row.ProductImageAddress : null)),
            PriceBasisLabel = priceBasis is null ? discountDetails :
                discountDetails is null ? priceBasis : $"{priceBasis}\n{discountDetails}",
            StockSuggestion = suggestion,
            StockSuggestionMatchesSearch = suggestionMatchesSearch,
            StockSuggestionHighConfidence = suggestionHighConfidence,
            StockSuggestionReason = suggestionReason,
            ApprovedProductQuery = approvedProductQuery,
            MatchedProduct = matchedProduct,
            ShareStockSuggestionReport = shareSuggestionReport,
            MatchLabel = approvedProductQuery is not null
                ? "Onaylı ürün eşleşmesi" : matchReason ?? (suggestion is not null ? "Eşleştirme onayı bekleniyor" :
                assessment?.Match switch
                {
                    ProductMatch.Verified => "Doğrulanmış eşleşme",
                    ProductMatch.Possible => "Olası eşleşme",
                    ProductMatch.Unverified => "Ürün eşleşmesi doğrulanamadı",
                    _ => null
                })
        };
        // Records which account each presented row came from.
        offerAccounts.Add(row, account);
        return row;
    }

    private void ShowOffers(PartOffer[] offers, PartOffer[] priceMatches = null, string searchedReference = null)
    {
        // Recommendations are computed over priceMatches when they are given, and over the shown
        // offers otherwise.
        var recommendations = OfferPricing.LocalRecommendations(priceMatches ?? offers, searchedReference);
        // Rows are ordered with real offers before stock suggestions, available offers first,
        // priced before unpriced, cheaper first, then recommended first. For two available offers
        // at 100 and 80, the one at 80 leads, and an unpriced available offer follows both.
        var rows = offers
            .Select(offer => (offer, price: OfferPricing.LocalPrice(offer)))
            .OrderBy(item => item.offer.IsStockSuggestion)
            .ThenByDescending(item => item.offer.Availability == StockAvailability.Available)
            .ThenBy(item => item.price is null)
            .ThenBy(item => item.price)
            .ThenByDescending(item => recommendations.ContainsKey(item.offer))
            .Select(item => item.offer)
            .ToArray();
        SetResultRows(rows, recommendations, canSortPrice: true);
    }

    private void SetResultRows(PartOffer[] rows,
        IReadOnlyDictionary<PartOffer, PriceRecommendation> recommendations, bool canSortPrice)
    {
        // The unfiltered rows and the recommendations are kept so that ApplyResultFilters can
        // rebuild the visible list whenever a filter changes.
        unfilteredResultRows = rows;
        resultRecommendations = recommendations;
        resultCanSortPrice = canSortPrice;
        RefreshSearchBrands(searchOffers.Concat(rows));
        ApplyResultFilters();
    }

    private void ResetSearchResults()
    {
        // Cached portal pages are disposed before the search state is cleared.
        ReleaseResultPages();
        searchOffers = [];
        matchingOffers = [];
        verifiedRecommendations = null;
        showingAlternatives = false;
        priceSearchReference = null;
        matchDescription = "";
        SearchBrandQuery.Text = "";
        RefreshSearchBrands([]);
        AlternativesButton.Visibility = Visibility.Collapsed;
        SearchMatchStatus.Visibility = Visibility.Collapsed;
        SearchDetailsButton.Visibility = Visibility.Collapsed;
        SearchTrainingActions.ItemsSource = null;
        SetBrandRouteStatus(null, null);
        refreshStockSearch = null;
        resumeStockSearch = null;
        BulkApproveStockSuggestions.Visibility = Visibility.Collapsed;
        UndoStockRejection.Visibility = Visibility.Collapsed;
        SetStockCodeReports([]);
    }
}
