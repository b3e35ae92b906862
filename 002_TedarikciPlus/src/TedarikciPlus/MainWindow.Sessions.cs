/*
 * Shows the supplier sessions on the main window and sends supplier work to the licence server.
 * The shortcut strip is rebuilt from the accounts, and each logo key is requested only once.
 * Sign-in progress from the portals updates signInIssues and the shortcuts, and notices open one
 * at a time. The licence calls are the catalog and adapter sync, support requests, training
 * submission, usage captures, and the update check and install. Each of them does nothing without
 * a licenseClient, stays silent when the window's lifetime is cancelled, and reports its handled
 * failures in the status text or a message box.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

// The supplier sessions as the main window shows them: the shortcut strip, its notices, the preparation banner,
// and what the main window sends to the licence server for suppliers (catalog, support, usage captures, updates).
public partial class MainWindow
{
    /// <summary>
    /// Ids of accounts whose portal sign-in progress needs attention. UpdateSessionNotification
    /// adds and removes them, and UpdateSupplierReadiness always removes them.
    /// </summary>
    private readonly HashSet<Guid> signInIssues = [];

    /// <summary>
    /// The task is discarded, so the click handler returns at once while the sign-in continues.
    /// </summary>
    private void SignInAllAccounts(object sender, RoutedEventArgs e) => _ = SignInAllAccountsAsync();

    private void OpenSupplierShortcut(object sender, RoutedEventArgs e)
    {
        // A shortcut opens only when the clicked element's DataContext is a shortcut and that
        // shortcut reports CanOpen.
        if (sender is FrameworkElement { DataContext: SupplierShortcut shortcut } && shortcut.CanOpen) OpenSupplierPortal(shortcut.Account);
    }

    private void DismissSignInNotice(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SupplierShortcut shortcut }) return;
        // The dismissed flag keeps ShowNextSignInNotice from reopening this notice, so the next
        // supplier that needs the user gets its turn.
        shortcut.NotificationDismissed = true;
        shortcut.NotificationOpen = false;
        ShowNextSignInNotice();
    }

    private void RefreshSupplierShortcuts(SupplierAccount[] ordered)
    {
        // New shortcut objects are built on every refresh, so flags such as NotificationDismissed
        // on the earlier objects are not carried over.
        SupplierShortcuts.ItemsSource = ordered.Select(account =>
        {
            var shortcut = new SupplierShortcut(account, SupplierDisplayName(account))
            {
                Logo = portalLogos.GetValueOrDefault(SupplierPortal.LogoKey(account))
            };
            if (portals.TryGetValue(account.Id, out var portal)) shortcut.SetProgress(portal.SignInProgress);
            var key = SupplierPortal.LogoKey(account);
            // The request is recorded before it completes, so each logo key is fetched at most
            // once across refreshes. It is requested only when the portal URL parses.
            if (shortcut.Logo is null && !requestedLogos.ContainsKey(key) && SupplierAccount.TryPortalUri(account.PortalUrl, out var address))
                requestedLogos[key] = LoadLogoAsync(key, address);
            return shortcut;
        }).ToArray();
        UpdateSupplierScrollButtons();
    }

    // A supplier's logo: bundled, cached from an earlier session, or read from the portal's own icons.
    private async Task<BitmapSource?> LoadLogoAsync(string key, Uri address)
    {
        var logo = await PortalLogo.GetAsync(address, lifetime.Token);
        // Nothing is stored when no logo is found or the window is shutting down. Otherwise the
        // cache and every shortcut with the same logo key get the logo, including shortcuts built
        // after the request started.
        if (logo is null || lifetime.IsCancellationRequested) return logo;
        portalLogos[key] = logo;
        foreach (var shortcut in SupplierShortcuts.Items.OfType<SupplierShortcut>().Where(item => SupplierPortal.LogoKey(item.Account) == key))
            shortcut.Logo = logo;
        return logo;
    }

    /// <summary>
    /// Returns null when the strip holds no shortcut for this id.
    /// </summary>
    private SupplierShortcut? ShortcutOf(Guid id) =>
        SupplierShortcuts.Items.OfType<SupplierShortcut>().FirstOrDefault(item => item.Account.Id == id);

    private void UpdateSessionNotification(SupplierAccount account)
    {
        // An account without an open portal changes neither the issue set nor its shortcut.
        if (!portals.TryGetValue(account.Id, out var portal)) return;
        if (portal.SignInProgress.NeedsAttention) signInIssues.Add(account.Id);
        else signInIssues.Remove(account.Id);
        ShortcutOf(account.Id)?.SetProgress(portal.SignInProgress);
        ShowNextSignInNotice();
    }

    private void UpdateSupplierReadiness(Guid id, bool ready)
    {
        // Readiness always clears the issue, whether it is true or false. Only a portal that is
        // not ready resets its shortcut to Unknown, and a ready one keeps its current progress.
        signInIssues.Remove(id);
        if (!ready) ShortcutOf(id)?.SetProgress(SupplierSignInProgress.Unknown);
    }

    // Opens the notice of the first supplier that needs the user, one at a time.
    private void ShowNextSignInNotice()
    {
        // Nothing opens while the window is hidden.
        if (!IsVisible) return;
        var shortcuts = SupplierShortcuts.Items.OfType<SupplierShortcut>().ToArray();
        // A notice that is open and still needs attention blocks any other notice.
        if (shortcuts.Any(item => item.NotificationOpen && item.NeedsAttention)) return;
        // The next notice is the first one in strip order that needs attention and was not
        // dismissed.
        var next = shortcuts.FirstOrDefault(item => item.NeedsAttention && !item.NotificationDismissed);
        if (next is not null) next.NotificationOpen = true;
    }

    /// <summary>
    /// Suppliers whose preparation was submitted and those that need action both count as
    /// preparing.
    /// </summary>
    private (int SignedIn, int Preparing) SignInProgress() =>
        (accounts.Count(account => account.IsAuthenticated),
         accounts.Count(account => account.LastPreparation is SupplierPreparation.Submitted or SupplierPreparation.NeedsAction));

    /// <summary>
    /// With a reported count of 3 signed in, 1 preparing and 0 training, the second line reads "3
    /// oturum açık · 1 hazırlanıyor". A training count of 2 would append " · 2 eğitimde". When no
    /// count is reported, the second line is null.
    /// </summary>
    private void SetStatus(string message, bool preparationSignInReported = false, int preparationSignedIn = 0,
        int preparationPreparing = 0, int preparationTraining = 0) =>
        SetBatchSignInStatus(message, preparationSignInReported
            ? $"{preparationSignedIn} oturum açık · {preparationPreparing} hazırlanıyor"
              + (preparationTraining > 0 ? $" · {preparationTraining} eğitimde" : "")
            : null);

    private void UpdatePreparationBanner()
    {
        // The banner appears only for accounts that need action, one per line, each showing its
        // last step or a default hint.
        var waiting = accounts.Where(account => account.LastPreparation == SupplierPreparation.NeedsAction).ToArray();
        PreparationBanner.Visibility = waiting.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        PreparationStatus.Text = string.Join(Environment.NewLine,
            waiting.Select(account => SupplierDisplayName(account) + " · " + (account.LastStep ?? "Portalı açıp kontrol edin.")));
    }

    // True while the supplier still has training steps ahead, so its first sign-in prepares the search too.
    private static bool FreshTraining(SupplierAccount account) => account.Training?.Phase.InProgress() == true;

    private void ShowSettingsTransitionNotice(string message, bool openSettings)
    {
        SetAccountStatus(message);
        // The settings page opens only when the caller asks for it.
        if (openSettings) SetPage(AccountsPage, SettingsNavigation);
    }

    private void SaveAccounts() => TrySaveAccounts(accounts);

    private void UpdateSupplierManagement()
    {
        // With no account selected, or with an account that is not training, the reset button is
        // hidden and the button reads as a usage capture.
        var training = Accounts.SelectedItem is SupplierAccount account && SharedSupplierCatalog.IsTraining(account);
        ResetAccountTrainingButton.Visibility = training ? Visibility.Visible : Visibility.Collapsed;
        SetupAccountSearchButton.Content = training ? "Toptancıyı eğit" : "Kullanım kaydı";
    }

    // The server's shared supplier profiles and signed adapter scripts; both stay as they were when the server can't be reached.
    private async void RefreshSharedSuppliers()
    {
        // The pending flag keeps two catalog refreshes from overlapping.
        if (supplierSyncPending || licenseClient is not { } client) return;
        supplierSyncPending = true;
        try
        {
            var catalog = await client.SupplierCatalogAsync(lifetime.Token);
            // Profiles and grants are accepted before the adapters, and the adapters get a
            // callback so that they can check the lease later. lastSupplierSync and
            // RefreshAccounts run only when every step succeeds.
            SharedSupplierCatalog.Accept(catalog.Profiles);
            SharedSupplierCatalog.Grants = catalog.Grants;
            AdapterRuntime.Accept(await client.AdaptersAsync(lifetime.Token), () => client.IsLeaseValid);
            lastSupplierSync = DateTimeOffset.UtcNow;
            RefreshAccounts();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) when (IsLicenseError(error) || error is InvalidDataException or InvalidOperationException)
        {
            SetAccountStatus("Ortak toptancı listesi yenilenemedi. Kayıtlı liste kullanılıyor.", isError: true);
        }
        finally { supplierSyncPending = false; }
    }

    private async Task RequestSupplierSupport(SupplierAccount account)
    {
        if (licenseClient is not { } client) return;
        try
        {
            // The portal URL is cleaned with SupplierProfileIdentity before it is sent.
            await client.RequestSupplierAsync(new SupplierRequestInput(account.Supplier,
                SupplierProfileIdentity.CleanUrl(account.PortalUrl)), lifetime.Token);
            SetAccountStatus($"{account.Supplier} için toptancı desteği talep edildi.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) when (IsLicenseError(error) || error is ArgumentException)
        {
            SetAccountStatus("Toptancı desteği talep edilemedi. " + error.Message, isError: true);
        }
    }

    // After a usage capture in training, the taught profile goes to the server for review.
    private async void SaveSupplierTrainingSession(SupplierAccount account, SupplierPortal portal)
    {
        // Only accounts that are still training send their taught profile.
        if (licenseClient is not { } client || !SharedSupplierCatalog.IsTraining(account)) return;
        try
        {
            await client.SubmitSupplierAsync(SharedSupplierCatalog.Build(account), lifetime.Token);
            SetAccountStatus($"{account.Supplier} eğitimi incelemeye gönderildi.");
        }
        catch (InvalidDataException) { }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) when (IsLicenseError(error) || error is ArgumentException)
        {
            SetAccountStatus("Toptancı eğitimi gönderilemedi. " + error.Message, isError: true);
        }
    }

    /// <summary>
    /// Without a licence client, the method returns a faulted task instead of throwing, so the
    /// caller sees the error when it awaits.
    /// </summary>
    private Task<SupplierCaptureReceipt> SendCaptureAsync(SupplierCaptureSubmission capture) =>
        licenseClient?.SubmitCaptureAsync(capture, lifetime.Token)
        ?? Task.FromException<SupplierCaptureReceipt>(new InvalidOperationException("Lisans oturumu açık değil."));

    private async Task CheckForUpdateAsync()
    {
        if (licenseClient is not { } client || updatePending) return;
        // The time is stamped before the request, so failed checks count as checks too.
        lastUpdateCheck = DateTimeOffset.UtcNow;
        updateCheckError = null;
        try
        {
            availableUpdate = (await client.UpdateAsync(lifetime.Token))?.Release;
            // The version is read from the signed release after verification against the release
            // public key.
            var version = availableUpdate is { } release ? Security.SignedPackages.Verify<Security.ReleaseManifest>(release, Security.ReleaseTrust.PublicKey).Version : null;
            if (version is not null && Version.Parse(version) <= typeof(MainWindow).Assembly.GetName().Version) availableUpdate = null;
            InstallUpdateButton.Content = $"Güncellemeyi kur · {version}";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) when (IsLicenseError(error) || error is InvalidDataException or FormatException)
        {
            availableUpdate = null;
            updateCheckError = error.Message;
        }
        // Visibility is set after both success and a handled failure, so a failed check hides the
        // button.
        InstallUpdateButton.Visibility = availableUpdate is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // Downloads and verifies the signed release, then hands over to the updater, which restarts the app.
    private async void InstallUpdate(object sender, RoutedEventArgs e)
    {
        // updatePending also makes CheckForUpdateAsync return early while an install runs.
        if (availableUpdate is not { } release || licenseClient is not { } client || updatePending) return;
        updatePending = true;
        InstallUpdateButton.IsEnabled = false;
        try
        {
            // Download progress goes to ShowUpdateDownloadProgress through Progress<int>, which
            // posts to the context that created it, here the UI thread.
            var plan = await AppUpdates.PrepareAsync(client, release, new Progress<int>(ShowUpdateDownloadProgress), lifetime.Token);
            AppUpdates.Start(plan);
            exiting = true;
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) when (IsLicenseError(error) || error is InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            AppMessageBox.Show(this, "Güncelleme kurulamadı. " + error.Message, "Güncelleme", icon: MessageBoxImage.Warning);
        }
        finally
        {
            // The button is enabled again and the flag cleared in every case, including after
            // Shutdown was requested.
            updatePending = false;
            InstallUpdateButton.IsEnabled = true;
        }
    }
}
