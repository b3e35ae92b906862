using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using WpfGrid = System.Windows.Controls.Grid;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfPanel = System.Windows.Controls.Panel;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfVisibility = System.Windows.Visibility;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Window = System.Windows.Window;

namespace TedarikciPlus;

public partial class MainWindow : Window
{
    /// <summary>
    /// Orders verified offers first, then possible, then unverified. Within each product and price
    /// basis group, recommended offers come first, then available ones, then the cheapest. Groups
    /// without a price basis sort by null, which keeps their order.
    /// </summary>
    private void ShowSmartSearchResults(IReadOnlyList<AssessedOffer> offers)
    {
        AssessedOffer[] verified = offers.Where(row => row.Match == ProductMatch.Verified).ToArray();
        PartOffer[] possible = offers.Where(row => row.Match == ProductMatch.Possible)
            .Select(row => row.Offer).ToArray();
        PartOffer[] unverified = offers.Where(row => row.Match == ProductMatch.Unverified)
            .Select(row => row.Offer).ToArray();
        // ApplySearchView takes the smart-result path whenever this is non-null.
        verifiedRecommendations = SmartSearchEngine.Recommendations(verified);
        var recommended = verified
            .GroupBy(row => (OfferPricing.ComparableProduct(row.Product), row.PriceBasis))
            .SelectMany(group => group.OrderByDescending(row => verifiedRecommendations.ContainsKey(row.Offer))
                .ThenByDescending(row => row.Offer.Availability == StockAvailability.Available)
                .ThenBy(row => group.Key.PriceBasis == null ? (decimal?)null : row.Offer.Price))
            .Select(row => row.Offer);
        searchOffers = [.. recommended, .. possible, .. unverified];
        // The verified prefix plus any later offer with a stock suggestion. For example, 3
        // verified, 2 possible and 4 unverified give the first 3 plus the suggested ones among the
        // remaining 6.
        matchingOffers = verified.Length == 0 ? searchOffers :
            [.. searchOffers[..verified.Length],
                .. searchOffers.Skip(verified.Length).Where(offer => offer.HasStockSuggestion)];
        matchDescription = $"Akıllı arama · {verified.Length} doğrulanmış · " +
            $"{possible.Length} olası · {unverified.Length} doğrulanamayan";
        ApplySearchView();
    }
    private void ShowSearchResults(PartOffer[] offers, string reference, OfferSearchMode mode = OfferSearchMode.Automatic,
        Func<PartOffer, bool>? verifiedPart = null)
    {
        searchOffers = offers;
        // Stock suggestions are kept out of exact matching. A price reference is kept only for
        // part-code matches.
        var (exactOffers, matchedMode) = OfferMatching.Find(
            [.. offers.Where(offer => !offer.IsStockSuggestion)], reference, mode, verifiedPart);
        priceSearchReference = matchedMode == OfferSearchMode.PartCode ? reference : null;
        // A product-name query with no digits and no exact match shows every offer as is.
        if (mode == OfferSearchMode.Product && exactOffers.Length == 0 &&
            !reference.Any(char.IsDigit))
        {
            matchingOffers = offers;
            matchDescription = "Ürün adı aramasının sonuçları";
            ApplySearchView();
            return;
        }
        matchingOffers = exactOffers;
        bool isOem = matchedMode == OfferSearchMode.Oem;
        matchDescription = matchingOffers.Length > 0
            ? (isOem ? "OEM eşleşmeleri" : "Parça kodu eşleşmeleri")
            : reference + " için tam " + (isOem ? "OEM" : "parça kodu") + " eşleşmesi bulunamadı.";
        if (matchingOffers.Length == 0)
        {
            // With no exact match, falls back to offers without an available code, plus stock
            // suggestions.
            matchingOffers =
            [
                .. offers.Where(offer => offer.CodeState != StockCodeState.Available || offer.IsStockSuggestion)
            ];
        }
        else if (!isOem)
        {
            // Part-code matches get stock suggestions appended; OEM matches do not.
            matchingOffers = [.. matchingOffers,
                .. offers.Where(offer => offer.IsStockSuggestion)];
        }
        ApplySearchView();
    }

