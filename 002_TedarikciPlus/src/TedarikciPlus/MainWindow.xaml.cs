/*
 * Holds the main window's state and wires its supplier portals, search triggers, supplier strip
 * scrolling, update check and tray behaviour. The constructor loads saved accounts and hooks
 * lifecycle events. Closing the window while any portal is open hides everything to a tray icon
 * instead, and only the tray's exit command or a window with no portals really closes. Each
 * supplier account gets one lazily created SupplierPortal whose events are queued onto the
 * dispatcher and dropped if that portal has since been replaced or closed. Search, sign-in batch
 * and cart-add flags block training and portal actions while they run.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using TedarikciPlus.Licensing;
using TedarikciPlus.Security;

namespace TedarikciPlus;

public partial class MainWindow : Window
{
    private readonly List<string> recentSearches = [];
    private RequestCartWindow? cartWindow;
    private readonly Dictionary<object, object?> lightResources = [];
    private readonly DispatcherTimer copyFeedbackTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly HashSet<Guid> restoringCartAccounts = [];
    private LicenseApiClient? licenseClient;
    private readonly DispatcherTimer licenseTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Window? resultsWindow;
    private string onlineSearchEngine = "Google";
    /// <summary>
    /// A ConditionalWeakTable attaches the owning account to each offer without keeping the offer
    /// alive after the result rows drop it.
    /// </summary>
    private readonly ConditionalWeakTable<PartOffer, SupplierAccount> offerAccounts = [];
    /// <summary>
    /// One result page per account id; every removal here disposes the page it removes.
    /// </summary>
    private readonly Dictionary<Guid, B2bPortalSearch.ResultPage> resultPages = [];
    private PartOffer[] searchOffers = [];
    private PartOffer[] matchingOffers = [];
    private string matchDescription = "";
    private (SupplierAccount Account, StockCodeReport Report)[] stockCodeReports = [];
    private readonly ConditionalWeakTable<PartOffer, ProductPhoto> productPhotos = [];
    private readonly ProductPhotoCache photoCache = new(64);
    private PartOffer[] unfilteredResultRows = [];
    /// <summary>
    /// Supplier names are compared ordinally, so names differing only in case or culture stay
    /// distinct.
    /// </summary>
    private readonly HashSet<string> excludedSearchSuppliers = new(StringComparer.Ordinal);
    private SearchSupplierChoice[] searchSupplierChoices = [];
    private bool batchSignInPending;
    /// <summary>
    /// Ids of accounts whose portal is currently recording a capture; compared against the license
    /// capture quota in GetSupplierPortal.
    /// </summary>
    private readonly HashSet<Guid> activeCaptureAccounts = [];
    private readonly Dictionary<string, Task<BitmapSource?>> requestedLogos = new(StringComparer.Ordinal);
    /// <summary>
    /// Decoded logos keyed by SupplierPortal.LogoKey, filled when a portal reports a logo.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> portalLogos = new(StringComparer.Ordinal);
    /// <summary>
    /// Trimmed reference for which the brand routing notice is shown; any edit away from it clears
    /// the notice.
    /// </summary>
    private string? routedReference;
    private DispatcherTimer? supplierScrollTimer;
    /// <summary>
    /// Hover scrolling speed in pixels per timer tick, negative toward the left; zero when the
    /// pointer is not near an edge.
    /// </summary>
    private double supplierHoverSpeed;
    /// <summary>
    /// Target offset for button scrolling; while set it takes precedence over hover scrolling in
    /// AdvanceSupplierScroll.
    /// </summary>
    private double? supplierScrollTarget;
    private readonly StockSuggestionFeedback rejectedStockSuggestions = new();
    /// <summary>
    /// Initial and maximum count of one, so only one holder can enter at a time.
    /// </summary>
    private readonly SemaphoreSlim feedbackWrites = new(1, 1);
    private SignedEnvelope? availableUpdate;
    /// <summary>
    /// MinValue is the oldest possible check time; CheckForUpdate resets it to this before
    /// checking.
    /// </summary>
    private DateTimeOffset lastUpdateCheck = DateTimeOffset.MinValue;
    private string? updateCheckError;
    private readonly BrandSupplierMemory brandSupplierMemory = new(AccountStore.DirectoryPath);
    private Dictionary<string, decimal> supplierDiscounts = new(StringComparer.Ordinal);
    private static string SupplierDiscountPath => Path.Combine(AccountStore.DirectoryPath, "supplier-discounts.json");
    private bool supplierDiscountsAvailable = true;
    /// <summary>
    /// Writes the file before replacing the in-memory dictionary, so the discounts in use only
    /// change once the save succeeded; storage errors return false and leave the old dictionary,
    /// and other exceptions propagate.
    /// </summary>
    private bool TrySaveSupplierDiscounts(Dictionary<string, decimal> updated)
    {
        try { SupplierRuleFiles.Save(SupplierDiscountPath, updated); }
        catch (Exception error) when (IsStorageError(error)) { return false; }
        supplierDiscounts = updated;
        return true;
    }
    /// <summary>
    /// A null message collapses the panel; the reference is kept so ReferenceChanged and
    /// SearchWithoutBrandRouting can tell whether the input still matches it.
    /// </summary>
    private void SetBrandRouteStatus(string? reference, string? message = null)
    {
        routedReference = reference;
        BrandRouteStatus.Text = message ?? "";
        BrandRoutePanel.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }
    private void ReferenceChanged(object sender, TextChangedEventArgs e)
    {
        // Comparing trimmed text means adding or removing surrounding spaces does not clear the
        // notice.
        if (routedReference is not null && ReferenceInput.Text.Trim() != routedReference) SetBrandRouteStatus(null);
    }
    private SmartSearchStore smartSearchStore = new(AccountStore.DirectoryPath);
    private readonly SupplierSearchGate supplierSearchGate = new();
    private readonly SupplierQueryPacer supplierQueryPacer = new();
    private ContinuousSearchLearning? continuousLearning;
    /// <summary>
    /// Feeds one finished supplier search to brand memory and the learning queue, adds code-shape
    /// evidence when a stock search matched, and records the queries in the background.
    /// </summary>
    private void RecordSupplierSearch(SupplierSearch.Outcome item)
    {
        brandSupplierMemory.Observe(item);
        continuousLearning?.Enqueue([item]);
        // A stock search that found the product shows how this supplier writes the brand's codes.
        if (item.Stock is { Match: { } match, Plan: { } plan } && SearchResolver.IntegrationKey(item.Account.PortalUrl) is { } integration
            && StockCodeShape.ForBase(match.Reference, plan.Input.BaseCode, plan.Input.Prefix) is { } shape)
            continuousLearning?.EnqueueEvidence([new(integration, plan.Input.Prefix, plan.Input.BaseCode, shape.Prefix, shape.Separator, true)]);
        // The field is not readonly, so the current store is captured first; a later reassignment
        // cannot redirect this background write.
        SmartSearchStore store = smartSearchStore;
        // Fire-and-forget: the task is not awaited, so the caller never sees its failures.
        _ = Task.Run(() => store.RecordQueries(item));
    }
    private async void SearchWithoutBrandRouting(object sender, RoutedEventArgs e)
    {
        // Only reruns when the input still equals the routed reference, so the bypass cannot apply
        // to a different code the user has typed since.
        if (routedReference is not null && ReferenceInput.Text.Trim() == routedReference) await RunSupplierSearchAsync(ignoreBrandRouting: true);
    }

    private void SupplierStripChanged(object sender, ScrollChangedEventArgs e) => UpdateSupplierScrollButtons();
    private void SupplierStripLayoutChanged(object sender, SizeChangedEventArgs e) => UpdateSupplierScrollButtons();
    private void UpdateSupplierScrollButtons()
    {
        // Returns early while either named element is still null.
        if (SupplierStrip is null || SupplierStripLayout is null) return;

        // The one-pixel tolerance keeps rounding in layout from showing arrows when the content
        // fits.
        bool overflowing = SupplierStrip.ExtentWidth > SupplierStripLayout.ActualWidth + 1;
        SupplierScrollLeft.Visibility = SupplierScrollRight.Visibility = overflowing ? Visibility.Visible : Visibility.Collapsed;
        // Half-pixel tolerances treat an offset within rounding of either end as already at that
        // end.
        SupplierScrollLeft.IsEnabled = overflowing && SupplierStrip.HorizontalOffset > .5;
        SupplierScrollRight.IsEnabled = overflowing && SupplierStrip.HorizontalOffset < SupplierStrip.ScrollableWidth - .5;
    }
    /// <summary>
    /// Within 28 pixels of either edge, hovering with the button up scrolls at 2 to 8 pixels per
    /// tick, faster nearer the edge. For example, 14 pixels from the right edge gives 1 × (2 + 6 ×
    /// 0.5) = 5. A pressed button or a pointer farther in gives zero.
    /// </summary>
    private void SupplierStripMouseMove(object sender, MouseEventArgs e)
    {
        double x = e.GetPosition(SupplierStrip).X;
        double edgeDistance = Math.Min(x, SupplierStrip.ViewportWidth - x);
        int direction = x < SupplierStrip.ViewportWidth / 2 ? -1 : 1;
        supplierHoverSpeed = e.LeftButton == MouseButtonState.Released && edgeDistance < 28
            ? direction * (2 + 6 * (1 - Math.Clamp(edgeDistance / 28, 0, 1)))
            : 0;
        if (supplierHoverSpeed != 0 && SupplierStrip.ScrollableWidth > 0)
        {
            // Hover takes over from any pending button target, which would otherwise win in
            // AdvanceSupplierScroll.
            supplierScrollTarget = null;
            StartSupplierScroll();
        }
    }
    private void SupplierStripMouseLeave(object sender, MouseEventArgs e)
    {
        supplierHoverSpeed = 0;
        // A pending button target keeps the timer running so the eased scroll finishes after the
        // pointer leaves.
        if (supplierScrollTarget is null) supplierScrollTimer?.Stop();
    }

    private void ScrollSuppliersLeft(object sender, RoutedEventArgs e) => ScrollSuppliers(-1);
    private void ScrollSuppliersRight(object sender, RoutedEventArgs e) => ScrollSuppliers(1);
    /// <summary>
    /// The step is 65% of the viewport, at least 50 pixels, added to the pending target so repeated
    /// clicks accumulate. For example, with a 400-pixel viewport at offset 100, a right click
    /// targets 360, clamped to the scrollable width.
    /// </summary>
    private void ScrollSuppliers(int direction)
    {
        supplierHoverSpeed = 0;
        double step = Math.Max(50, SupplierStrip.ViewportWidth * .65);
        supplierScrollTarget = Math.Clamp((supplierScrollTarget ?? SupplierStrip.HorizontalOffset) + direction * step, 0, SupplierStrip.ScrollableWidth);
        StartSupplierScroll();
    }
    private void StartSupplierScroll()
    {
        // The timer is created once, on first use, at input priority with a 16 ms tick; the Closed
        // handler stops it with the window.
        if (supplierScrollTimer is null)
        {
            supplierScrollTimer = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(16) };
            supplierScrollTimer.Tick += AdvanceSupplierScroll;
            Closed += (_, _) => supplierScrollTimer.Stop();
        }
        supplierScrollTimer.Start();
    }
    /// <summary>
    /// Each tick moves either toward the button target or by the hover speed, and stops the timer
    /// once neither has work left.
    /// </summary>
    private void AdvanceSupplierScroll(object? sender, EventArgs e)
    {
        double current = SupplierStrip.HorizontalOffset, maximum = SupplierStrip.ScrollableWidth;
        // A hidden or non-scrollable strip clears both modes, so a stale target cannot resume
        // later.
        if (!SupplierStrip.IsVisible || maximum <= 0)
        {
            supplierScrollTarget = null;
            supplierHoverSpeed = 0;
            supplierScrollTimer?.Stop();
            return;
        }

        if (supplierScrollTarget is { } target)
        {
            double clamped = Math.Clamp(target, 0, maximum);
            double distance = clamped - current;
            // Moves 23% of the remaining distance per tick, snapping when within a pixel or when
            // client area animation is off. From 100 toward 360 the next offset is 159.8.
            bool finish = Math.Abs(distance) <= 1 || !SystemParameters.ClientAreaAnimation;
            SupplierStrip.ScrollToHorizontalOffset(finish ? clamped : current + distance * .23);
            if (!finish) return;
            supplierScrollTarget = null;
        }
        else if (supplierHoverSpeed != 0 && SupplierStrip.IsMouseOver && Mouse.LeftButton == MouseButtonState.Released)
        {
            double next = Math.Clamp(current + supplierHoverSpeed, 0, maximum);
            if (next != current)
            {
                SupplierStrip.ScrollToHorizontalOffset(next);
                return;
            }
        }
        supplierScrollTimer?.Stop();
    }

    private async void CheckForUpdate(object sender, RoutedEventArgs e)
    {
        // Resetting the timestamp first makes the last check look as old as possible before the
        // manual check.
        lastUpdateCheck = DateTimeOffset.MinValue;
        await CheckForUpdateAsync();
        // An error shows a warning and no update shows the three-part version; when an update is
        // found this handler shows no box.
        if (updateCheckError is not null)
            AppMessageBox.Show(this, "Güncelleme kontrolü tamamlanamadı. " + updateCheckError, "Güncelleme", icon: MessageBoxImage.Warning);
        else if (availableUpdate is null)
            AppMessageBox.Show(this, $"Yeni bir sürüm bulunamadı. Mevcut sürüm: {typeof(MainWindow).Assembly.GetName().Version!.ToString(3)}", "Güncelleme", icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// Set only by the tray's exit command, and lets the Closing handler allow a real close while
    /// portals are open.
    /// </summary>
    private bool exiting;
    private readonly AccountStore store;
    private List<SupplierAccount> accounts = [];
    private bool storageAvailable = true;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One portal per account id, created by GetSupplierPortal and removed, closed and disposed by
    /// ClosePortal.
    /// </summary>
    private readonly Dictionary<Guid, SupplierPortal> portals = [];
    private System.Windows.Forms.NotifyIcon? trayIcon;
    private System.Drawing.Icon? trayBrandIcon;
    private bool searchPending;
    private CancellationTokenSource? searchCancellation;

    public MainWindow()
        : this(new AccountStore()) { }

    internal MainWindow(AccountStore store)
    {
        // InitializeComponent must run before the calls below, which use named elements.
        this.store = store;
        InitializeComponent();
        ModalThemeBridge.Toggle = ThemeToggleButton;
        RefreshSearchBrands([]);
        InitializeDesign();
        InitializeOnlineSearch();
        LoadSupplierDiscounts();
        try
        {
            // If reading fails, accounts stays empty and storageAvailable records the failure.
            accounts = store.Read();
        }
        catch (Exception error) when (IsStorageError(error))
        {
            storageAvailable = false;
            SetAccountStatus("Hesap dosyası açılamadı. Kayıtlı veriler korunuyor.", isError: true);
        }
        RefreshAccounts();
        SetPage(SearchPage, SearchNavigation);
        Loaded += (_, _) => { InitializeResultsWindow(); ReferenceInput.Focus(); ShowNextSignInNotice(); };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Dispatcher.BeginInvoke(ShowNextSignInNotice);
            else foreach (SupplierShortcut child in SupplierShortcuts.Items.OfType<SupplierShortcut>()) child.NotificationOpen = false;
        };
        Closing += (_, args) =>
        {
            // With any portal open, closing is cancelled and every window is hidden to the tray,
            // so the portal windows are hidden rather than closed.
            if (!exiting && portals.Count > 0)
            {
                args.Cancel = true;
                foreach (SupplierPortal portal in portals.Values) portal.Hide();
                resultsWindow?.Hide();
                Hide();
                ShowTrayIcon();
            }
        };
        Closed += (_, _) =>
        {
            // Cancelling the lifetime token first signals the window's remaining work to stop
            // before windows and portals are torn down.
            lifetime.Cancel();
            cartWindow?.Close();
            resultsWindow?.Close();
            ReleaseResultPages();
            continuousLearning?.Close();
            // The keys are copied first because ClosePortal removes entries from the dictionary
            // being iterated.
            foreach (Guid id in portals.Keys.ToArray()) ClosePortal(id);
            System.Windows.Forms.NotifyIcon? trayIcon = this.trayIcon;
            if (trayIcon is not null)
            {
                trayIcon.Visible = false;
                trayIcon.ContextMenuStrip?.Dispose();
                trayIcon.Dispose();
                trayBrandIcon?.Dispose();
            }
        };
    }
    /// <summary>
    /// Builds the tray icon and menu once and afterwards only shows it again.
    /// </summary>
    private void ShowTrayIcon()
    {
        if (trayIcon is null)
        {
            System.Windows.Resources.StreamResourceInfo? iconResource = Application.GetResourceStream(new Uri("pack://application:,,,/TedarikciPlus;component/Assets/TedarikciPlus.ico"));
            if (iconResource is not null)
            {
                using Stream iconStream = iconResource.Stream;
                using var icon = new System.Drawing.Icon(iconStream);
                // The icon is cloned because the loaded icon and its stream are disposed at the
                // end of this block; the clone is disposed in Closed.
                trayBrandIcon = (System.Drawing.Icon)icon.Clone();
            }
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("TedarikçiPlus'ı aç", null, (_, _) => RestoreFromTray());
            // Setting exiting before Close lets the Closing handler pass even with portals open.
            menu.Items.Add("Tamamen çık", null, (_, _) => { exiting = true; Close(); });
            // Without the embedded icon resource the stock application icon is used.
            trayIcon = new System.Windows.Forms.NotifyIcon { Icon = trayBrandIcon ?? System.Drawing.SystemIcons.Application, Text = "TedarikçiPlus · Toptancı oturumları", ContextMenuStrip = menu };
            trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        }
        trayIcon.Visible = true;
    }
    internal void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // The tray icon is hidden once the window is back, so it only shows while the window is
        // hidden.
        if (trayIcon is not null) trayIcon.Visible = false;
    }

    private void ShowSearch(object sender, RoutedEventArgs e)
    {
        SetPage(SearchPage, SearchNavigation);
        ReferenceInput.Focus();
    }

    private void ShowAccounts(object sender, RoutedEventArgs e)
    {
        SetPage(AccountsPage, SettingsNavigation);
        NewAccountButton.Focus();
    }


    /// <summary>
    /// Fades from 40% opacity and slides up 8 pixels over 220 ms, replacing the element's
    /// RenderTransform; nothing happens when client area animation is off.
    /// </summary>
    private static void Animate(UIElement element)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        var offset = new TranslateTransform();
        element.RenderTransform = offset;
        TimeSpan duration = TimeSpan.FromMilliseconds(220);
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.4, 1, duration));
        offset.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    private async void SearchSuppliers(object sender, RoutedEventArgs e) => await RunSupplierSearchAsync();

    private void StopSupplierSearch(object sender, RoutedEventArgs e)
    {
        CancellationTokenSource? cancellation = searchCancellation;
        // A source that is missing or already cancelled is left alone, so a second click does
        // nothing.
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        cancellation.Cancel();
        UpdateAccountButtons();
        SetSearchStatus("Arama durduruluyor… Gelen sonuçlar korunuyor.", false);
    }
    private async void TestSupplierSearch(object sender, RoutedEventArgs e)
    {
        if (Accounts.SelectedItem is not SupplierAccount account) return;

        SetPage(SearchPage, SearchNavigation);
        await RunSupplierSearchAsync(account);
    }
    private void AnimateIncomingResult(object sender, DataGridRowEventArgs e)
    {
        // Rows are animated only when the grid is bound to an ObservableCollection, and not when
        // animation is disabled.
        if (Results.ItemsSource is not ObservableCollection<PartOffer> || !SystemParameters.ClientAreaAnimation) return;

        var offset = new TranslateTransform();
        e.Row.RenderTransform = offset;
        TimeSpan duration = TimeSpan.FromMilliseconds(180);
        // FillBehavior.Stop returns the row to its base values when the animation ends, instead of
        // holding the final animated values.
        offset.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-7, 0, duration)
            {
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        e.Row.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(.2, 1, duration) { FillBehavior = FillBehavior.Stop });
    }

    private void ConnectAccount(object sender, RoutedEventArgs e)
    {
        if (Accounts.SelectedItem is not SupplierAccount account) return;
        OpenSupplierPortal(account);
    }

    private void SetupAccountSearch(object sender, RoutedEventArgs e)
    {
        // Training cannot open during a search, batch sign-in or cart add, or for an account whose
        // portal address does not parse.
        if (searchPending || batchSignInPending || cartAddPending || Accounts.SelectedItem is not SupplierAccount account ||
            !SupplierAccount.TryPortalUri(account.PortalUrl, out _)) return;
        GetSupplierPortal(account).ShowTraining();
    }

    private void ResetAccountTraining(object sender, RoutedEventArgs e)
    {
        if (Accounts.SelectedItem is SupplierAccount account) ResetSupplierTraining(account, this);
    }

    /// <summary>
    /// The owner parameter parents the confirmation to this window or, when a portal asks for the
    /// reset, to that portal.
    /// </summary>
    private void ResetSupplierTraining(SupplierAccount account, Window owner)
    {
        if (!SharedSupplierCatalog.IsTraining(account)) return;
        if (searchPending || batchSignInPending || cartAddPending ||
            !SupplierAccount.TryPortalUri(account.PortalUrl, out _)) return;
        string key = PortalSearchProfiles.Key(account);
        // Accounts sharing the same profile key share training, so all of them are closed and
        // mentioned in the prompt.
        SupplierAccount[] related = accounts.Where(item => PortalSearchProfiles.Key(item) == key).ToArray();
        string relatedNote = related.Length > 1
            ? "\n\nAynı portal adresini kullanan diğer hesapların eğitimleri de sıfırlanacak."
            : "";
        // No is the default answer, and anything but Yes cancels.
        if (AppMessageBox.Show(owner,
            account.Supplier + " için tüm eğitimleri sıfırlamak istediğinize emin misiniz?\n\n" +
            "Giriş alanları ve login düğmesi, arama, sepete ekleme, sepet okuma ve görsel eğitimleri silinecek. Eğitimi en baştan verebileceksiniz. Hesap bilgileriniz korunacak." + relatedNote,
            "Eğitimleri sıfırla", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // Portals for every related account close before the reset.
        foreach (SupplierAccount item in related) ClosePortal(item.Id);
        try
        {
            PortalTrainingProfiles.Reset(account);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            SetAccountStatus("Eğitimler sıfırlanamadı. Yerel eğitim dosyalarına erişimi kontrol edin.", isError: true);
            AppMessageBox.Show(this, "Eğitimler sıfırlanamadı. Yerel eğitim dosyalarını ve erişim izinlerini kontrol edin.", "Eğitimleri sıfırla", icon: MessageBoxImage.Warning);
            return;
        }
        SetAccountStatus(account.Supplier + " eğitimleri sıfırlandı. Eğitimi adım adım yeniden verebilirsiniz.");
        // On success the training reopens with endSession true.
        GetSupplierPortal(account).ShowTraining(endSession: true);
    }

    private async void RepairSearchTraining(object sender, RoutedEventArgs e)
    {
        if (searchPending || batchSignInPending || cartAddPending ||
            sender is not FrameworkElement { DataContext: SearchTrainingAction action }) return;
        // Matching on SignInRevision as well as id ignores an action created for an earlier
        // sign-in of that account.
        SupplierAccount? account = accounts.Find(account => account.Id == action.Account.Id && account.SignInRevision == action.Account.SignInRevision);
        if (account is null) return;
        if (SharedSupplierCatalog.IsTraining(account)) GetSupplierPortal(account).ShowTraining(action.Step);
        else await RequestSupplierSupport(account);
    }
    private void OpenSupplierPortal(SupplierAccount account)
    {
        if (cartAddPending ||
            !SupplierAccount.TryPortalUri(account.PortalUrl, out _)) return;
        // An account that RequestPortal does not support and the shared catalog does not know
        // opens in usage capture instead of the normal portal.
        if (!RequestPortal.Supports(account) && SharedSupplierCatalog.Find(account) is null) { GetSupplierPortal(account).ShowUsageCapture(); return; }
        GetSupplierPortal(account).ShowPortal();
    }

    /// <summary>
    /// Returns the account's existing portal or creates, registers and wires a new one; capture
    /// support is wired only if a license session exists at creation time.
    /// </summary>
    private SupplierPortal GetSupplierPortal(SupplierAccount account)
    {
        if (!portals.TryGetValue(account.Id, out var portal))
        {
            portal = new SupplierPortal(account) { Owner = this };
            portals.Add(account.Id, portal);
            SessionLease? session = licenseClient?.Current;
            if (session is not null)
            {
                portal.ConfigureCapture(session.User.Id);
                // An account already recording may continue; otherwise fewer active captures than
                // the quota are required. If there is no current session the lifted comparison is
                // false. With quota 2 and two accounts recording, a third cannot start.
                portal.CanStartCapture = () => activeCaptureAccounts.Contains(account.Id) || activeCaptureAccounts.Count < licenseClient?.Current?.CaptureQuota;
                portal.CaptureRecordingChanged += recording =>
                {
                    if (recording) activeCaptureAccounts.Add(account.Id);
                    else { activeCaptureAccounts.Remove(account.Id); SaveSupplierTrainingSession(account, portal); }
                };
                portal.SendCapture = SendCaptureAsync;
            }
            portal.TrainingResetRequested += () => ResetSupplierTraining(account, portal);
            portal.TrainingCompleted += () => SaveSupplierTrainingSession(account, portal);
            portal.SupportRequested += () => _ = RequestSupplierSupport(account);
            portal.PageChanged += page => Dispatcher.BeginInvoke(() =>
            {
                // A tab may close while its final event is already queued.
                if (!ReferenceEquals(portals.GetValueOrDefault(account.Id), portal)) return;
                // If the account was last Ready, its cached result page is discarded and disposed.
                if (account.LastPreparation == SupplierPreparation.Ready && resultPages.Remove(account.Id, out var stalePage)) stalePage.Dispose();
                bool highlighted = account.UpdatePreparation(page.State, page.Step);
                bool wasSearchable = account.LastPreparation == SupplierPreparation.Searchable;
                // The || short-circuits, so UpdateSearchOptions runs only when no training capture
                // is active and the account was not already searchable.
                bool searchable = portal.IsTrainingCaptureActive || wasSearchable || account.UpdateSearchOptions(page.HasSearchOptions);
                RefreshSessionSummary();
                if (highlighted) Animate(PreparationBanner);
                // True when the search-ready training phase first becomes searchable through this
                // page without being highlighted; it also triggers the status update below.
                bool preparationDiscovery = account.Training?.Phase == SessionTrainingPhase.SearchReady && !highlighted && !wasSearchable && searchable;
                if (highlighted || preparationDiscovery || searchable != wasSearchable)
                {
                    (int signedIn, int preparing) = SignInProgress();
                    int trainingCount = accounts.Count(account => account.Training?.Phase.InProgress() == true);
                    SetStatus(page.Summary, preparationSignInReported: true, preparationSignedIn: signedIn, preparationPreparing: preparing, preparationTraining: trainingCount);
                }
                // Counts as signed in only when credentials match the capture and the page reports
                // submitted, ready or searchable.
                bool journeySignedIn = account.CredentialsMatchCapture && (page.State == SupplierPreparation.Submitted || page.State == SupplierPreparation.Ready ||
                    page.State == SupplierPreparation.Searchable);
                JourneyNotice.Update(journeySignedIn);
                if (portal.ReportedPreparation == SupplierPreparation.NeedsAction) ShowNextSignInNotice();
                if (portal.ReportedPreparation == SupplierPreparation.Searchable)
                {
                    if (signInIssues.Remove(account.Id)) RefreshSessionSummary();
                    ShowNextSignInNotice();
                }
                UpdateSessionNotification(account);
                RefreshAccounts();
                SaveAccounts();
                UpdatePreparationBanner();
                UpdateBulkApprovalButton();
            });
            portal.SignInProgressChanged += progress => Dispatcher.BeginInvoke(() =>
            {
                // Unknown progress is ignored, as are events from a portal no longer registered
                // for the account.
                if (!ReferenceEquals(portals.GetValueOrDefault(account.Id), portal) || progress == SupplierSignInProgress.Unknown) return;
                account.UpdateProgress(progress);
                account.CredentialsMatchCapture = portal.CredentialsMatchCapture;
                UpdateSessionNotification(account);
                RefreshAccounts();
                SaveAccounts();
                // Accounts are updated and saved for every progress change, but the completion
                // status and notice appear only for Completed.
                if (progress != SupplierSignInProgress.Completed) return;
                bool freshAccount = FreshTraining(account);
                (int signedIn, int preparing) = SignInProgress();
                int trainingCount = accounts.Count(account => account.Training?.Phase.InProgress() == true);
                SetStatus($"{account.Supplier} giriş tamamlandı. Bir sonraki oturumda otomatik işlem yapılacak.",
                    preparationSignInReported: true, preparationSignedIn: signedIn, preparationPreparing: preparing, preparationTraining: trainingCount);
                JourneyNotice.Update(account.CredentialsMatchCapture);
                ShowSettingsTransitionNotice(freshAccount
                    ? $"{account.Supplier} bağlantısı tamamlandı. Arama ayarları hazırlanıyor."
                    : $"{account.Supplier} oturum bilgisi yenilendi. Arama sonuçları için yeniden giriş gerekiyorsa portalda gösterilecek.",
                    freshAccount);
            });
            portal.LogoAvailable += logo => Dispatcher.BeginInvoke(() =>
            {
                if (!ReferenceEquals(portals.GetValueOrDefault(account.Id), portal)) return;
                // A non-null logo is cached in memory and saved under the portal address; a null
                // one only clears LogoAvailable.
                if (logo is not null) portalLogos[SupplierPortal.LogoKey(account)] = logo;
                if (logo is not null) PortalLogo.Save(new Uri(account.PortalUrl), logo);
                account.LogoAvailable = logo is not null;
                RefreshAccounts();
            });
            portal.ResultsImported += response => Dispatcher.BeginInvoke(() =>
            {
                if (!ReferenceEquals(portals.GetValueOrDefault(account.Id), portal)) return;
                // Imported results redraw the grid only if the guard allows it, given the matching
                // invalidation flag, whether any search, sign-in batch or cart add is running, and
                // whether the grid is laid out and visible.
                if (!SupplierSearchGuard.ShouldRefreshResultDisplay(rowResultsInvalidatedByMatching, searchPending || batchSignInPending || cartAddPending, Results is
                {
                    ActualWidth: > 0,
                    ActualHeight: > 0,
                    IsVisible: true
                })) return;
                RefreshSearchResults(response, account);
            });
        }
        return portal;
    }


    private void ClosePortal(Guid id)
    {
        // The cached result page is disposed even when no portal is registered for the id.
        if (resultPages.Remove(id, out B2bPortalSearch.ResultPage? detachedPage)) detachedPage.Dispose();
        if (!portals.Remove(id, out SupplierPortal? portal)) return;

        UpdateSupplierReadiness(id, false);
        // EndSessionOnClose is set before Close.
        portal.EndSessionOnClose = true;
        portal.Close();
        portal.Dispose();
        RefreshSessionSummary();
    }

    private async void ReferenceKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        // The Enter key is marked handled before awaiting the search.
        e.Handled = true;
        await RunSupplierSearchAsync();
    }

    private void AddAccount(object sender, RoutedEventArgs e) => OpenAccountEditor();

    private void EditAccount(object sender, RoutedEventArgs e)
    {
        if (Accounts.SelectedItem is not SupplierAccount account) return;
        OpenAccountEditor(account);
    }
}
