/*
 * Runs the main window's supplier-account and stock-suggestion actions. These cover batch
 * background sign-in to supplier portals with a live status line, and accepting or hiding
 * suggested stock-code matches. They also open the dialogs for code patterns, approved matches,
 * hidden suggestions and price rules. The handlers share the searchPending, batchSignInPending and
 * cartAddPending flags: each one refuses to start while another holds a flag, sets one while it
 * awaits, and refreshes the buttons afterwards. Approvals go to the shared learning database
 * through SaveStockApprovalAsync, while rejections are stored locally first and then reported
 * under the feedbackWrites semaphore. Follow-up UI work runs only if resultGeneration is unchanged
 * and lifetime has not been cancelled.
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Npgsql;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

public partial class MainWindow : Window
{
    /// <summary>
    /// Signs every account with a usable portal address into its portal in the background, then
    /// shows a session summary. It does nothing while another operation runs or when there are no
    /// accounts.
    /// </summary>
    private async Task SignInAllAccountsAsync()
    {
        if (batchSignInPending || searchPending || cartAddPending || accounts.Count == 0) return;
        if (!await VerifyLicenseOnline()) return;
        // A license dialog intentionally gives Windows a chance to repaint,
        // so every state that controls this toggle must make the request
        // impossible before awaiting.
        if (batchSignInPending || searchPending || cartAddPending || lifetime.IsCancellationRequested) return;
        batchSignInPending = true;
        UpdateAccountButtons();
        // Accounts whose portal URL does not parse are left out of the batch and of its counter.
        // For example, with five accounts and one lacking an address, the status starts at "0/4".
        var registered = accounts.Where(account => SupplierAccount.TryPortalUri(account.PortalUrl, out _)).ToArray();
        try
        {
            // At most three portal sign-ins run at once. The wait observes the lifetime token, so
            // shutdown stops queued accounts from starting.
            using var concurrency = new SemaphoreSlim(3, 3);
            int completed = 0;
            SetBatchSignInStatus($"0/{registered.Length} giriş kontrol edildi · Arka planda giriş yapılıyor…");
            await Task.WhenAll(registered.Select(async account =>
            {
                await concurrency.WaitAsync(lifetime.Token);
                try
                {
                    var portal = GetSupplierPortal(account);
                    await portal.SignInInBackgroundAsync(lifetime.Token);
                }
                finally
                {
                    concurrency.Release();
                    // The counter advances in finally, so a sign-in that throws still counts as
                    // checked in the progress text.
                    completed++;
                    if (!lifetime.IsCancellationRequested)
                        SetBatchSignInStatus($"{completed}/{registered.Length} giriş kontrol edildi · Doğrulama ve hatalar toptancı logolarında gösterilir.");
                }
            }));
            // Set only after all sign-ins finish without an exception. RefreshSessionSummary shows
            // nothing until this flag is set.
            showSessionSummary = true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Shutdown cancellation ends the batch quietly. The finally below still clears the
            // pending flag but skips all UI updates.
            return;
        }
        finally
        {
            batchSignInPending = false;
            if (!lifetime.IsCancellationRequested)
            {
                RefreshSessionSummary();
                UpdateAccountButtons();
            }
        }
    }

    /// <summary>
    /// Classifies each account by its portal's page: a created portal reports its own page, an
    /// account with a parsable URL but no portal counts as Login, and anything else counts as
    /// AddressRequired. Waiting is computed as total minus ready minus failed. For example, 5
    /// accounts with 3 SignedIn, 1 Unavailable and 1 Login give "3/5 · 1 waiting · 1 error". The
    /// tooltip lists every account that is not signed in, and it is null once all are ready.
    /// </summary>
    private void RefreshSessionSummary()
    {
        if (!showSessionSummary || batchSignInPending || lifetime.IsCancellationRequested) return;
        var states = accounts.Select(account =>
        {
            var page = portals.TryGetValue(account.Id, out var portal) ? portal.Page
                : SupplierAccount.TryPortalUri(account.PortalUrl, out _) ? PortalPage.Login
                : PortalPage.AddressRequired;
            return (account, page);
        }).ToArray();
        int ready = states.Count(item => item.page == PortalPage.SignedIn);
        // An account counts as failed when its page is Unavailable or its portal's sign-in phase
        // is Error.
        int failed = states.Count(item => item.page == PortalPage.Unavailable
            || portals.TryGetValue(item.account.Id, out var portal) && portal.SignInProgress.Phase == SupplierSignInPhase.Error);
        string? details = ready == states.Length ? null : string.Join(Environment.NewLine, states
            .Where(item => item.page != PortalPage.SignedIn)
            .Select(item => item.account.Supplier + " (" + item.account.UserName + ") · "
                + (portals.TryGetValue(item.account.Id, out var portal) ? portal.SignInProgress.Message : "Oturum bekleniyor")));
        SetBatchSignInStatus($"{ready}/{states.Length} oturum açık · {states.Length - ready - failed} giriş bekleniyor · {failed} hata. Gerekli işlemler için toptancı logosuna tıklayın.", details);
    }

    private void SetBatchSignInStatus(string status, string? details = null)
    {
        // The batch area and the accounts area show the same status and tooltip, and both become
        // visible on the first update.
        BatchSignInStatus.Text = AccountsBatchSignInStatus.Text = status;
        BatchSignInStatus.ToolTip = AccountsBatchSignInStatus.ToolTip = details;
        BatchSignInStatus.Visibility = AccountsBatchSignInStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds the bulk approvals from the offers currently bound to Results. An ItemsSource that is
    /// not a PartOffer sequence gives an empty set.
    /// </summary>
    private SharedProductApproval[] VisibleBulkApprovals()
        => StockSuggestionKey.BulkApprovals(Results.ItemsSource as IEnumerable<PartOffer> ?? Array.Empty<PartOffer>());

    private void UpdateBulkApprovalButton()
    {
        int count = VisibleBulkApprovals().Length;
        // The button is hidden when there is nothing to approve. It is enabled only when no
        // operation is pending and the shared database supports flexible codes.
        BulkApproveStockSuggestions.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
        BulkApproveStockSuggestions.Content = $"Önerileri kabul et · {count}";
        BulkApproveStockSuggestions.IsEnabled = !searchPending && !cartAddPending && !batchSignInPending
            && continuousLearning?.Current.Shared.SupportsFlexibleCodes == true;
    }

    /// <summary>
    /// Asks once to confirm all visible high-confidence suggestions, then saves them one by one and
    /// stops at the first save that fails. Feedback reports saved/total and uses the success colour
    /// only when every approval was saved.
    /// </summary>
    private async void ApproveHighConfidenceSuggestions(object sender, RoutedEventArgs e)
    {
        if (searchPending || batchSignInPending || cartAddPending || continuousLearning?.Current.Shared.SupportsFlexibleCodes != true) return;
        // Captured before the awaits so every approval in the loop is saved through the same
        // learning instance.
        var learning = continuousLearning!;
        var approvals = VisibleBulkApprovals();
        if (approvals.Length == 0) return;
        var summary = approvals.Select(item =>
        {
            var supplier = accounts.FirstOrDefault(account =>
                SearchResolver.IntegrationKey(account.PortalUrl) == item.Integration)?.Supplier;
            return $"{supplier} · {item.Query} → {item.StockCode}";
        });
        string text = string.Join("\n", summary)
            + $"\n\n{approvals.Length} yüksek güvenli ürün eşleştirmesi onaylansın mı?";
        if (AppMessageBox.Show(ResultDialogOwner, text, "Toplu eşleştirme onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        int generation = resultGeneration, saved = 0;
        // Reuses searchPending to block searches and the other handlers while the saves are
        // running.
        searchPending = true;
        UpdateAccountButtons();
        UpdateBulkApprovalButton();
        try
        {
            foreach (var approval in approvals)
            {
                if (!await SaveStockApprovalAsync(learning, approval, false)) break;
                saved++;
            }
        }
        finally
        {
            searchPending = false;
            // The feedback text and the stock-search refresh apply only to the result set that was
            // shown when the batch started. The buttons are re-enabled in either case.
            if (generation == resultGeneration)
            {
                refreshStockSearch?.Invoke();
                CopyFeedback.Text = $"{saved}/{approvals.Length} eşleştirme yönetici onayına gönderilmek üzere kaydedildi.";
                CopyFeedback.SetResourceReference(TextBlock.ForegroundProperty,
                    saved == approvals.Length ? "SuccessInk" : "ErrorInk");
                CopyFeedback.Visibility = Visibility.Visible;
            }
            UpdateAccountButtons();
            UpdateBulkApprovalButton();
        }
    }

    /// <summary>
    /// Opens the supplier code-pattern dialog with one choice per integration key. Accounts without
    /// a key are dropped. Within a key, OrderByDescending on the boolean puts an account with a
    /// ready portal and session first.
    /// </summary>
    private void OpenStockPatternSettings(object sender, RoutedEventArgs e)
    {
        if (searchPending || batchSignInPending || cartAddPending) return;
        if (continuousLearning?.SharedAvailable != true)
        {
            AppMessageBox.Show(ResultDialogOwner, "Ortak öğrenme veritabanı henüz hazır değil.", "Tedarikçi Kod Kalıpları");
            return;
        }
        var suppliers = accounts.Select(account =>
                new { Account = account, Key = SearchResolver.IntegrationKey(account.PortalUrl) })
            .Where(item => item.Key is not null)
            .GroupBy(item => item.Key!)
            .Select(group => group.OrderByDescending(item => portals.TryGetValue(item.Account.Id, out var portal)
                && portal.IsReady && portal.Session is not null).First())
            .Select(item => new StockPatternWindow.SupplierChoice(
                item.Key!, item.Account.Supplier, item.Account))
            .ToArray();
        new StockPatternWindow(ResultDialogOwner, continuousLearning, suppliers,
            async (account, code, cancellationToken) =>
            {
                // The dialog's test search runs only through a signed-in portal session. Otherwise
                // it returns a sign-in message with no offers.
                if (!portals.TryGetValue(account.Id, out var supplier) || !supplier.IsReady || supplier.Session is null)
                    return new B2bPortalSearch.Result("Önce tedarikçi portalına giriş yapın.",
                        Array.Empty<PartOffer>());
                return await B2bPortalSearch.RunAsync(account, code, cancellationToken, supplier.Session,
                    supplier.SearchResults, supplier.ProductSearchPage, true);
            }).ShowDialog();
    }

    /// <summary>
    /// Hides the clicked suggestion locally and reports it to the shared database. If the results
    /// did not change meanwhile, it resumes the stock search for that offer's account.
    /// </summary>
    private async void RejectStockSuggestion(object sender, RoutedEventArgs e)
    {
        if (searchPending) return;
        if (sender is not FrameworkElement { DataContext: PartOffer { StockSuggestion: { } key } offer }
            || !offerAccounts.TryGetValue(offer, out var account)) return;
        int generation = resultGeneration;
        await UpdateStockRejectionAsync(key, true);
        if (generation == resultGeneration && resumeStockSearch is not null) await resumeStockSearch(account.Id);
    }

    /// <summary>
    /// Confirms one suggested match and submits it for administrator review. The checks run in
    /// order: the database can hold approvals, the approval is consistent with the offer, and the
    /// database supports flexible codes.
    /// </summary>
    private async void ApproveStockSuggestion(object sender, RoutedEventArgs e)
    {
        if (searchPending) return;
        if (sender is not Button button || button.DataContext is not PartOffer { StockSuggestion: { } key } offer
            || !offerAccounts.TryGetValue(offer, out var account)) return;
        var learning = continuousLearning;
        if (learning?.Current.Shared.CanApproveProducts != true)
        {
            AppMessageBox.Show(ResultDialogOwner, "Ortak ürün onayları için veritabanının hazır olması gerekiyor.",
                "Ürünü eşleştir");
            return;
        }
        var approval = SharedProductApproval.FromSuggestion(key);
        // The suggestion must rebuild into an approval whose query parses as a stock-code shape.
        // That shape must yield a key for this offer, and the approval must match the offer; any
        // mismatch is reported as a conflict.
        if (approval is null || StockCodeShape.Parse(approval.Query, false, approval.PortalBrand) is not { } shape
            || StockSuggestionKey.ForOffer(key.Integration, shape, offer, false) is null || !approval.Matches(offer))
        {
            AppMessageBox.Show(ResultDialogOwner, "Stok kodu veya üretici kodu bu ürünle çelişiyor.",
                "Ürünü eşleştir");
            return;
        }
        if (!learning.Current.Shared.SupportsFlexibleCodes)
        {
            AppMessageBox.Show(ResultDialogOwner, "Ürün kodlarını onaylamak için öğrenme veritabanını 007 sürümüne güncelleyin.",
                "Ürünü eşleştir");
            return;
        }
        // An empty portal brand is shown with a placeholder label in the confirmation text.
        string brand = approval.PortalBrand.Length == 0 ? "Bildirilmedi" : approval.PortalBrand;
        string message = $"Aranan kod · {approval.Query}\n{account.Supplier} stok kodu · {approval.StockCode}\n" +
            $"Portaldaki marka · {brand}\n\nTercihiniz yönetici incelemesine gönderilecek. Yalnız yönetici onayından sonra ortak eşleştirme olarak kullanılacak.\n\n" +
            "Bu satırın aynı ürüne ait olduğunu onaylıyor musunuz?";
        if (AppMessageBox.Show(ResultDialogOwner, message, "Ürünü eşleştir",
                MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        int generation = resultGeneration;
        button.IsEnabled = false;
        searchPending = true;
        UpdateAccountButtons();
        UpdateBulkApprovalButton();
        try
        {
            // Returning here still runs finally, but the refresh below is skipped when the save
            // failed.
            if (!await SaveStockApprovalAsync(learning, approval, false)) return;
            CopyFeedback.Text = "Eşleştirme tercihiniz yönetici onayına gönderilmek üzere kaydedildi.";
            CopyFeedback.Visibility = Visibility.Visible;
        }
        finally
        {
            searchPending = false;
            button.IsEnabled = true;
            UpdateAccountButtons();
            UpdateBulkApprovalButton();
        }
        if (generation == resultGeneration) refreshStockSearch?.Invoke();
    }

    /// <summary>
    /// Returns true only when the learning store reports success. A false result means the approval
    /// already exists (saving) or was already removed (removing). PostgreSQL SQLSTATE 42501 is
    /// insufficient_privilege and 23514 is check_violation; each gets its own message. Shutdown
    /// cancellation is silent, and exceptions outside the listed types propagate to the caller.
    /// </summary>
    private async Task<bool> SaveStockApprovalAsync(ContinuousSearchLearning learning,
        SharedProductApproval approval, bool remove)
    {
        try
        {
            if (await learning.SaveProductApprovalAsync(approval, remove, lifetime.Token)) return true;
            AppMessageBox.Show(ResultDialogOwner, remove ? "Onay daha önce kaldırılmış."
                : "Bu kod için tedarikçide zaten onaylı bir eşleştirme var.",
                "Onaylı Ürün Eşleştirmeleri");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (PostgresException ex) when (ex.SqlState == "42501")
        {
            AppMessageBox.Show(ResultDialogOwner, "Bu veritabanı bağlantısı ortak ürün onaylarını değiştiremiyor.",
                "Onaylı Ürün Eşleştirmeleri");
        }
        catch (PostgresException ex) when (ex.SqlState == "23514")
        {
            AppMessageBox.Show(ResultDialogOwner, "Kod biçimi öğrenme veritabanının desteklediği kayıt biçimiyle uyuşmuyor.",
                "Onaylı Ürün Eşleştirmeleri");
        }
        catch (Exception ex) when (ex is NpgsqlException or TimeoutException or IOException
            or UnauthorizedAccessException or LicenseApiException)
        {
            // During shutdown the failure is swallowed without a dialog.
            if (!lifetime.IsCancellationRequested)
                AppMessageBox.Show(ResultDialogOwner, "Veritabanından işlem sonucu alınamadı. Onay listesinden durumu kontrol edin.",
                    "Onaylı Ürün Eşleştirmeleri");
        }
        return false;
    }

    /// <summary>
    /// Shows the approved matches for one supplier and lets the user withdraw a selected approval.
    /// The supplier comes from the first account, in list order, whose portal is ready.
    /// </summary>
    private void ManageStockApprovals(object sender, RoutedEventArgs e)
    {
        if (searchPending || batchSignInPending || cartAddPending) return;
        var learning = continuousLearning;
        if (learning is null || !learning.Current.Shared.CanApproveProducts)
        {
            AppMessageBox.Show(ResultDialogOwner, "Ortak ürün onayları için veritabanının hazır olması gerekiyor.",
                "Onaylı Ürün Eşleştirmeleri");
            return;
        }
        var list = new ListBox { Margin = new Thickness(0, 7, 0, 12), DisplayMemberPath = nameof(StockApprovalItem.Label) };
        var count = new TextBlock();
        
        // Reloads the list and count text. It runs again after each undo attempt so the list
        // reflects the database.
        void load()
        {
            if (accounts.FirstOrDefault(account => portals.TryGetValue(account.Id, out var supplier) && supplier.IsReady)
                is not { } open || SearchResolver.IntegrationKey(open.PortalUrl) is not { } integration)
            {
                count.Text = "Tedarikçi oturumu gerekiyor.";
                list.ItemsSource = null;
                return;
            }
            var records = learning.LoadProductApprovals(integration);
            var items = records.Select(StockApprovalItem.FromRecord).ToArray();
            list.ItemsSource = items;
            // HasErrors is checked before the item count, so a failed load is not reported as an
            // empty list.
            count.Text = records.HasErrors ? "Bu açık tedarikçi için onaylı eşleştirmeler geçici olarak alınamadı."
                : items.Length == 0 ? "Onaylanmış eşleştirme yok."
                : $"Bu açık tedarikçi için {items.Length} onaylanmış eşleştirme";
        }
        load();
        var undo = new Button { Content = "Onayı geri al", Padding = new Thickness(10, 5, 10, 5), IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Left };
        // The button is enabled for any selected item. A stale approval is ignored on click.
        list.SelectionChanged += (_, _) => undo.IsEnabled = list.SelectedItem is StockApprovalItem;
        undo.Click += async (_, _) =>
        {
            if (list.SelectedItem is not StockApprovalItem { Approval: { } approval } || approval.Stale) return;
            if (AppMessageBox.Show(ResultDialogOwner, approval.Label + "\n\nGenel onay kalksın mı?", "Onayı geri al",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            list.IsEnabled = undo.IsEnabled = false;
            searchPending = true;
            UpdateAccountButtons();
            UpdateBulkApprovalButton();
            // A failed removal returns after finally has reloaded the list, so the stock search
            // refreshes only after a successful removal.
            try { if (!await SaveStockApprovalAsync(learning, approval.Value, true)) return; }
            finally { searchPending = false; load(); list.IsEnabled = undo.IsEnabled = true; UpdateAccountButtons(); UpdateBulkApprovalButton(); }
            refreshStockSearch?.Invoke();
        };
        // The list is added last, so the DockPanel lets it fill the space between the top count
        // text and the bottom button.
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(count, Dock.Top);
        DockPanel.SetDock(undo, Dock.Bottom);
        panel.Children.Add(count);
        panel.Children.Add(undo);
        panel.Children.Add(list);
        var window = new Window { Title = "Onaylı Ürün Eşleştirmeleri", Owner = ResultDialogOwner,
            Width = 645, Height = 410, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        window.ShowDialog();
    }

    /// <summary>
    /// Only the most recently hidden suggestion is kept, so this restores just that one and shares
    /// the change.
    /// </summary>
    private async void UndoLastStockRejection(object sender, RoutedEventArgs e)
    {
        if (lastStockRejection is { } key) await UpdateStockRejectionAsync(key, false);
    }

    /// <summary>
    /// Records the hide or restore locally first. If the local write fails, the method shows a
    /// message and stops before any shared report. On success it updates the undo button and
    /// re-applies the search view, then, unless share is false or learning is absent, reports to
    /// the shared database. feedbackWrites serializes those reports.
    /// </summary>
    private async Task UpdateStockRejectionAsync(StockSuggestionKey key, bool hide, bool share = true)
    {
        try
        {
            rejectedStockSuggestions.Set(key, hide);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppMessageBox.Show(ResultDialogOwner, "Öneri tercihi bu bilgisayara kaydedilemedi.",
                "Gizlenen Öneriler");
            return;
        }
        lastStockRejection = hide ? key : null;
        UndoStockRejection.Visibility = hide ? Visibility.Visible : Visibility.Collapsed;
        ApplySearchView();
        if (!share || continuousLearning is not { } learning) return;
        try
        {
            await feedbackWrites.WaitAsync(lifetime.Token);
            try
            {
                // The match compares only integration, query and stock code, so an entry that
                // differs in other fields such as brand still sets the flag.
                bool rejectedOnAnotherLocalPc = rejectedStockSuggestions.Rejected.Any(item =>
                    item.Integration == key.Integration && item.Query == key.Query && item.StockCode == key.StockCode);
                await learning.SaveRejectionAsync(rejectedStockSuggestions.Installation, key,
                    rejectedOnAnotherLocalPc, lifetime.Token);
            }
            finally { feedbackWrites.Release(); }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is NpgsqlException or TimeoutException or IOException
            or UnauthorizedAccessException or LicenseApiException)
        {
            // The local preference is already saved at this point; only the shared notice failed.
            if (!lifetime.IsCancellationRequested)
                AppMessageBox.Show(ResultDialogOwner, "Yerel tercih kaydedildi. Ortak inceleme bildirimi veritabanına iletilemedi.",
                    "Gizlenen Öneriler");
        }
    }

    /// <summary>
    /// Lists the suggestions hidden on this computer with an option to restore each one. It also
    /// lists the shared review entries reported by two or more installations. The window opens only
    /// after the shared query finishes, and not at all if shutdown cancels it.
    /// </summary>
    private async void ReviewRejectedStockSuggestions(object? sender, RoutedEventArgs? e)
    {
        var list = new ListBox { Margin = new Thickness(0, 5, 0, 8), MinHeight = 140, DisplayMemberPath = "Label" };
        void load()
        {
            // Anonymous items pair each key with its display label. The restore handler reads the
            // key back through reflection on the "key" property.
            list.ItemsSource = rejectedStockSuggestions.Rejected.Select(key => new
            {
                key,
                Label = $"{key.Query.ToUpperInvariant()} → {key.StockCode} · {key.Brand}"
            }).ToArray();
        }
        load();
        var restore = new Button { Content = "Seçilen öneriyi geri al", Padding = new Thickness(10, 5, 10, 5),
            HorizontalAlignment = HorizontalAlignment.Left };
        restore.Click += async (_, _) =>
        {
            if (list.SelectedItem?.GetType().GetProperty("key")?.GetValue(list.SelectedItem) is StockSuggestionKey key)
            {
                await UpdateStockRejectionAsync(key, false);
                load();
            }
        };
        var review = new TextBlock { Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap };
        if (continuousLearning is { SharedAvailable: true } learning)
        {
            try
            {
                // Each supplier is named through the matching account. Without one, the first
                // eight characters of the integration key are shown.
                var entries = await learning.ReadReviewAsync(lifetime.Token);
                review.Text = entries.Count == 0 ? "Ortak incelemeye düşen öneri yok."
                    : "Ortak inceleme · İki veya daha fazla kurulumdan bildirilenler" + Environment.NewLine +
                      string.Join(Environment.NewLine, entries.Select(item =>
                        $"{accounts.FirstOrDefault(account => SearchResolver.IntegrationKey(account.PortalUrl) == item.Integration)?.Supplier ?? item.Integration[..8]} · {item.Query.ToUpperInvariant()} → {item.StockCode} · {item.Reports} kurulum"));
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is NpgsqlException or TimeoutException)
            {
                review.Text = "Ortak inceleme listesi alınamadı.";
            }
        }
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Bu bilgisayarda gizlediğiniz öneriler", FontSize = 17 });
        panel.Children.Add(list);
        panel.Children.Add(restore);
        panel.Children.Add(review);
        var window = new Window { Title = "Gizlenen Öneriler", Owner = ResultDialogOwner,
            Width = 645, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        window.ShowDialog();
    }

    /// <summary>
    /// A file that reads as null gives an empty dictionary. A storage error only marks discounts as
    /// unavailable and leaves supplierDiscounts unchanged.
    /// </summary>
    private void LoadSupplierDiscounts()
    {
        try { supplierDiscounts = SupplierRuleFiles.Read<Dictionary<string, decimal>>(SupplierDiscountPath) ?? []; }
        catch (Exception ex) when (IsStorageError(ex)) { supplierDiscountsAvailable = false; }
    }

    /// <summary>
    /// Opens the price-rule editor with the current discounts and a save callback. Stock results
    /// are refreshed only when the dialog returns true.
    /// </summary>
    private void OpenSupplierPriceRules(object sender, RoutedEventArgs e)
    {
        if (searchPending || batchSignInPending || cartAddPending) return;
        var window = new SupplierPriceRulesWindow(this, accounts, supplierDiscounts, supplierDiscountsAvailable,
            TrySaveSupplierDiscounts);
        if (window.ShowDialog() == true) refreshStockSearch?.Invoke();
    }
}