    private void ToggleAlternatives(object sender, RoutedEventArgs e)
    {
        showingAlternatives = !showingAlternatives;
        ApplySearchView();
    }

    private void ApplySearchView()
    {
        // Rejected stock suggestions are hidden from both the list and the counts.
        PartOffer[] displayedOffers = (showingAlternatives ? searchOffers : matchingOffers)
            .Where(offer => offer.StockSuggestion is not { } key ||
                !rejectedStockSuggestions.Contains(key)).ToArray();
        if (verifiedRecommendations is null)
            ShowOffers(displayedOffers, matchingOffers, priceSearchReference);
        else
            SetResultRows(displayedOffers, verifiedRecommendations, false);
        // Visible offers minus visible matches. For example, 12 visible and 4 matching give 8.
        int alternativeCount = searchOffers.Count(offer => offer.StockSuggestion is not { } key ||
                !rejectedStockSuggestions.Contains(key)) -
            matchingOffers.Count(offer => offer.StockSuggestion is not { } key ||
                !rejectedStockSuggestions.Contains(key));
        AlternativesButton.Visibility = alternativeCount > 0 ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        AlternativesButton.Content = verifiedRecommendations == null
            ? showingAlternatives ? "İlk görünüme dön" :
                searchOffers.Any(offer => offer.IsStockSuggestion) ?
                $"Olası eşleşmeler ve diğer sonuçlar · {alternativeCount}" :
                $"Diğer sonuçları göster · {alternativeCount}"
            : showingAlternatives ? "Doğrulanmışları göster" :
                $"Diğer sonuçları göster · {alternativeCount}";
        SearchMatchStatus.Visibility = searchOffers.Length > 0 ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        SearchMatchStatus.Text = showingAlternatives && verifiedRecommendations == null
            ? "Tüm sonuçlar" : matchDescription;
        UpdateBulkApprovalButton();
    }

    private void SetSearchStatus(string text, bool details = false)
    {
        SearchStatus.Text = text;
        SearchDetailsButton.Content = "Sonuçlar";
        SearchDetailsButton.Visibility = WpfVisibility.Visible;
        // The match line shows only when details are requested and there are offers.
        SearchMatchStatus.Visibility = details && searchOffers.Length > 0
            ? WpfVisibility.Visible : WpfVisibility.Collapsed;
    }

    private void ToggleSearchDetails(object sender, RoutedEventArgs e) => ShowResultsWindow();

    private void SetStockCodeReports(IEnumerable<(SupplierAccount Account,
        StockCodeReport Report)> reports)
    {
        // Materialized so the report and button always reflect the same set. An empty set hides
        // the button.
        stockCodeReports = reports.ToArray();
        StockCodeReportButton.Visibility = stockCodeReports.Length > 0
            ? WpfVisibility.Visible : WpfVisibility.Collapsed;
    }

