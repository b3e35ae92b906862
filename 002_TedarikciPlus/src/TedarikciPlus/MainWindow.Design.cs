/*
 * Code-behind for the main window's navigation, theme switching, recent-search menu, clipboard
 * copying and the cart drawer. Page switches and the cart preview share the cart flags
 * (cartSubmitting, cartWindowBusy and restoringCartAccounts), so no navigation or new preview
 * starts while a cart submission runs. Opening a cart preview first checks the offer with
 * CartOfferIssue. If the offer's portal result page is still available, it then reads the portal's
 * sale-quantity rule asynchronously. A lookup's result is applied only while cartQuantityLookup
 * still refers to that lookup's token source, so a preview opened later makes earlier lookups
 * stale. The quantity rule and the price recommendation together drive the savings message shown
 * under the quantity box.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Markup;
using System.Windows.Threading;
using TedarikciPlus.Licensing;
using TedarikciPlus.Security;
using System.Globalization;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Xml.Linq;
using Npgsql;

namespace TedarikciPlus;

public partial class MainWindow : Window
{
    const string AccountSaveError = "Değişiklik kaydedilemedi. Yerel hesap dosyasına erişimi kontrol edin.";
    bool cartWindowBusy;
    Button activeNavigation;
    FrameworkElement cartTrigger;
    bool cartSubmitting;
    int cartViewVersion;
    /// <summary>
    /// Token source of the sale-quantity lookup in flight; a finishing lookup compares its own
    /// source against this field to know whether it is still current.
    /// </summary>
    CancellationTokenSource cartQuantityLookup;
    /// <summary>
    /// Sale-quantity rule for the previewed offer; null lets the savings preview accept any
    /// positive quantity.
    /// </summary>
    PortalSaleQuantity cartSaleQuantity;
    bool isDarkMode;
    bool licenseCheckPending;
    bool licenseEnded;
    /// <summary>
    /// Milliseconds since system start, taken when the window is constructed.
    /// </summary>
    long lastLicenseCheck = Environment.TickCount64;
    bool initializingOnlineSearch;
    int resultGeneration;
    Dictionary<PartOffer, PriceRecommendation> verifiedRecommendations = [];
    bool showingAlternatives;
    string priceSearchReference;
    bool imagePreviewOpening;
    bool refreshingSearchBrands;
    IReadOnlyDictionary<PartOffer, PriceRecommendation> resultRecommendations;
    bool resultCanSortPrice;
    bool supplierSyncPending;
    DateTimeOffset lastSupplierSync;
    bool showSessionSummary;
    Action refreshStockSearch;
    Func<Guid, Task> resumeStockSearch;
    StockSuggestionKey lastStockRejection;
    bool updatePending;
    /// <summary>
    /// True while a cart submission, an account restore for the cart or a busy cart window is
    /// running; the recent-search menu checks it before starting a search.
    /// </summary>
    bool cartAddPending => cartSubmitting || restoringCartAccounts.Count > 0 || cartWindowBusy;
    /// <summary>
    /// Builds the cart window lazily and reuses it while open; its Closed handler clears the field
    /// so the next call builds a new one.
    /// </summary>
    void ShowCartInformation()
    {
        if (lifetime.IsCancellationRequested)
            return;
        if (cartWindow is null)
        {
            // The source gets delegates rather than values, so accounts, portal sessions and the
            // idle check are read live each time the cart window calls them; a session is returned
            // only for a portal that reports IsReady.
            var source = new SupplierCartSource(
                () => accounts.ToArray(),
                account => portals.TryGetValue(account.Id, out var portal) && portal.IsReady
                    ? portal.Session : null,
                OpenSupplierPortal,
                () => !searchPending && !batchSignInPending && !cartSubmitting
                      && restoringCartAccounts.Count == 0 && activeCaptureAccounts.Count == 0
                      && !lifetime.IsCancellationRequested,
                VerifyLicenseOnline,
                busy =>
                {
                    // Sets the flag before refreshing the buttons so that cartAddPending reflects
                    // the new state.
                    cartWindowBusy = busy;
                    UpdateAccountButtons();
                });
            cartWindow = new(this, source, lifetime.Token);
            cartWindow.Closed += (_, _) => cartWindow = null;
        }
        cartWindow.Show();
        // Activate alone does not bring back a minimized window, so its normal state is restored
        // first.
        if (cartWindow.WindowState == WindowState.Minimized)
            cartWindow.WindowState = WindowState.Normal;
        cartWindow.Activate();
    }
    void InitializeDesign()
    {
        // Acts as a one-shot timer: the first tick hides the copy message and stops the timer.
        copyFeedbackTimer.Tick += (_, _) =>
        {
            CopyFeedback.Visibility = Visibility.Collapsed;
            copyFeedbackTimer.Stop();
        };
        Closed += (_, _) => copyFeedbackTimer.Stop();
    }
    void SetPage(FrameworkElement page, Button navigation)
    {
        // Navigation is blocked while a cart submission runs so the drawer cannot be closed
        // mid-submit.
        if (cartSubmitting)
            return;
        CloseCart(restoreFocus: false);
        // At most one of the four pages is shown; a page that is not one of them would leave all
        // four collapsed.
        SearchPage.Visibility = ReferenceEquals(SearchPage, page) ? Visibility.Visible : Visibility.Collapsed;
        AccountsPage.Visibility = ReferenceEquals(AccountsPage, page) ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = ReferenceEquals(SettingsPage, page) ? Visibility.Visible : Visibility.Collapsed;
        ContactPage.Visibility = ReferenceEquals(ContactPage, page) ? Visibility.Visible : Visibility.Collapsed;
        // The "Active" tag marks the highlighted navigation button, so the previous button's tag
        // is cleared first.
        activeNavigation?.ClearValue(TagProperty);
        activeNavigation = navigation;
        navigation.Tag = "Active";
        Animate(page);
    }

    void ShowSettings(object sender, RoutedEventArgs e) => SetPage(SettingsPage, SettingsNavigation);

    void ShowContact(object sender, RoutedEventArgs e) => SetPage(ContactPage, ContactNavigation);
    /// <summary>
    /// Keeps a most-recent-first list of at most 10 searches, compared case-insensitively under the
    /// current culture. For example, searching "ABC" when "abc" sits at index 3 removes "abc" and
    /// inserts "ABC" at index 0. An eleventh entry pushes the oldest, at index 10, out.
    /// </summary>
    void RememberSearch(string reference)
    {
        var existing = recentSearches.FirstOrDefault(value =>
            StringComparer.CurrentCultureIgnoreCase.Equals(value, reference));
        if (existing is not null)
            recentSearches.Remove(existing);
        recentSearches.Insert(0, reference);
        if (recentSearches.Count > 10)
            recentSearches.RemoveAt(10);
    }
    void OpenSearchHistory(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each opening, so it always shows the current history.
        var menu = new ContextMenu
        {
            PlacementTarget = SearchHistoryButton,
            Placement = PlacementMode.Bottom,
            MinWidth = 180
        };
        // Resource references, not fixed brushes, so that a theme switch also recolors the menu.
        menu.SetResourceReference(Control.BackgroundProperty, "Surface");
        menu.SetResourceReference(Control.ForegroundProperty, "Ink");
        if (recentSearches.Count == 0)
            menu.Items.Add(new MenuItem
            {
                Header = "Henüz arama yapılmadı",
                IsEnabled = false
            });
        foreach (var reference in recentSearches)
        {
            var item = new MenuItem
            {
                Header = new TextBlock
                {
                    Text = reference,
                    MaxWidth = 340,
                    TextTrimming = TextTrimming.CharacterEllipsis
                },
                ToolTip = reference
            };
            // Each handler captures its own loop reference. Clicks are ignored while a search, a
            // sign-in or a cart operation is running.
            item.Click += async (_, _) =>
            {
                if (searchPending || batchSignInPending || cartAddPending)
                    return;
                ReferenceInput.Text = reference;
                ReferenceInput.Focus();
                await RunSupplierSearchAsync();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }
    void ShowContactPreview(object sender, RoutedEventArgs e)
    {
        var subject = ContactSubject.Text.Trim();
        var message = ContactMessage.Text.Trim();
        // Both fields must be non-empty after trimming before a preview is built.
        ContactPreview.Text = subject.Length == 0 || message.Length == 0
            ? "Konu ve mesaj alanlarını doldurun."
            : $"Mesaj önizlemesi{Environment.NewLine}{subject}{Environment.NewLine}{message}";
        ContactPreview.Visibility = Visibility.Visible;
    }
    void ToggleAppearance(object sender, RoutedEventArgs e)
    {
        // When switching to dark, each current resource is saved in lightResources before it is
        // overwritten with a frozen brush parsed from DarkPalette. When switching back, the saved
        // values are restored and the store is cleared, so it only holds entries while dark mode
        // is on.
        isDarkMode = !isDarkMode;
        if (isDarkMode)
            foreach (var (key, value) in DarkPalette)
            {
                lightResources[key] = Resources[key];
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
                brush.Freeze();
                Resources[key] = brush;
            }
        else
        {
            foreach (var resource in lightResources)
                Resources[resource.Key] = resource.Value;
            lightResources.Clear();
        }
        BrandLogo.Source = isDarkMode ? BrandArtwork.WhiteLogo : BrandArtwork.ColorLogo;
        var label = isDarkMode ? "Açık moda geç" : "Karanlık moda geç";
        ThemeGlyph.Text = isDarkMode ? "\uE706" : "\uE708";
        ThemeLabel.Text = isDarkMode ? "Açık mod" : "Karanlık mod";
        SettingsThemeStatus.Text = isDarkMode ? "Siyah mod" : "Açık mod";
        SettingsThemeButton.Content = label;
        ThemeToggleButton.ToolTip = label;
        AutomationProperties.SetName(ThemeToggleButton, label);
    }
    void UpdateSearchHero(bool compact)
    {
        SearchHeadline.FontSize = compact ? 23 : 28;
        SearchHeadline.Margin = compact ? new Thickness(0, 0, 0, 8) : new Thickness();
        SearchSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        SearchHero.Padding = compact ? new Thickness(20, 10, 20, 12) : new Thickness(24, 20, 24, 20);
    }
    void CopyOemCode(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PartOffer offer })
            CopyCode(offer.OemReference);
    }
    void CopyStockCode(object sender, RoutedEventArgs e)
    {
        // Only offers flagged as having a copyable stock code copy their Reference.
        if (sender is FrameworkElement { DataContext: PartOffer { HasCopyableStockCode: true } offer })
            CopyCode(offer.Reference);
    }
    void CopyProductName(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PartOffer offer })
            CopyCode(offer.Description);
    }
    /// <summary>
    /// Blank text is ignored. A clipboard failure raises ExternalException and is shown as an error
    /// message instead of being thrown.
    /// </summary>
    void CopyCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return;
        try
        {
            Clipboard.SetText(code);
            CopyFeedback.Text = "Kopyalandı";
            CopyFeedback.SetResourceReference(TextBlock.ForegroundProperty, "SuccessInk");
        }
        catch (ExternalException)
        {
            CopyFeedback.Text = "Metin kopyalanamadı.";
            CopyFeedback.SetResourceReference(TextBlock.ForegroundProperty, "ErrorInk");
        }
        CopyFeedback.Visibility = Visibility.Visible;
        // Restarting the timer gives every copy the full display interval, even if an earlier
        // message is still showing.
        copyFeedbackTimer.Stop();
        copyFeedbackTimer.Start();
    }
    void ShowEmptyCartPreview(object sender, RoutedEventArgs e) => ShowCartInformation();
    void ShowOfferCartPreview(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PartOffer offer } trigger)
            OpenCartPreview(offer, trigger);
    }
    /// <summary>
    /// Runs as an async void handler. Everything up to the portal lookup runs synchronously, so the
    /// drawer appears before any network work starts.
    /// </summary>
    async void OpenCartPreview(PartOffer offer, FrameworkElement trigger)
    {
        if (cartSubmitting)
            return;
        // Cancels the previous lookup and clears the field so that lookup's finally block no
        // longer touches the submit button.
        cartQuantityLookup?.Cancel();
        cartQuantityLookup = null;
        cartTrigger = trigger;
        cartViewVersion++;
        CartOfferPreview.DataContext = offer;
        // A null offer shows the empty-cart panel instead of an offer.
        CartOfferPreview.Visibility = offer is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyCartPreview.Visibility = offer is null ? Visibility.Visible : Visibility.Collapsed;
        activeNavigation?.ClearValue(TagProperty);
        CartNavigation.Tag = "Active";
        CartOverlay.Visibility = Visibility.Visible;
        var transform = new TranslateTransform();
        CartDrawer.RenderTransform = transform;
        // Slides the drawer in from its own width to 0 over 220 ms, only when system animations
        // are enabled. FillBehavior.Stop returns X to its base value of 0 afterwards.
        if (SystemParameters.ClientAreaAnimation)
            transform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(CartDrawer.Width, 0, TimeSpan.FromMilliseconds(220))
                {
                    FillBehavior = FillBehavior.Stop,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                });
        SetCartSaleQuantity(offer?.SaleQuantity);
        SupplierAccount account = null;
        PortalCartProfile profile = null;
        // A null issue means the offer can go to the cart; account and profile are filled only as
        // far as the checks got.
        var issue = offer is null ? null : CartOfferIssue(offer, out account, out profile);
        CartSubmitStatus.Text = issue ?? "";
        ShowCartTraining(null);
        CartQuantityInput.IsEnabled = SubmitCartButton.IsEnabled = offer is not null && issue is null;
        if (CartQuantityInput.IsEnabled)
        {
            CartQuantityInput.Focus();
            CartQuantityInput.SelectAll();
        }
        else
            CloseCartButton.Focus();
        // A live rule lookup runs only for a valid offer whose cart profile has Rows. Either the
        // offer has no known rule or RequestPortal supports the account's portal. A result page
        // must still be stored for the account, no search or sign-in may be running, and the
        // account's portal window must not be visible.
        if (offer is not null && issue is null && profile?.Rows is not null
                              && (offer.SaleQuantity is null || RequestPortal.Supports(account?.PortalUrl))
                              && account is not null
                              && resultPages.TryGetValue(account.Id, out var resultPage)
                              && !searchPending && !batchSignInPending
                              && (!portals.TryGetValue(account.Id, out var closedPortal) || !closedPortal.IsVisible))
        {
            // Linked to the window lifetime, so closing the window also cancels the lookup.
            var lookup = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                cartQuantityLookup = lookup;
                // Submitting is disabled until the portal rule is known.
                SubmitCartButton.IsEnabled = false;
                try
                {
                    var rule = await B2bPortalSearch.ReadSaleQuantityAsync(account, offer,
                        profile, resultPage, lookup.Token);
                    // A stale result is dropped. The default quantity is prefilled only while the
                    // input still reads "1", so a quantity the user typed is kept.
                    if (ReferenceEquals(cartQuantityLookup, lookup) && rule is not null)
                        SetCartSaleQuantity(rule, prefill: CartQuantityInput.Text == "1");
                }
                finally
                {
                    // Only the current lookup re-enables submitting, and not once shutdown has
                    // begun.
                    if (ReferenceEquals(cartQuantityLookup, lookup))
                    {
                        cartQuantityLookup = null;
                        SubmitCartButton.IsEnabled = !lifetime.IsCancellationRequested;
                    }
                }
            }
            finally { lookup.Dispose(); }
        }
    }
    /// <summary>
    /// Without a rule or a rule default, the quantity box is prefilled with 1; the savings preview
    /// is recalculated in every case.
    /// </summary>
    void SetCartSaleQuantity(PortalSaleQuantity rule, bool prefill = true)
    {
        cartSaleQuantity = rule;
        CartSaleQuantityStatus.Text = rule?.Message ?? "";
        CartSaleQuantityStatus.Visibility = rule is null ? Visibility.Collapsed : Visibility.Visible;
        if (prefill)
            CartQuantityInput.Text = (rule?.Default
                                      ?? 1).ToString(CultureInfo.InvariantCulture);
        UpdateCartSavingsPreview();
    }
    /// <summary>
    /// The result list's Tag holds the recommendation map of the current results; any other Tag
    /// yields no recommendation.
    /// </summary>
    PriceRecommendation CartRecommendation(PartOffer offer)
        => Results.Tag is IReadOnlyDictionary<PartOffer, PriceRecommendation> recommendations
           && recommendations.TryGetValue(offer, out var recommendation)
            ? recommendation : null;
    void CartQuantityChanged(object sender, TextChangedEventArgs e)
        => UpdateCartSavingsPreview();
    void UpdateCartSavingsPreview()
    {
        // Guards calls that arrive before the savings status element exists.
        if (CartSavingsStatus is null)
            return;
        // NumberStyles.None accepts digits only: "12" parses to 12, while "-3", "+3" and "1,5"
        // fail and hide the message. A positive quantity must also satisfy the sale rule, if there
        // is one. A null SavingsMessage falls back to NoSavingsMessage.
        var message = CartOfferPreview.DataContext is PartOffer offer
                      && CartRecommendation(offer) is { } recommendation
                      && int.TryParse(CartQuantityInput.Text.Trim(), NumberStyles.None,
                          CultureInfo.InvariantCulture, out var quantity) && quantity > 0
                      && (cartSaleQuantity?.Accepts(quantity)
                          ?? true)
                ? recommendation.SavingsMessage(quantity) ?? recommendation.NoSavingsMessage(quantity)
                : null;
        SetCartSavingsStatus(message);
    }
    void SetCartSavingsStatus(string message)
    {
        CartSavingsStatus.Text = message ?? "";
        CartSavingsStatus.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Returns the first reason the offer cannot go to the cart as a user message, or null when it
    /// can. The profile is looked up before the result-page check, so it can be set even when an
    /// issue is returned.
    /// </summary>
    string CartOfferIssue(PartOffer offer, out SupplierAccount account,
                          out PortalCartProfile profile)
    {
        account = null;
        profile = null;
        if (offer.IsStockSuggestion)
            return "Olası kod eşleşmesini portaldaki stok koduyla arayarak doğrulayın.";
        if (!offer.HasCopyableStockCode)
            return "Bu teklifin doğrulanmış bir toptancı stok kodu yok.";
        if (!offerAccounts.TryGetValue(offer, out var source))
            return "Teklifin toptancı hesabı bulunamadı.";
        // The account must match on id, sign-in revision and portal URL. An account that signed in
        // again or moved to another portal makes earlier offers invalid.
        account = accounts.Find(item => item.Id == source.Id
                                        && item.SignInRevision == source.SignInRevision
                                        && item.PortalUrl == source.PortalUrl);
        if (account is null)
            return "Toptancı hesabı değişti. Ürünü yeniden arayın.";
        if (restoringCartAccounts.Contains(account.Id))
            return "Bu toptancının arama sonuçları hazırlanıyor. Hazır olduğunda sepeti yeniden açın.";
        profile = PortalCartProfiles.Local.Find(account);
        if (!resultPages.ContainsKey(account.Id))
            return "İlk aramanın portal sonuç sayfası artık açık değil.";
        return null;
    }
}