    private void ShowStockCodeReport(object sender, RoutedEventArgs e)
    {
        string[] items = stockCodeReports.Select(item =>
        {
            StockCodeReport value = item.Report;
            return string.Join(Environment.NewLine, new[]
            {
                item.Account.Supplier + " (" + item.Account.PortalHost + ")",
                value.HasProductList
                    ? $"{value.Rows} ürün · {value.Missing} eksik · {value.Unreadable} okunamayan · {value.Unverified} doğrulanamayan · {value.Conflicting} çelişkili"
                    : "Ürün listesi okunamadı",
                value.UsesProfile ? "Yerel stok kodu profili" : "Varsayılan stok kodu alanları",
                "Yanıttaki liste yolları" + Environment.NewLine +
                    string.Join(Environment.NewLine, value.ArrayPaths),
                "Ürün satırındaki alan yolları" + Environment.NewLine +
                    string.Join(Environment.NewLine, value.FieldPaths)
            });
        }).ToArray();
        string text = string.Join(Environment.NewLine + Environment.NewLine, new[]
        {
            "Portalın ürün ekranıyla doğruladığınız alanı yerel profil dosyasında tanımlayabilirsiniz.",
            PortalStockCodes.ConfigPath
        }.Concat(items));
        Window dialog = new()
        {
            Owner = ResultDialogOwner, Title = "Stok kodu raporu", Width = 680, Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        DockPanel panel = new() { Margin = new Thickness(12) };
        Button open = new()
        {
            Content = "Profil dosyasını aç", Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        open.Click += (_, _) =>
        {
            try
            {
                string path = PortalStockCodes.ConfigPath;
                // The template is seeded with the search integration address of each reported
                // account whose portal URL parses.
                string[] pages = stockCodeReports
                    .Select(item => SupplierAccount.TryPortalUri(item.Account.PortalUrl, out Uri portal)
                        ? new B2bPortalAddress(portal).SearchIntegrationAddress : null)
                    .OfType<string>().ToArray();
                PortalStockCodes.CreateTemplate(path, pages);
                using Process? process = Process.Start(
                    new ProcessStartInfo("notepad.exe") { ArgumentList = { path } });
            }
            catch (Exception exception) when (exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is System.ComponentModel.Win32Exception)
            {
                AppMessageBox.Show(dialog, "Yerel profil dosyası açılamadı.", dialog.Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        DockPanel.SetDock(open, Dock.Bottom);
        panel.Children.Add(open);
        panel.Children.Add(new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    private void OpenImageAddress(Uri? address)
    {
        if (address is null) return;
        try
        {
            // UseShellExecute hands the URL to the default browser. Without it, Process.Start
            // would treat the URL as an executable.
            var information = new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true };
            using Process? started = Process.Start(information);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            AppMessageBox.Show(ResultDialogOwner, "Görsel tarayıcıda açılamadı.", "Ürün görseli",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenResultPortal(object sender, RoutedEventArgs e)
    {
        if (searchPending) return;
        SupplierAccount? origin = (sender as System.Windows.FrameworkElement)?.DataContext is PartOffer offer &&
            offerAccounts.TryGetValue(offer, out SupplierAccount? account) ? account : null;
        if (origin == null) return;
        // Looks the account up again by id, so the portal opened is the current one for that
        // supplier.
        SupplierAccount? current = accounts.Find(item => item.Id == origin.Id);
        if (current == null)
        {
            SetSearchStatus("Bu sonucun toptancı hesabı artık kayıtlı değil.", false);
            return;
        }
        OpenSupplierPortal(current);
    }

    private async Task LoadSelectedPhotoAsync(PartOffer offer, ProductPhoto photo,
        SupplierAccount account, CancellationToken token)
    {
        // The key includes sign-in revision, search profile, normalized code and brand, and
        // catalog revision. A change to any of these misses the cache.
        var cacheKey = new ProductPhotoCache.Key(account.Id, account.SignInRevision,
            PortalSearchProfiles.Key(account), SmartProductCode.Normalize(offer.Reference),
            SmartProductCode.Normalize(offer.Brand),
            SharedSupplierCatalog.Find(account)?.Revision ?? 0);
        if (photo.Image != null) return;
        // Only offers with a copyable stock code read or write the cache.
        if (offer.HasCopyableStockCode &&
            photoCache.Find(cacheKey) is { } cached)
        {
            photo.Set(cached.Image, cached.Address);
            return;
        }
        // Leaves the photo as is while a search or cart restore runs, when the portal has no
        // session, or when the URL does not parse.
        if (searchPending || restoringCartAccounts.Contains(account.Id) ||
            !portals.TryGetValue(account.Id, out SupplierPortal? portal) ||
            portal.Session is not { } browser ||
            !SupplierAccount.TryPortalUri(account.PortalUrl, out Uri portalUri))
            return;
        var address = new B2bPortalAddress(portalUri);
        // Request portals get only their live photo, with no fallback sources.
        if (RequestPortal.Supports(account) && offer.RequestProduct is not null)
        {
            BitmapSource? live = await RequestPortal.PhotoAsync(browser, account, offer, token);
            if (live != null)
            {
                photo.Set(live, null);
                photoCache.Save(cacheKey, live, null);
            }
            return;
        }
        // Each URI is downloaded at most once across the fallbacks below.
        var tried = new HashSet<Uri>();
        async Task<bool> TryAsync(string? value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? candidate) || !tried.Add(candidate))
                return false;
            BitmapSource? image = await ProductThumbnails.DownloadAsync(browser, address, candidate, token);
            if (image is null) return false;
            photo.Set(image, candidate);
            if (offer.HasCopyableStockCode) photoCache.Save(cacheKey, image, candidate);
            return true;
        }
        // Tried in order: the offer's own link, the photo's stored address, the result page entry
        // for the code, then trained capture.
        if (await TryAsync(offer.ProductImageLink)) return;
        if (await TryAsync(photo.Address?.AbsoluteUri)) return;
        if (!offer.HasCopyableStockCode ||
            !resultPages.TryGetValue(account.Id, out B2bPortalSearch.ResultPage? page)) return;
        string code = SmartProductCode.Normalize(offer.Reference);
        IReadOnlyDictionary<string, string?> resultImages =
            await ProductThumbnails.FindOnResultPageAsync(page, address,
                [code], token);
        if (await TryAsync(resultImages.GetValueOrDefault(code))) return;
        PortalPhotoProfile? training = PortalPhotoTraining.Find(account);
        // Trained capture runs only when images are explicitly expected and a control was trained.
        if (training?.NoImages == false && training.Control != null &&
            await PortalPhotoTraining.ReadPhotoAsync(browser, address, code, training.Route,
                training.Control, token, page.Stamp) is { } capture)
            await TryAsync(capture.Source);
    }

    private void OpenProductImage(object sender, RoutedEventArgs e)
    {
        // Blocks a second preview while one is open. The flag is cleared on close and again in
        // finally.
        if (imagePreviewOpening) return;
        if ((sender as System.Windows.FrameworkElement)?.DataContext is not PartOffer offer ||
            offer.Photo is not { } photo) return;
        imagePreviewOpening = true;
        // Disposed only after ShowDialog returns, so the load token outlives the dialog.
        using var load = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
        Window dialog = new()
        {
            Title = offer.Description, Owner = ResultDialogOwner, Width = 580, Height = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Resources = Resources
        };
        DockPanel panel = new() { Margin = new Thickness(16) };
        Button download = new()
        {
            Content = "JPG olarak indir", Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(10, 7, 10, 7), IsEnabled = photo.Image != null,
            Style = (Style)FindResource("Primary")
        };
        AutomationProperties.SetName(download, "Ürün görselini JPG olarak indir");
        download.Click += (_, _) =>
        {
            if (photo.Image is not { } image) return;
            var save = new WpfSaveFileDialog
            {
                Filter = "JPEG görseli|*.jpg|JPEG dosyası|*.jpeg", DefaultExt = "jpg",
                FileName = ProductPhotoExport.FileName(offer.Brand, offer.Reference)
            };
            if (save.ShowDialog(ResultDialogOwner) != true) return;
            ProductPhotoExport.SaveJpeg(image, save.FileName);
        };
        DockPanel.SetDock(download, Dock.Bottom);
        panel.Children.Add(download);
        Button original = new()
        {
            Content = "Orijinal görseli aç", Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            Style = (Style)FindResource("Action"), Visibility = photo.Address == null ? Visibility.Collapsed : Visibility.Visible
        };
        original.Click += (_, _) => OpenImageAddress(photo.Address);
        DockPanel.SetDock(original, Dock.Bottom);
        panel.Children.Add(original);
        if (!offerAccounts.TryGetValue(offer, out SupplierAccount? account)) account = null;
        Button portalLink = new()
        {
            Content = "Toptancı portalını aç", Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            Style = (Style)FindResource("Action"), Visibility = Visibility.Collapsed
        };
        portalLink.Click += (_, args) =>
            OpenResultPortal(new System.Windows.FrameworkElement { DataContext = offer }, args);
        DockPanel.SetDock(portalLink, Dock.Bottom);
        panel.Children.Add(portalLink);
        Image image = new() { Source = photo.Image, Stretch = Stretch.Uniform };
        TextBlock status = new()
        {
            HorizontalAlignment = WpfHorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Text = "Görsel yükleniyor…",
            TextWrapping = WpfTextWrapping.Wrap,
            Visibility = image.Source == null ? Visibility.Visible : Visibility.Collapsed
        };
        WpfGrid contents = new();
        contents.Children.Add(image);
        StackPanel placeholder = new()
        {
            HorizontalAlignment = WpfHorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        placeholder.Children.Add(new Image
        {
            Source = (ImageSource)FindResource("ProductThumbnailPlaceholder"), Width = 110, Height = 110,
            Margin = new Thickness(0, 0, 0, 12)
        });
        placeholder.Children.Add(new TextBlock { Text = "Görsel bulunmamaktadır.",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        contents.Children.Add(status);
        contents.Children.Add(placeholder);
        panel.Children.Add(contents);
        dialog.Content = panel;
        dialog.Closed += (_, _) =>
        {
            imagePreviewOpening = false;
            load.Cancel();
        };
        // The loaded photo, or the placeholder, with the buttons that depend on it.
        void ShowLoadedPhoto()
        {
            status.Visibility = Visibility.Collapsed;
            offer.SyncPhoto();
            image.Source = photo.Image ?? ProductPhoto.Placeholder;
            image.Visibility = photo.Image == null ? Visibility.Collapsed : Visibility.Visible;
            placeholder.Visibility = photo.Image == null ? Visibility.Visible : Visibility.Collapsed;
            download.IsEnabled = photo.Image != null;
            original.Visibility = photo.Address == null ? Visibility.Collapsed : Visibility.Visible;
            offerAccounts.TryGetValue(offer, out SupplierAccount? owner);
            // The portal link is offered only when no image was found and the offer still has an
            // owning account.
            portalLink.Visibility = photo.Image == null && owner != null
                ? Visibility.Visible : Visibility.Collapsed;
        }
        // Loading starts after the first render, so the dialog shows "loading" first. Any failure
        // other than cancellation still settles on the placeholder view.
        dialog.ContentRendered += async (_, _) =>
        {
            try
            {
                await LoadSelectedPhotoAsync(offer, photo, account!, load.Token);
                if (load.IsCancellationRequested) return;
                ShowLoadedPhoto();
                if (dialog.IsLoaded) dialog.Activate();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                ShowLoadedPhoto();
            }
            catch (OperationCanceledException) when (load.IsCancellationRequested) { }
        };
        dialog.ShowDialog();
        }
        finally { imagePreviewOpening = false; }
    }

    /// <summary>
    /// Dialogs open over the results window while it is the active one.
    /// </summary>
    private Window ResultDialogOwner => resultsWindow?.IsActive == true ? resultsWindow : this;

    private void InitializeResultsWindow()
    {
        if (resultsWindow != null) return;
        ((WpfPanel)SearchDetails.Parent).Children.Remove(SearchDetails);
        SearchDetails.Visibility = WpfVisibility.Visible;
        SearchDetails.Margin = new Thickness(18);
        resultsWindow = new Window
        {
            Owner = this, Title = "Tedarikçi arama ayrıntıları", Width = 1000, Height = 560,
            MinWidth = 700, MinHeight = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Resources = Resources, FontFamily = FontFamily, FontSize = FontSize,
            Icon = Icon, UseLayoutRounding = true, Content = SearchDetails
        };
        resultsWindow.SetResourceReference(BackgroundProperty, "Canvas");
        resultsWindow.SetResourceReference(ForegroundProperty, "Ink");
        // Closing only hides the window, so it and SearchDetails are reused. It really closes only
        // at shutdown or exit.
        resultsWindow.Closing += (_, args) =>
        {
            if (lifetime.IsCancellationRequested || exiting) return;
            args.Cancel = true;
            resultsWindow.Hide();
        };
    }

    private void ShowResultsWindow()
    {
        InitializeResultsWindow();
        resultsWindow!.Show();
        if (resultsWindow.WindowState == WindowState.Minimized)
            resultsWindow.WindowState = WindowState.Normal;
        resultsWindow.Activate();
    }

    private void ResetSearchFilters(object sender, RoutedEventArgs e)
    {
        // A disabled picker means filters are locked, so nothing is reset.
        if (!SearchSupplierPicker.IsEnabled) return;
        SearchSupplierQuery.Clear();
        SearchBrandQuery.Clear();
        SelectAllSearchSuppliers(sender, e);
        SearchBrandFilter.SelectedIndex = 0;
        SearchInStockOnly.IsChecked = false;
        ApplyResultFilters();
    }
}
