/*
 * Hosts a supplier's B2B web portal in a WebView2 window and drives the work done through it: it
 * starts the browser with a per-account profile, polls which page the portal shows, and reports
 * page and sign-in state to listeners through events. On top of the browser it runs a stepwise
 * training flow covering sign-in fields, product search, add-to-cart, cart page, cart rows, cart
 * removal and product photo. In that flow, injected recorder scripts post web messages back to
 * handlers here, and drafts are checked before they are saved to local profile stores. A separate
 * usage-capture flow records sanitized network traffic over six user-confirmed steps, stores it
 * encrypted per user and sends it when asked. Most handlers capture setupLifetime or a recorder id
 * before awaiting, then compare it afterwards and drop late results when a newer session or
 * recorder has replaced it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

public partial class SupplierPortal : System.Windows.Window, IDisposable
{
  /// <summary>
  /// Task of the current background sign-in run. SignInInBackgroundAsync hands it back to later
  /// callers until it completes, so overlapping requests share one run.
  /// </summary>
  private Task backgroundSignIn;
  /// <summary>
  /// Read by MonitorPageAsync: while true it keeps the 350 ms poll interval even when the window is
  /// hidden, and it blocks the automatic credential restore.
  /// </summary>
  private bool backgroundSignInActive;
  /// <summary>
  /// When true, MonitorPageAsync skips the automatic restore on the credentials page. A usage
  /// capture forces it on and EndCaptureRecorder puts back the value saved in captureRestore.
  /// </summary>
  private bool suppressAutomaticRestore;
  /// <summary>
  /// Non-null exactly while a usage capture is recording. Most capture buttons and the step UI key
  /// off this field.
  /// </summary>
  private SupplierHarRecorder captureRecorder;
  private SupplierCaptureOutbox captureOutbox;
  /// <summary>
  /// Finished capture waiting to be sent, either built at the last step or read back from the
  /// outbox. While it is set, a new capture cannot start.
  /// </summary>
  private SupplierCaptureSubmission captureDraft;
  /// <summary>
  /// Evidence for each confirmed capture step, in step order. It is cleared when a recording starts
  /// and is re-evaluated against the recorder when the capture finishes.
  /// </summary>
  private readonly List<CaptureTaskEvidence> captureTasks = [];
  /// <summary>
  /// Index of the current capture step, from 0 to 5. It indexes SupplierCaptureLimits.Tasks,
  /// CaptureTitles and CaptureHelp together.
  /// </summary>
  private int captureStep;
  /// <summary>
  /// Re-entry guard for the async capture handlers. While it is set, UpdateCaptureUi disables the
  /// capture buttons.
  /// </summary>
  private bool captureBusy;
  private bool captureRestore;
  /// <summary>
  /// Navigation steps the search recorder saw before the user searched. Entries are appended
  /// without consecutive duplicates, capped at 12, and copied into the drafted search profile.
  /// </summary>
  private readonly List<PortalSearchStep> recorderSteps = [];
  /// <summary>
  /// Cancelled in Dispose. Its token ends MonitorPageAsync and is passed to the capture recorder
  /// and to RequestPortal sign-in.
  /// </summary>
  private readonly CancellationTokenSource browserLifetime = new();
  /// <summary>
  /// Cart-removal training state. cartRemoveId names the current recorder script, and
  /// StopCartRemoveSetup nulls all of these fields, which makes pending handlers bail out on their
  /// id checks.
  /// </summary>
  private CoreWebView2 cartRemoveBrowser;
  private string cartRemoveId, cartRemoveCode;
  private PortalCartRows cartRemoveRows;
  private PortalCartRemove cartRemoveDraft;
  /// <summary>
  /// Cart-rows training state for the browser being watched. The route fields track where the cart
  /// opener and the cart page were found, and the selected code and quantity feed the status prefix
  /// built by CartRowsSelection.
  /// </summary>
  private CoreWebView2 cartRowsBrowser;
  private string cartRowsId, cartRowsRoute, cartRowsStart, cartRowsDestination;
  private PortalCartOpen cartRowsOpen;
  private PortalCartRows cartRowsDraft;
  private bool cartRowsManual, cartRowsReused;
  private string cartRowsSelectedCode, cartRowsSelectedQuantity;
  /// <summary>
  /// Add-to-cart recorder. While cartProduct is null the recorder runs in "product" mode; once a
  /// product capture arrives it is re-armed in "complete" mode.
  /// </summary>
  private CoreWebView2 cartRecorder;
  private string cartRecorderId;
  private PortalCartProduct cartProduct;
  private bool cartProductReused;
  /// <summary>
  /// Photo training keeps the first sample's profile, code and image source here, so the verifying
  /// second pass must use a different code and return a different image.
  /// </summary>
  private PortalPhotoProfile photoDraft;
  private string photoSample, photoSampleSource;
  /// <summary>
  /// Linked token source for the running photo attempt. While it is set, a second attempt or a skip
  /// is refused, and CancelPhotoSetup cancels it.
  /// </summary>
  private CancellationTokenSource photoAttempt;
  /// <summary>
  /// Non-null while the training panel session runs. StopSearchSetup cancels and nulls it, and
  /// handlers compare their captured copy with it after every await.
  /// </summary>
  private CancellationTokenSource setupLifetime;
  /// <summary>
  /// Search profile drafted from a recorded search. It is only saved after a second search with a
  /// different code succeeds, and EditSearchMapping can replace its Layout.
  /// </summary>
  private PortalSearchProfile setupDraft;
  private string setupSample;
  private bool setupBusy;
  /// <summary>
  /// Last search route this window navigated to automatically. RecognizeSearchSetupAsync checks it
  /// so the same route is not opened again on every poll.
  /// </summary>
  private string setupNavigation;
  private string recorderId, recorderScriptId, recorderStart;
  private PortalJsonResults recorderResults;
  private CancellationTokenSource recorderAttempt;
  /// <summary>
  /// Incremented for each recorded search attempt. Only the attempt whose number is still current
  /// clears setupBusy in its finally block.
  /// </summary>
  private int recorderAttemptVersion;
  /// <summary>
  /// Sign-in training state. signInStage moves through customer, user, password and submit, then
  /// complete, and each captured control fills the matching field.
  /// </summary>
  private string signInRecorderId, signInStage, signInRoute;
  private PortalSignInControl signInCustomer, signInUser, signInPassword, signInSubmit;
  private PortalSignInProfile signInDraft;
  /// <summary>
  /// Set once a verification fill was submitted. CompleteSignInTraining saves the draft only while
  /// this is true and the portal then reports the signed-in page.
  /// </summary>
  private bool signInVerificationPending;
  private PortalTrainingStep trainingStep;
  /// <summary>
  /// Step being repaired. After sign-in training finishes, AdvanceTraining jumps back to this step
  /// instead of moving forward.
  /// </summary>
  private PortalTrainingStep? trainingRepair;
  /// <summary>
  /// When true, training ignores saved profiles, so recognition shortcuts are skipped and new
  /// profiles replace old ones.
  /// </summary>
  private bool retrainAll;
  private readonly SupplierAccount account;
  private Task initialization;
  private PortalPage page;
  /// <summary>
  /// Id of the latest same-origin navigation. Load events and page probes from other navigations
  /// are ignored by comparing against it.
  /// </summary>
  private ulong navigationId;
  /// <summary>
  /// True once the current navigation delivered a same-origin document, counting 401 and 403
  /// responses. MonitorPageAsync probes the page only while it is set.
  /// </summary>
  private bool documentAvailable;
  private bool disposed;
  /// <summary>
  /// When given, it replaces the environment built from the account's profile folder.
  /// </summary>
  private readonly CoreWebView2Environment environmentOverride;
  /// <summary>
  /// Six step titles indexed by captureStep, one for each step from sign-in through removing the
  /// sample product from the cart.
  /// </summary>
  private static readonly string[] CaptureTitles =
  [
    "Giriş yapın", "Bir ürün arayın", "Ürün fotoğrafını açın", "Ürünü sepete ekleyin", "Sepeti görüntüleyin", "Örnek ürünü sepetten silin"
  ];
  /// <summary>
  /// Per-step instructions, indexed by captureStep in the same order as CaptureTitles.
  /// </summary>
  private static readonly string[] CaptureHelp =
  [
    "Oturumunuz açıksa toptancının çıkış düğmesini kullanın, ardından kendi bilgilerinizle tekrar giriş yapın.",
    "Sonuç verdiğini bildiğiniz bir ürün kodunu arayın. Sonuç listesinin yüklenmesini bekleyin.",
    "Bir ürünün fotoğrafını açın. Fotoğraf özelliği yoksa Bu toptancıda fotoğraf yok seçeneğini kullanın.",
    "Örnek bir ürünün adedini girip sepete ekleyin. Toptancının ekleme sonucunu bekleyin.",
    "Toptancının sepetini açın ve eklediğiniz ürünün doğru adetle göründüğünü kontrol edin.",
    "Eklediğiniz örnek ürünü silin ve sepetin güncellendiğini kontrol edin. Sipariş onayı vermeniz gerekmez."
  ];
  internal event Action<SupplierSignInProgress> SignInProgressChanged;
  /// <summary>
  /// Skips the update after disposal or when the new value equals the current one by ==, so
  /// listeners hear only changes.
  /// </summary>
  private void SetSignInProgress(SupplierSignInProgress progress) {
    if (disposed || progress == SignInProgress) return;
    SignInProgress = progress;
    SignInProgressChanged?.Invoke(progress);
  }
  /// <summary>
  /// Starts a new run when none exists or the last one completed; otherwise it returns the running
  /// task, and the new cancellation token is not used.
  /// </summary>
  internal Task SignInInBackgroundAsync(CancellationToken cancellation) {
    var running = backgroundSignIn;
    if (running == null || running.IsCompleted) return backgroundSignIn = RunBackgroundSignInAsync(cancellation);
    return backgroundSignIn;
  }
  private void MinimizePortal(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
  private void TogglePortalMaximize(object sender, RoutedEventArgs e) =>
    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
  private void ClosePortalWindow(object sender, RoutedEventArgs e) => Close();
  /// <summary>
  /// Wires the navigation bar to the browser. The address text shows the start page first and
  /// afterwards only same-origin addresses, and reload is enabled only on same-origin pages.
  /// </summary>
  private void ConnectBrowserChrome(CoreWebView2 browser, B2bPortalAddress address) {
    PortalAddressBar.Text = address.StartPage.AbsoluteUri;
    PortalHomeButton.IsEnabled = true;
    // Runs on source, history and navigation-complete events and does nothing after disposal,
    // because the handlers are never removed.
    void Update() {
      if (disposed) return;
      var source = browser.Source;
      var sameOrigin = address.IsSameOrigin(source);
      if (sameOrigin) PortalAddressBar.Text = source;
      PortalBackButton.IsEnabled = browser.CanGoBack;
      PortalForwardButton.IsEnabled = browser.CanGoForward;
      PortalReloadButton.IsEnabled = sameOrigin;
    }
    browser.SourceChanged += (_, _) => Update();
    browser.HistoryChanged += (_, _) => Update();
    browser.NavigationCompleted += (_, _) => Update();
  }
  private void PortalBack(object sender, RoutedEventArgs e) {
    if (Session is { CanGoBack: true } browser) browser.GoBack();
  }
  private void PortalForward(object sender, RoutedEventArgs e) {
    if (Session is { CanGoForward: true } browser) browser.GoForward();
  }
  private void PortalReload(object sender, RoutedEventArgs e) => Session?.Reload();
  /// <summary>
  /// Goes to the start page derived from the stored portal URL, not to the login address itself.
  /// </summary>
  private void PortalHome(object sender, RoutedEventArgs e) {
    if (Session is { } browser && SupplierAccount.TryPortalUri(account.PortalUrl, out var entry))
      browser.Navigate(new B2bPortalAddress(entry).StartPage.AbsoluteUri);
  }
  private void OpenPortalActions(object sender, RoutedEventArgs e) {
    var menu = PortalActionsButton.ContextMenu;
    menu.PlacementTarget = PortalActionsButton;
    menu.IsOpen = true;
  }
  /// <summary>
  /// Delegate that uploads a capture and returns the server's receipt. While it is null, start and
  /// send stay disabled.
  /// </summary>
  internal Func<SupplierCaptureSubmission, Task<SupplierCaptureReceipt>> SendCapture { get; set; }
  /// <summary>
  /// When it returns false, StartUsageCapture refuses to start; when it is null, starting is
  /// allowed because the comparison with false fails.
  /// </summary>
  internal Func<bool> CanStartCapture { get; set; }
  internal event Action<bool> CaptureRecordingChanged;
  /// <summary>
  /// Must run before a capture can be stored: CompleteCaptureTask throws when the outbox is
  /// missing.
  /// </summary>
  internal void ConfigureCapture(Guid userId) => captureOutbox = new SupplierCaptureOutbox(userId, account.Id, null);
  internal void ShowUsageCapture() {
    // Training uses the same portal window, so any training session is stopped before the capture
    // panel is shown.
    StopSearchSetup();
    CapturePanel.Visibility = Visibility.Visible;
    ResetTrainingButton.Visibility = Visibility.Collapsed;
    SetupButton.Header = "Entegrasyon kullanım kaydı";
    try {
      // Reads a pending draft only when none is in memory. When the read fails, the draft stays
      // null and the error is shown instead.
      captureDraft ??= captureOutbox?.Read();
    } catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException) {
      CaptureStatus.Text = "Bekleyen kayıt okunamadı. " + error.Message;
    }
    UpdateCaptureUi();
    ShowPortal();
  }
  /// <summary>
  /// Starts a recording: it checks that no capture is running or waiting and that other work allows
  /// one, makes sure the browser exists, then creates the HAR recorder for the portal's origins.
  /// </summary>
  private async void StartUsageCapture(object sender, RoutedEventArgs e) {
    if (captureBusy || captureRecorder != null || captureDraft != null) return;
    if (CanStartCapture?.Invoke() == false) {
      CaptureStatus.Text = "Arama, toplu giriş veya başka kullanım kaydı sürüyor. İşlem bittiğinde kaydı başlatın.";
      return;
    }
    captureBusy = true;
    UpdateCaptureUi();
    try {
      // Extra origins come from the text box, split on commas, semicolons, line breaks and spaces.
      // For example "a.com; b.com" yields two entries besides the portal's own origin.
      var origins = HarSanitizer.Origins(account.PortalUrl,
        CaptureOrigins.Text.Split([',', ';', '\r', '\n', ' '], StringSplitOptions.RemoveEmptyEntries));
      await StartAsync();
      var browser = Session ?? throw new InvalidOperationException("Portal tarayıcısı henüz hazır değil.");
      // Saves the restore flag and forces restore off so an automatic sign-in does not run during
      // the recording; EndCaptureRecorder restores the saved value.
      captureRestore = suppressAutomaticRestore;
      suppressAutomaticRestore = true;
      captureStep = 0;
      captureTasks.Clear();
      captureRecorder = new SupplierHarRecorder(browser, account, origins);
      captureRecorder.Changed += UpdateCaptureUi;
      // Listeners hear about the recording before the recorder starts; if start fails,
      // EndCaptureRecorder raises the matching false.
      CaptureRecordingChanged?.Invoke(true);
      await captureRecorder.StartAsync(browserLifetime.Token);
      CaptureStatus.Text = "Kayıt açık. İşlemleri toptancının kendi ekranında yapın; her işlemden sonra Bu adımı yaptım düğmesine basın.";
    } catch (Exception error) when (error is ArgumentException or InvalidOperationException or COMException or OperationCanceledException) {
      EndCaptureRecorder();
      CaptureStatus.Text = "Kayıt başlatılamadı. " + error.Message;
    } finally {
      captureBusy = false;
      UpdateCaptureUi();
    }
  }
  /// <summary>
  /// Confirms the current capture step. A step must show at least one request and one successful
  /// response unless the user chose no photo or no new network request; the sixth confirmation
  /// stops the recorder and builds the draft.
  /// </summary>
  private async void CompleteCaptureTask(object sender, RoutedEventArgs e) {
    if (captureBusy || captureRecorder is not { } recorder) return;
    var skippedPhoto = sender == CaptureNoPhoto;
    // The no-network option counts only after the first step, so sign-in always needs real
    // traffic.
    var notNeeded = sender == CaptureNoNetwork && captureStep > 0;
    var kind = SupplierCaptureLimits.Tasks[captureStep];
    var evidence = recorder.Evidence(kind, true, skippedPhoto, notNeeded);
    if (!skippedPhoto && !evidence.NoNetwork && (evidence.Requests < 1 || evidence.Successes < 1)) {
      CaptureStatus.Text = "Bu adımda henüz başarılı ağ yanıtı yok. İşlemin sonucunu bekleyin; gerekiyorsa algılanan ek veri adresini kayda dahil edin. İşlem önbellekten yapıldıysa Yeni ağ isteği oluşmadı seçeneğini kullanabilirsiniz.";
      return;
    }
    captureTasks.Add(evidence);
    // Steps 0 to 4 move to the next task and retag the recorder so later requests count for that
    // step.
    if (captureStep < 5) {
      captureStep++;
      recorder.TaskKind = SupplierCaptureLimits.Tasks[captureStep];
      CaptureStatus.Text = "Önceki adım kullanıcı beyanıyla işaretlendi. Sıradaki işlemi yapın.";
      UpdateCaptureUi();
      return;
    }
    captureBusy = true;
    UpdateCaptureUi();
    try {
      await recorder.StopAsync();
      // Evidence is read again after stopping, so responses that finished after a step was
      // confirmed still count. A step without a success, and not marked unavailable or no-network,
      // fails the whole capture.
      var tasks = captureTasks.Select(t => recorder.Evidence(t.Kind, t.Completed, t.NotAvailable, t.NoNetwork)).ToArray();
      if (tasks.Any(t => !t.NotAvailable && !t.NoNetwork && t.Successes < 1))
        throw new InvalidOperationException("Bazı adımların ağ yanıtı tamamlanamadı. Yeni kısa bir kayıt oluşturun.");
      captureDraft = new(Guid.NewGuid(), account.Supplier,
        SupplierProfileIdentity.CleanUrl(account.PortalUrl), recorder.AllowedOrigins,
        recorder.StartedAt, DateTimeOffset.UtcNow, tasks, recorder.Archive());
      if (captureOutbox == null) throw new InvalidOperationException("Kayıt için uygulama oturumu gerekli.");
      // The draft is written to the encrypted per-user outbox before the recorder is released. If
      // saving fails, the recorder is still ended and a new recording is needed.
      captureOutbox.Save(captureDraft);
      EndCaptureRecorder();
      CaptureStatus.Text = "Temizlenmiş kayıt hazır ve bu kullanıcı için şifreli olarak saklandı. Gönder dediğinizde yalnız uygulama yöneticisine iletilecek.";
    } catch (Exception error) when (error
      is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.Security.Cryptography.CryptographicException) {
      EndCaptureRecorder();
      CaptureStatus.Text = "Kayıt yerel olarak saklanamadı. Pencereyi kapatmadan yeniden deneyin veya yeni kayıt oluşturun. " + error.Message;
    } finally {
      captureBusy = false;
      UpdateCaptureUi();
    }
  }
  /// <summary>
  /// Sends the stored draft. A receipt whose id differs from the draft's counts as failure, and the
  /// draft is removed from the outbox and memory only after a matching receipt.
  /// </summary>
  private async void SendUsageCapture(object sender, RoutedEventArgs e) {
    if (captureBusy || captureDraft is not { } draft || SendCapture == null) return;
    captureBusy = true;
    UpdateCaptureUi();
    try {
      var receipt = await SendCapture(draft);
      if (receipt.Id != draft.Id) throw new InvalidDataException("Sunucu kayıt onayı eşleşmedi.");
      captureOutbox?.Remove(draft.Id);
      captureDraft = null;
      CaptureStatus.Text = $"Kullanım kaydı yöneticinize ulaştı. Kayıt no: {receipt.Id:N}. Entegrasyon hazırlanıp test edildikten sonra kullanıma açılacak.";
    } catch (Exception error) when (error is IOException or UnauthorizedAccessException or LicenseApiException or HttpRequestException
      or TaskCanceledException or OperationCanceledException or CryptographicException or JsonException) {
      // The draft stays in memory and in the outbox, so the same record can be sent again.
      CaptureStatus.Text = "Gönderim tamamlanamadı. Temizlenmiş kayıt korunuyor; aynı kayıtla yeniden deneyebilirsiniz. " + error.Message;
    } finally {
      captureBusy = false;
      UpdateCaptureUi();
    }
  }
  private void CancelUsageCapture(object sender, RoutedEventArgs e) {
    if (captureBusy) return;
    // Asks for confirmation only when a recording or draft exists, with No as the default. With
    // nothing to lose, the panel simply closes.
    if ((captureRecorder != null || captureDraft != null) && AppMessageBox.Show(this,
      "Bu cihazdaki kullanım kaydı silinsin mi? Toptancı hesabınız ve sepetiniz değişmez.",
      "Kaydı iptal et", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
    try {
      if (captureDraft is { } draft) captureOutbox?.Remove(draft.Id);
      captureDraft = null;
      EndCaptureRecorder();
      CapturePanel.Visibility = Visibility.Collapsed;
    } catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) {
      CaptureStatus.Text = "Kayıt silinemedi. " + error.Message;
    }
  }
  /// <summary>
  /// Recomputes every capture control from captureBusy, captureRecorder, captureDraft and
  /// captureStep. It returns early while the XAML-generated panel field is still unset.
  /// </summary>
  private void UpdateCaptureUi() {
    if (CapturePanel == null) return;
    CaptureStart.IsEnabled = !captureBusy && captureRecorder == null && captureDraft == null && SendCapture != null;
    CaptureNext.IsEnabled = !captureBusy && captureRecorder != null;
    CaptureSend.IsEnabled = !captureBusy && captureDraft != null && SendCapture != null;
    CaptureCancel.IsEnabled = !captureBusy;
    CaptureOrigins.IsEnabled = !captureBusy && captureRecorder == null && captureDraft == null;
    CaptureNext.Content = captureStep == 5 ? "Bu adımı yaptım, kaydı hazırla" : "Bu adımı yaptım →";
    CaptureNoPhoto.Visibility = captureRecorder != null && captureStep == 2 ? Visibility.Visible : Visibility.Collapsed;
    CaptureNoPhoto.IsEnabled = !captureBusy;
    // The no-network option appears after the first step while the current step has recorded zero
    // requests; the false arguments only read the counts.
    CaptureNoNetwork.Visibility = captureRecorder is { } accessEvidence && captureStep > 0
      && accessEvidence.Evidence(SupplierCaptureLimits.Tasks[captureStep], false, false, false).Requests == 0
      ? Visibility.Visible : Visibility.Collapsed;
    CaptureNoNetwork.IsEnabled = !captureBusy;
    CaptureTitle.Text = captureDraft == null
      ? captureRecorder == null ? "Entegrasyon için kullanım kaydı"
        : $"{captureStep + 1}/6 · {CaptureTitles[captureStep]}"
      : "Gönderilmeyi bekleyen kullanım kaydı";
    CaptureInstructions.Text = captureRecorder != null
      ? CaptureHelp[captureStep]
      : "Kayıt yalnız siz başlattığınızda açılır. Normal kullanımınızı kaydeder; alan seçmeniz gerekmez. Ürün, fiyat, sepet ve sayfa verileri HAR olarak yöneticinize gönderilir. Şifre ve oturum değerleri temizlenir. Gönderimden önce altı adımı tamamlayın.";
    // Shows live counts while recording, the draft's summary with its HAR entry count while one
    // waits to be sent, and the limits text otherwise.
    CaptureCounts.Text = captureRecorder switch {
      { } ev => $"{ev.Count} istek · {ev.Omitted} kapsam dışı/eksik içerik" + (ev.Full ? " · Süre veya boyut sınırı doldu. Daha kısa yeni bir kayıt oluşturun." : ""),
      null when captureDraft is { } draft => $"{draft.Name} · {draft.PortalUrl} · Hazır kayıt: {draft.Har.GetProperty("log").GetProperty("entries").GetArrayLength()} istek · Gönderim sizin onayınızla yapılır.",
      _ => "İstek sayısı sınırı yok. En fazla 20 dakika ve 2 MB. Ödeme ve sipariş onayı yapmayın."
    };
    // ItemsSource is replaced only when the discovered origins differ from the list, so the user's
    // selection survives the frequent Changed events.
    var origins = captureRecorder?.DiscoveredOrigins.ToArray() ?? [];
    if (!origins.SequenceEqual(CaptureDiscovered.Items.Cast<string>()))
      CaptureDiscovered.ItemsSource = origins;
    CaptureExternalPanel.Visibility = origins.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    CaptureAllowOrigin.IsEnabled = !captureBusy;
  }
  private void AllowCaptureOrigin(object sender, RoutedEventArgs e) {
    // Adds the selected discovered origin to the recording. The recorder's ArgumentException
    // message is shown as the status.
    if (captureBusy || captureRecorder is not { } recorder || CaptureDiscovered.SelectedItem is not string origin) return;
    try {
      recorder.AllowOrigin(origin);
      CaptureStatus.Text = "Seçilen veri adresi bundan sonraki işlemler için kayda dahil edildi. Mevcut adımı toptancı ekranında tekrarlayın.";
    } catch (ArgumentException error) {
      CaptureStatus.Text = error.Message;
    }
  }
  /// <summary>
  /// Safe to call with no recorder. It unsubscribes before disposing so no UI update follows,
  /// restores the automatic-restore flag and reports that recording ended.
  /// </summary>
  private void EndCaptureRecorder() {
    if (captureRecorder is not { } recorder) return;
    recorder.Changed -= UpdateCaptureUi;
    recorder.Dispose();
    captureRecorder = null;
    suppressAutomaticRestore = captureRestore;
    CaptureRecordingChanged?.Invoke(false);
  }
  /// <summary>
  /// Runs when the window is hidden. A recording in progress is dropped, but a stored draft is
  /// kept.
  /// </summary>
  private void PauseCaptureWhenHidden() {
    if (captureRecorder == null) return;
    EndCaptureRecorder();
    CaptureStatus.Text = "Portal kapatıldığı/gizlendiği için kayıt durduruldu. Yeni kayıt başlatabilirsiniz.";
    UpdateCaptureUi();
  }
  /// <summary>
  /// Starts teaching the cart's remove control. It needs saved row settings, opens the cart with
  /// the saved opener, checks that rows can be read, then injects a remove recorder tagged with a
  /// fresh id.
  /// </summary>
  private async void BeginCartRemoveSetup(object sender, RoutedEventArgs e) {
    if (trainingStep != PortalTrainingStep.CartRemove || setupLifetime is not { } session ||
        Session is not { } browser || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    StopCartRemoveSetup();
    SaveCartRemoveButton.Visibility = Visibility.Collapsed;
    var cart = PortalCartProfiles.Local.Find(account);
    if (cart?.Rows is not { } rows) {
      SetupStatus.Text = "Önce sepetteki ürünleri okuma eğitimini tamamlayın.";
      return;
    }
    var address = new B2bPortalAddress(entry);
    var token = session.Token;
    CartRemoveSetupButton.IsEnabled = false;
    try {
      if (!await B2bPortalSearch.OpenCartViewAsync(browser, address, entry, rows, cart.Open, token)) {
        SetupStatus.Text = "Portalın sepet sayfasını açıp Silme alanını öğret’i tekrar seçin.";
        return;
      }
      var snapshot = await ReadCartRowsAsync(browser, address, rows, token);
      // The cart must show at least one row with no unreadable rows, so the user has a real sample
      // product to point at.
      if (snapshot?.Rows is not { Length: > 0 } || snapshot.Unreadable != 0) {
        SetupStatus.Text = "Sepette okunabilir bir örnek ürün gerekli. Ürün listesi yüklenince tekrar deneyin.";
        return;
      }
      var id = Guid.NewGuid().ToString("N");
      cartRemoveBrowser = browser;
      cartRemoveId = id;
      cartRemoveRows = rows;
      // The handler is attached before the script runs, so the first posted message is not missed.
      browser.WebMessageReceived += ReceiveCartRemove;
      var started = await browser.ExecuteScriptAsync(LearnedPortalCart.RemoveScript(address, rows, id)).WaitAsync(token);
      // A restart or stop during the await changes or clears the id, and then this older run must
      // not touch the status.
      if (cartRemoveId != id) return;
      // ExecuteScriptAsync returns JSON, so a script that returns true yields the text "true".
      SetupStatus.Text = started == "true"
        ? "Ürünün stok koduna tıklayıp satırdaki Sil düğmesini seçin veya ürün satırına sağ tıklayıp açılan menüden Ürün Sil’i seçin. Bu seçim ürün silmez."
        : "Silme kaydı başlatılamadı. Sepet sayfası yüklenince tekrar deneyin.";
      CartRemoveSetupButton.Content = "Silme seçimini yeniden başlat";
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
      if (setupLifetime == session) SetupStatus.Text = "Silme alanı okunamadı. Sepet sayfasını kontrol edip yeniden deneyin.";
    } finally {
      CartRemoveSetupButton.IsEnabled = true;
    }
  }
  private void ReceiveCartRemove(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    // Accepts messages only from the watched browser, for the current id, and from a page whose
    // cart route equals the saved rows route.
    if (sender != cartRemoveBrowser || cartRemoveId is not { } id || cartRemoveRows is not { } rows ||
        !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry) ||
        PortalCartProfiles.Route(new(entry), e.Source) != rows.Route) return;
    try {
      switch (LearnedPortalCart.ReadRemoveCapture(e.WebMessageAsJson, rows.Route, id)) {
        case {Kind: "code"} captured:
          SetupStatus.Text = $"Seçilen stok kodu: «{captured.Code}». Satırdaki Sil düğmesine tıklayın veya bu satıra sağ tıklayıp menüden Ürün Sil’i seçin."; break;
        case {Kind: "context-row"} captured:
          SetupStatus.Text = $"Sağ tıklanan ürün: «{captured.Code}». Açılan menüden yalnızca bu ürünü silen Ürün Sil komutunu seçin."; break;
        // Only a capture with a valid remove description and a stock code of 1 to 128 characters
        // becomes the draft and shows the save button.
        case {Kind: "remove", Remove: { } remove, Code: var code} captured when PortalCartProfiles.IsValid(remove) &&
            code is {Length: > 0 and <= 128}:
          cartRemoveDraft = remove;
          cartRemoveCode = code;
          // A remove with a context target is reached through a right-click menu; otherwise it is
          // a button inside the row.
          var method = remove.ContextTarget == null ? "Satır düğmesi" : "Sağ tık menüsü";
          SetupStatus.Text = $"Seçilen stok kodu: «{code}» · {method}: «{captured.Label}». Doğruysa silme adımını kaydedin.";
          SaveCartRemoveButton.Visibility = Visibility.Visible;
          break;
        case {Kind: "wrong-row"} captured:
          SetupStatus.Text = $"«{captured.Code}» ürününü seçtiniz. Aynı satırdaki Sil düğmesine tıklayın."; break;
        case {Kind: "invalid-code"}:
          SetupStatus.Text = "Önce silme alanını öğreteceğiniz ürünün stok koduna tıklayın."; break;
        case {Kind: "invalid-control"} captured:
          SetupStatus.Text = $"Seçilen stok kodu: «{captured.Code}». Satırdaki Sil düğmesini seçin veya satıra sağ tıklayıp Ürün Sil komutunu gösterin."; break;
        case {Kind: "invalid-menu-control"} captured:
          SetupStatus.Text = $"Seçilen stok kodu: «{captured.Code}». Menüden Ürün Sil’i seçin. Tüm Ürünleri Sil bu eğitim için kullanılamaz.";
          break;
      }
    } catch (JsonException) {
      SetupStatus.Text = "Silme alanı okunamadı. Seçimi yeniden başlatın.";
    }
  }
  /// <summary>
  /// Replays the drafted remove on the sample code in check mode before saving, and saves only when
  /// the script reports a match.
  /// </summary>
  private async void SaveCartRemoveSetup(object sender, RoutedEventArgs e) {
    if (cartRemoveDraft is not { } remove || cartRemoveRows is not { } rows || cartRemoveCode is not { } code ||
        cartRemoveBrowser is not { } browser || cartRemoveId is not { } id ||
        setupLifetime is not { } session || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    SaveCartRemoveButton.IsEnabled = false;
    try {
      if (remove.ContextTarget != null) {
        // For menu-based removal, the context menu is opened first; JSON string results arrive
        // quoted, hence the escaped quotes in the comparison.
        var opened = await browser.ExecuteScriptAsync(LearnedPortalCart.RemoveScript(new(entry), rows, null, remove, code, true, true)).WaitAsync(session.Token);
        if (id != cartRemoveId) return;
        if (opened != "\"context-opened\"") {
          SetupStatus.Text = "Seçilen ürünün sağ tık menüsü açılamadı. Silme seçimini yeniden başlatın.";
          return;
        }
      }
      var result = await browser.ExecuteScriptAsync(LearnedPortalCart.RemoveScript(new(entry), rows, null, remove, code)).WaitAsync(session.Token);
      // Menus can render late, so a missing control is retried up to 20 times at 75 ms, about 1.5
      // seconds in all, but only for menu-based removal.
      for (int attempt = 0; remove.ContextTarget != null && result == "\"missing-control\"" && attempt < 20; attempt++) {
        await Task.Delay(75, session.Token);
        result = await browser.ExecuteScriptAsync(LearnedPortalCart.RemoveScript(new(entry), rows, null, remove, code)).WaitAsync(session.Token);
        if (id != cartRemoveId) return;
      }
      if (id != cartRemoveId) return;
      if (result != "\"matched\"") {
        SetupStatus.Text = "Seçilen ürün veya silme düğmesi değişti. Silme seçimini yeniden başlatın.";
        return;
      }
      var current = PortalCartProfiles.Local.Find(account);
      // Saved only if the stored profile still has the same rows that were used to read the cart;
      // otherwise the user must recheck the rows step.
      if (current == null || current.Rows != rows || !PortalCartProfiles.Local.TrySave(current with {Remove = remove})) {
        SetupStatus.Text = "Silme adımı kaydedilemedi. Sepet satırları eğitimini kontrol edip tekrar deneyin.";
        return;
      }
      StopCartRemoveSetup();
      AdvanceTraining(PortalTrainingStep.CartRemove);
    } catch (OperationCanceledException) when (session.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
      if (id == cartRemoveId) SetupStatus.Text = "Silme düğmesi doğrulanamadı. Seçimi yeniden başlatın.";
    } finally {
      SaveCartRemoveButton.IsEnabled = true;
    }
  }
  /// <summary>
  /// Detaches the message handler, starts the page-side stop without awaiting it, and clears all
  /// removal state.
  /// </summary>
  private void StopCartRemoveSetup() {
    if (cartRemoveBrowser is { } browser && cartRemoveId is { } id) {
      browser.WebMessageReceived -= ReceiveCartRemove;
      _ = StopCartRemoveRecorderAsync(browser, id);
    }
    cartRemoveBrowser = null;
    cartRemoveId = cartRemoveCode = null;
    cartRemoveRows = null;
    cartRemoveDraft = null;
  }
  /// <summary>
  /// Script errors are swallowed because the page may already be gone.
  /// </summary>
  private static async Task StopCartRemoveRecorderAsync(CoreWebView2 browser, string id) {
    try { await browser.ExecuteScriptAsync(LearnedPortalCart.StopRemoveScript(id)); }
    catch (Exception error) when (error is COMException or InvalidOperationException) { }
  }
  /// <summary>
  /// Handles cart-rows messages in two phases: before the cart is open it looks for the cart opener
  /// on the start route, and once the cart route is known it handles code, quantity and layout
  /// captures.
  /// </summary>
  private async void ReceiveCartRows(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    if (sender is not CoreWebView2 browser) return;
    if (browser != cartRowsBrowser || cartRowsId is not { } id || setupLifetime is not { } session ||
        !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    var address = new B2bPortalAddress(entry);
    var token = session.Token;
    try {
      if (cartRowsOpen == null && cartRowsStart is { } start &&
        LearnedPortalCart.ReadCapture(e.WebMessageAsJson, address, e.Source, id) is {Kind: "cart-open", Open: { } open} &&
        open.Route == start) {
        cartRowsOpen = open;
        CartRowsPageReady("Sepet menüsü algılandı. Ürün listesi açıldığında devam edin.");
        return;
      }
      // Row captures count only when they come from the detected cart route.
      if (cartRowsRoute is not { } route || PortalCartProfiles.Route(address, e.Source) != route) return;
      switch (LearnedPortalCart.ReadRowsCapture(e.WebMessageAsJson, route, id)) {
        // A new code selection clears the quantity, because the quantity must come from the same
        // row.
        case {Kind: "code"} code:
          cartRowsSelectedCode = code.SelectedCode;
          cartRowsSelectedQuantity = null;
          SetupStatus.Text = CartRowsSelection() + "Aynı ürün satırındaki adet hücresine tıklayın.";
          break;
        case {Kind: "invalid-code"} invalidCode:
          SetupStatus.Text = (string.IsNullOrWhiteSpace(invalidCode.SelectedValue) ? "" : $"Tıklanan veri: «{invalidCode.SelectedValue}». ")
            + "Okunabilir bir stok kodu hücresi seçin.";
          break;
        case {Kind: "invalid-quantity"} invalidQuantity:
          SetupStatus.Text = CartRowsSelection()
            + (string.IsNullOrWhiteSpace(invalidQuantity.SelectedValue) ? "" : $"Tıklanan veri: «{invalidQuantity.SelectedValue}». ")
            + "Bu alan adet olarak okunamadı. Stok kodunu seçtiğiniz satırdaki mevcut adet alanına tıklayın.";
          break;
        case {Kind: "invalid-layout"} layout:
          cartRowsSelectedCode = layout.SelectedCode;
          cartRowsSelectedQuantity = layout.SelectedQuantityText
            ?? layout.SelectedQuantity?.ToString(CultureInfo.InvariantCulture);
          SetupStatus.Text = CartRowsSelection() + "Bu sepet tablosunun satır yapısı tanınamadı.";
          break;
        // A layout is tried only when it is valid and belongs to this route; the selected values
        // are shown before the rows are read.
        case {Kind: "layout", Layout: { } layout} capture when layout.Route == route && PortalCartProfiles.IsValid(layout):
          cartRowsSelectedCode = capture.SelectedCode;
          cartRowsSelectedQuantity = capture.SelectedQuantityText
            ?? capture.SelectedQuantity?.ToString(CultureInfo.InvariantCulture);
          SetupStatus.Text = CartRowsSelection() + "Sepet ürün satırlarını okuyorum…";
          var snapshot = await ReadCartRowsAsync(browser, address, layout, token);
          if (id != cartRowsId) return;
          // The preview needs at least one row and no unreadable rows. The message says whether
          // the list was missing, partly unreadable or empty.
          if (snapshot is not { Rows: { Length: > 0 }, Unreadable: 0 }) {
            SetupStatus.Text = CartRowsSelection() + (snapshot == null
              ? "Seçilen ürün listesi bulunamadı; sepet sayfası veya tablo yapısı değişmiş olabilir. "
              : snapshot.Unreadable > 0
                ? $"{snapshot.Rows.Length} satır okundu, {snapshot.Unreadable} satır okunamadı. {snapshot.Problem} "
                : "Seçilen alanların bulunduğu listede ürün satırı bulunamadı. ")
              + "Satır seçimini yeniden başlatın.";
            break;
          }
          PreviewCartRows(layout, snapshot, false);
          break;
      }
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
      if (id == cartRowsId)
        SetupStatus.Text = CartRowsSelection() + "Sepet satırları okunurken portal verisi alınamadı. Satır seçimini yeniden başlatın.";
    }
  }
  /// <summary>
  /// While the cart page has not been found yet, each successful navigation in the watched browser
  /// checks whether the new page is the cart.
  /// </summary>
  private async void CartRowsNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
    if (!e.IsSuccess || sender is not CoreWebView2 browser || browser != cartRowsBrowser ||
        cartRowsId is not { } id || setupLifetime is not { } session ||
        cartRowsRoute != null || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    try { await DetectCartPageAsync(browser, new(entry), id, session.Token); }
    catch (OperationCanceledException) { }
    catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) { }
  }
  /// <summary>
  /// Marks the page as the cart when its route is a cart route and the ready script returns true on
  /// the same source. It returns true when the id changed in the meantime, so callers stop, and
  /// false when the page is not ready.
  /// </summary>
  private async Task<bool> DetectCartPageAsync(CoreWebView2 browser, B2bPortalAddress address, string id, CancellationToken token) {
    var source = browser.Source;
    if (PortalCartProfiles.Route(address, source) is not { } route) return false;
    var ready = await browser.ExecuteScriptAsync(LearnedPortalCart.ViewReadyScript(address)).WaitAsync(token);
    if (id != cartRowsId) return true;
    if (ready != "true" || source != browser.Source || cartRowsRoute != null) return false;
    cartRowsDestination = route;
    CartRowsPageReady("Sepet sayfası algılandı. Sepet ürün listesi görünüyorsa devam edin.");
    return true;
  }
  private void CartRowsPageReady(string status) {
    SetupStatus.Text = status;
    // In the cart-page step the same button verifies the page; in the rows step it starts row
    // selection.
    SaveCartRowsButton.Content = trainingStep == PortalTrainingStep.CartPage ? "Sepet sayfasını doğrula" : "Satır seçimini başlat";
    SaveCartRowsButton.Visibility = Visibility.Visible;
  }
  /// <summary>
  /// Returns null when the browser is not on the layout's route, so callers treat a changed page
  /// the same as a missing list.
  /// </summary>
  private static async Task<LearnedPortalCart.CartRowsSnapshot> ReadCartRowsAsync(
    CoreWebView2 browser, B2bPortalAddress address, PortalCartRows layout, CancellationToken token)
  {
    if (PortalCartProfiles.Route(address, browser.Source) != layout.Route) return null;
    return LearnedPortalCart.ReadRowsSnapshot(await browser.ExecuteScriptAsync(
      LearnedPortalCart.RowsScript(address, layout.Route, null, layout)).WaitAsync(token));
  }
  private void CartRowsNotReady() => CartRowsPageReady("Sepet sayfası yüklenince tekrar deneyin.");
  /// <summary>
  /// Tries saved row layouts for the same product on this route. A layout matches when it reads
  /// rows cleanly and every row's code contains a digit; more than one match counts as no match.
  /// </summary>
  private async Task<bool> RecognizeCartRowsAsync(CoreWebView2 browser, B2bPortalAddress address,
    string route, string id, CancellationToken token)
  {
    if (PortalCartProfiles.Local.Find(account) is not { } current) return false;
    var distinctLayouts = PortalCartProfiles.Local.Candidates(account, current.Product.Route)
      .Where(profile => profile.Product == current.Product).Select(profile => profile.Rows)
      .OfType<PortalCartRows>().Where(rows => rows.Route == route && PortalCartProfiles.IsValid(rows)).Distinct();
    PortalCartRows match = null;
    LearnedPortalCart.CartRowsSnapshot preview = null;
    foreach (var layout in distinctLayouts) {
      if (await ReadCartRowsAsync(browser, address, layout, token) is not
        { Rows: { Length: > 0 }, Unreadable: 0 } snapshot || id != cartRowsId) {
        // A changed id means the setup was replaced, so true is returned to stop the caller
        // without a fallback.
        if (id != cartRowsId) return true;
        continue;
      }
      // For example, codes "AB12" and "7X" pass, but a row with code "ABC" rejects that layout.
      if (snapshot.Rows.All(row => row.Code.Any(char.IsDigit))) {
        if (match != null) return false;
        match = layout;
        preview = snapshot;
      }
    }
    if (match == null || preview == null) return false;
    PreviewCartRows(match, preview, true);
    CartRowsSetupButton.Content = "Alanları elle seç";
    return true;
  }
  /// <summary>
  /// Stores the layout as the draft and previews up to three rows as code (quantity), for example
  /// "AB12 (3) · CD9 (1)".
  /// </summary>
  private void PreviewCartRows(PortalCartRows layout, LearnedPortalCart.CartRowsSnapshot snapshot, bool reused) {
    cartRowsDraft = layout;
    cartRowsReused = reused;
    var sample = string.Join(" · ", snapshot.Rows.Take(3).Select(row => row.Code + " (" + row.DisplayQuantity + ")"));
    var mode = reused ? "Kayıtlı sepet düzeni eşleşti. " : "";
    SetupStatus.Text = CartRowsSelection()
      + $"{mode}{snapshot.Rows.Length} ürün satırı okundu. Örnek: {sample}. Doğruysa sepet satırlarını kaydedin.";
    SaveCartRowsButton.Visibility = Visibility.Visible;
    SaveCartRowsButton.Content = "Sepet satırlarını kaydet";
  }
  /// <summary>
  /// Detaches both handlers, asks the page to drop its recorders, and clears the whole rows state.
  /// </summary>
  private void StopCartRowsSetup() {
    if (cartRowsBrowser is { } browser && cartRowsId is { } id) {
      browser.WebMessageReceived -= ReceiveCartRows;
      browser.NavigationCompleted -= CartRowsNavigationCompleted;
      _ = RemoveCartRowsRecorderAsync(browser, id);
    }
    cartRowsBrowser = null;
    cartRowsRoute = cartRowsId = null;
    cartRowsStart = null;
    cartRowsDestination = null;
    cartRowsOpen = null;
    cartRowsDraft = null;
    cartRowsManual = cartRowsReused = false;
    cartRowsSelectedCode = null;
    cartRowsSelectedQuantity = null;
  }
  /// <summary>
  /// Builds the prefix for status lines, for example «AB12» with quantity 3 gives the code, a
  /// separator, the quantity and a line break. It is empty when no code is chosen.
  /// </summary>
  private string CartRowsSelection() => string.IsNullOrWhiteSpace(cartRowsSelectedCode)
    ? "" : $"Seçilen stok kodu: «{cartRowsSelectedCode}»" + (cartRowsSelectedQuantity is { } quantity ? $" · Seçilen adet: {quantity}.\n" : ".\n");
  private static async Task RemoveCartRowsRecorderAsync(CoreWebView2 browser, string id) {
    // Both stop scripts are joined into one call, so the page loses the rows recorder and the cart
    // recorder together.
    try { await browser.ExecuteScriptAsync(LearnedPortalCart.StopRowsScript(id) + LearnedPortalCart.StopScript(id)); }
    catch (Exception error) when (error is COMException or InvalidOperationException) { }
  }
  /// <summary>
  /// Starts add-to-cart training on a page the cart profiles recognise. Unless the user is
  /// retraining or repairing, it first tries saved products in check mode and offers the single one
  /// that matches.
  /// </summary>
  private async void BeginCartSetup(object sender, RoutedEventArgs e) {
    if (setupLifetime is null || trainingStep != PortalTrainingStep.CartAdd) return;
    var browser = Session;
    if (browser is null || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry) ||
        PortalCartProfiles.Route(new(entry), browser.Source) is not { } route) {
      SetupStatus.Text = "Portalda oturum açın, ardından sepet kaydını başlatın."; return;
    }
    // Read before StopCartSetup resets it: after a recognised product was offered, the next click
    // skips recognition and goes straight to manual teaching.
    var reusedProduct = cartProductReused;
    StopCartSetup();
    ConfirmCartSetupButton.Visibility = Visibility.Collapsed;
    var session = setupLifetime;
    var token = session.Token;
    var address = new B2bPortalAddress(entry);
    if (!reusedProduct && !retrainAll && trainingRepair != PortalTrainingStep.CartAdd) {
      CartSetupButton.IsEnabled = false;
      try {
        var source = browser.Source;
        PortalCartProduct match = null;
        foreach (var product in PortalCartProfiles.Local.Candidates(account, route).Select(profile => profile.Product).Distinct()) {
          var result = await browser.ExecuteScriptAsync(LearnedPortalCart.AddScript(address, product, "", 0, false, null, null, true, true, false, null)).WaitAsync(token);
          if (result == "\"matched\"" && browser.Source == source) {
            // Two matching saved products make the choice ambiguous, so none is offered.
            if (match != null) { match = null; break; }
            match = product;
          }
        }
        // The match is used only if the session and page are unchanged after the awaited checks.
        if (match != null && setupLifetime == session && browser.Source == source) {
          cartProduct = match; cartProductReused = true;
          ConfirmCartSetupButton.Content = "Tanınan ekleme adımını kullan";
          ConfirmCartSetupButton.Visibility = Visibility.Visible;
          CartSetupButton.Content = "Elle öğret";
          SetupStatus.Text = "Bu panelin adet alanı ve Sepete Ekle düğmesi kayıtlı bir panelle eşleşti.";
          return;
        }
      } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        return;
      } catch (Exception error) when (error is COMException or InvalidOperationException) {
      } finally {
        CartSetupButton.IsEnabled = true;
      }
    }
    if (setupLifetime != session) return;
    CartSetupButton.Content = "Sepet kaydını baştan başlat";
    SetupStatus.Text = "Adet penceresini portalın kendi yöntemiyle açın: satırdaki sepet düğmesine basın veya satıra çift tıklayın. Sonra adet alanını ve pencere içindeki Sepete Ekle düğmesini gösterin. Eğitim son tıklamayı kaydeder; ürünü eklemez.";
    cartRecorder = browser;
    cartRecorderId = Guid.NewGuid().ToString("N");
    // An injected recorder is lost on navigation, so it is re-armed on every new document until
    // the setup stops.
    browser.DOMContentLoaded += CartDocumentLoaded;
    browser.WebMessageReceived += ReceiveCartCapture;
    await ArmCartRecorderAsync(browser, reportFailure: true);
  }
  private async void CartDocumentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e) {
    if (sender is CoreWebView2 browser && browser == cartRecorder)
      await ArmCartRecorderAsync(browser);
  }
  /// <summary>
  /// Injects the cart recorder for the current id, in product mode until the product is known and
  /// complete mode after. Failures are reported only for the first arm, and only while the id is
  /// still current.
  /// </summary>
  private async Task ArmCartRecorderAsync(CoreWebView2 browser, bool reportFailure = false) {
    if (cartRecorderId is not { } id || setupLifetime is not { } session ||
        !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    var address = new B2bPortalAddress(entry);
    var mode = cartProduct == null ? "product" : "complete";
    var token = session.Token;
    try {
      var started = await browser.ExecuteScriptAsync(LearnedPortalCart.ScriptFor(address, id, mode)).WaitAsync(token);
      if (started != "true" && reportFailure && cartRecorderId == id)
        SetupStatus.Text = "Sepet kaydı başlatılamadı. Portal yüklenince yeniden deneyin.";
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException) {
      if (reportFailure && cartRecorderId == id)
        SetupStatus.Text = "Sepet alanları okunamadı. Portal yüklenince yeniden deneyin.";
    }
  }
  private void ReceiveCartCapture(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    if (cartRecorderId is not { } id || sender is not CoreWebView2 browser || browser != cartRecorder ||
        !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    try {
      var captured = LearnedPortalCart.ReadCapture(e.WebMessageAsJson, new(entry), e.Source, id);
      switch (captured?.Kind) {
        // Progress messages apply only while the product is still unknown; the first product
        // capture is kept and the recorder is re-armed in complete mode.
        case "cart-quantity" when cartProduct == null:
          SetupStatus.Text = "Örnek adedi girip aynı satırdaki veya penceredeki Sepete Ekle düğmesine tıklayın. Eğitim bu tıklamayı kaydedecek.";
          break;
        case "cart-unidentified" when cartProduct == null:
          SetupStatus.Text = "Alanlar eşleştirilemedi. Aynı ürün satırında önce adet alanını, sonra Sepete Ekle düğmesini seçin.";
          break;
        case "cart-product" when cartProduct == null:
          cartProduct = captured.Product;
          SetupStatus.Text = "Adet alanı ve Sepete Ekle düğmesi bulundu. Ekleme adımlarını kaydedip sepet sayfasına geçin.";
          ConfirmCartSetupButton.Content = "Ekleme adımlarını kaydet";
          ConfirmCartSetupButton.Visibility = Visibility.Visible;
          _ = ArmCartRecorderAsync(browser);
          break;
      }
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
    }
  }
  /// <summary>
  /// Saves the captured add step. With no stored profile or when retraining, it starts a new
  /// profile; otherwise it keeps the stored rows and removal and replaces only the product.
  /// </summary>
  private void ConfirmCartSetup(object sender, RoutedEventArgs e) {
    if (cartProduct is not { } product || setupLifetime is null || trainingStep != PortalTrainingStep.CartAdd) return;
    var current = PortalCartProfiles.Local.Find(account);
    var profile = current is null || retrainAll
      ? new PortalCartProfile(PortalSearchProfiles.Key(account)) with {Product = product, Reused = cartProductReused}
      : current with {Product = product, Reused = cartProductReused};
    if (!PortalCartProfiles.Local.TrySave(profile)) {
      SetupStatus.Text = "Sepet profili kaydedilemedi. Yerel profil dosyasına erişimi kontrol edin."; return;
    }
    StopCartSetup();
    // Repairing the add step when rows already exist ends training; otherwise the normal next step
    // follows.
    if (trainingRepair == PortalTrainingStep.CartAdd && profile.Rows != null)
      ShowTrainingStep(PortalTrainingStep.Complete);
    else AdvanceTraining(PortalTrainingStep.CartAdd);
  }
  /// <summary>
  /// Clears the fields before detaching, so late messages already fail the id and browser checks.
  /// </summary>
  private void StopCartSetup() {
    var browser = cartRecorder;
    var id = cartRecorderId;
    cartRecorder = null;
    cartRecorderId = null;
    cartProduct = null;
    cartProductReused = false;
    if (browser == null || id == null) return;
    browser.DOMContentLoaded -= CartDocumentLoaded;
    browser.WebMessageReceived -= ReceiveCartCapture;
    _ = RemoveCartRecorderAsync(browser, id);
  }
  private static async Task RemoveCartRecorderAsync(CoreWebView2 browser, string id) {
    try { await browser.ExecuteScriptAsync(LearnedPortalCart.StopScript(id)); }
    catch (Exception error) when (error is COMException or InvalidOperationException) { }
  }
  /// <summary>
  /// Opens a modal JSON editor for the drafted search layout. Edits go into the draft only, which
  /// still has to pass verification with a different product.
  /// </summary>
  private void EditSearchMapping(object sender, RoutedEventArgs e) {
    if (!SharedSupplierCatalog.IsTraining(account) || setupBusy) return;
    if (setupDraft?.Layout is not { } layout) {
      SetupStatus.Text = "Önce bir ürün araması kaydedin. Ardından okunan HTML/JSON alan eşleştirmelerini düzenleyebilirsiniz.";
      return;
    }
    var panel = new DockPanel {Margin = new(12)};
    var help = new TextBlock {
      Text = "HTML / JSON incele ile canlı veriyi kontrol edin. JSON için JsonRows.Collection ve Code, Price, Stock, Description, Brand, Oem alanlarını; HTML için DomRows sütunlarını düzenleyin. Bu taslak ancak farklı ürünle doğrulandıktan sonra kaydedilir.",
      TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12)};
    DockPanel.SetDock(help, Dock.Top); panel.Children.Add(help);
    var save = new Button {Content = "Taslağa uygula ve doğrulamaya dön", Padding = new(12)};
    DockPanel.SetDock(save, Dock.Bottom); panel.Children.Add(save);
    var input = new TextBox {
      Text = JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }),
      AcceptsReturn = true, AcceptsTab = true, FontFamily = new("Consolas"),
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Auto};
    panel.Children.Add(input);
    var dialog = new Window {
      Owner = this, Title = "Arama alan eşleştirmeleri", Width = 820, Height = 650, Content = panel,
      WindowStartupLocation = WindowStartupLocation.CenterOwner};
    save.Click += (_, _) => {
      try {
        var parsed = JsonSerializer.Deserialize<PortalSearchLayout>(input.Text) ??
          throw new JsonException();
        // A layout needs a field and some way to submit (a command, Enter or auto-search); JSON
        // rows, if present, need a collection, a code and a path.
        if (parsed.Field == null || parsed.Command == null && !parsed.UseEnter && !parsed.AutoSearch ||
            parsed.JsonRows is { } jsonRows && (jsonRows.Collection == null ||
              string.IsNullOrWhiteSpace(jsonRows.Code) || string.IsNullOrWhiteSpace(jsonRows.Path)))
          throw new JsonException("Arama alanı, gönderme yöntemi ve ürün eşleştirmelerini kontrol edin.");
        setupDraft = setupDraft with {Layout = parsed};
        SetupStatus.Text = "Alan eşleştirmeleri taslağa uygulandı. Farklı bir ürün koduyla Doğrula ve kaydet'i kullanın.";
        dialog.Close();
      } catch (JsonException error) { help.Text = "Eşleştirme okunamadı: " + error.Message; }
    };
    dialog.ShowDialog();
  }
  /// <summary>
  /// Saves a profile that marks this portal as having no product photos, with route "/", and moves
  /// training on.
  /// </summary>
  private void SkipProductPhoto(object sender, RoutedEventArgs e) {
    if (trainingStep != PortalTrainingStep.Photo || setupLifetime == null || setupBusy || photoAttempt != null) return;
    if (!PortalPhotoTraining.Save(new PortalPhotoProfile(PortalSearchProfiles.Key(account), "/", null, true))) {
      SetupStatus.Text = "Görsel bulunmadığı bilgisi kaydedilemedi. Tekrar deneyin."; return;
    }
    photoDraft = null; photoSample = photoSampleSource = null;
    AdvanceTraining(PortalTrainingStep.Photo);
    Status.Text = "Bu panelde görsel bulunmadığı kaydedildi; görsel eğitimi atlandı.";
  }
  private void CancelPhotoSetup(object sender, RoutedEventArgs e) {
    CancelPhotoSetupButton.IsEnabled = false;
    SetupStatus.Text = "Görsel kaydı iptal ediliyor…";
    // The running RecordProductPhoto catches the cancellation and resets its buttons.
    photoAttempt?.Cancel();
  }
  /// <summary>
  /// Photo training in two passes: the first records which control opens the photo for one code,
  /// and the second replays that control for a different code and must get a different image before
  /// the profile is saved.
  /// </summary>
  private async void RecordProductPhoto(object sender, RoutedEventArgs e) {
    var code = SmartProductCode.Normalize(SetupCode.Text);
    if (setupBusy || photoAttempt != null || setupLifetime is not { } session || Session is not { } browser
      || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    // The code must be valid and differ from the first sample, so the second pass checks a
    // different product.
    if (!SmartProductCode.IsCode(code) || code == photoSample) {
      SetupStatus.Text = "Portal satırındaki tam stok kodunu girin. Doğrulama için farklı bir ürün seçin.";
      return;
    }
    var address = new B2bPortalAddress(entry);
    var route = PortalSearchProfiles.Route(address, browser.Source, true);
    // Both passes must run on a signed-in results route that matches the first pass's route.
    if (route == null || address.IsLoginPage(browser.Source) || photoDraft is { } previous && !PortalPhotoTraining.SameRoute(previous.Route, route)) {
      SetupStatus.Text = "Oturum açıkken kaydı aldığınız ürün sonuç ekranını açın.";
      return;
    }
    setupBusy = true;
    // Linked to the session, so closing training also cancels the attempt; the finally block
    // clears photoAttempt only if it still holds this attempt.
    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
    photoAttempt = attempt;
    var token = attempt.Token;
    PhotoSetupButton.IsEnabled = NoPhotoSetupButton.IsEnabled = SetupCode.IsEnabled = false;
    CancelPhotoSetupButton.Visibility = Visibility.Visible;
    CancelPhotoSetupButton.IsEnabled = true;
    var verification = photoDraft != null;
    SetupStatus.Text = verification ? "İkinci ürünün görseli kontrol ediliyor…"
      : "Şimdi portalda bu stok koduna ait satırın görsel düğmesine tıklayın.";
    try {
      string failure = null;
      var captured = await PortalPhotoTraining.ReadPhotoAsync(browser, address, code, route,
        photoDraft?.Control, token, null, message => failure = message);
      token.ThrowIfCancellationRequested();
      if (setupLifetime != session) return;
      if (captured == null) {
        SetupStatus.Text = failure ?? "Ürün fotoğrafı doğrulanamadı. Fotoğraf kaydını yeniden başlatın.";
        return;
      }
      // The same image for two products suggests a generic placeholder, so the control is not
      // trusted.
      if (verification && captured.Source == photoSampleSource) {
        SetupStatus.Text = "Portal iki ürün için aynı görseli döndürdü. Görseli farklı bir ürünle tekrar deneyin.";
        return;
      }
      var inline = ProductThumbnails.DecodeInline(captured.Source);
      // Sources that are not inline data are loaded through the browser from a preview address
      // derived from the portal entry.
      if (inline == null && ProductThumbnails.PreviewAddress(captured.Source, entry) is { } preview)
        inline = (await ProductThumbnails.LoadAsync([preview], address, browser, token, true))
          .GetValueOrDefault(preview);
      token.ThrowIfCancellationRequested();
      if (setupLifetime != session) return;
      if (inline == null) {
        SetupStatus.Text = "Düğme bulundu ancak portalın açtığı fotoğraf okunamadı.";
        return;
      }
      PhotoTrainingPreview.Source = inline;
      PhotoTrainingPreview.Visibility = Visibility.Visible;
      if (!verification) {
        photoDraft = new PortalPhotoProfile(PortalSearchProfiles.Key(account), route, captured.Control, false);
        photoSample = code;
        photoSampleSource = captured.Source;
        SetupCode.Clear();
        PhotoSetupButton.Content = "Farklı ürünle doğrula";
        SetupStatus.Text = $"«{code}» ürününün açılan fotoğrafı okundu; önizlemesi yukarıda. " +
          "Portalda fotoğrafı kapatın, farklı bir ürün arayın ve onun stok kodunu girin.";
        return;
      }
      if (!PortalPhotoTraining.Save(photoDraft)) {
        SetupStatus.Text = "Görsel profili kaydedilemedi."; return;
      }
      photoDraft = null;
      photoSample = null;
      photoSampleSource = null;
      AdvanceTraining(PortalTrainingStep.Photo);
      Status.Text = "Ürün görseli iki farklı ürünle doğrulandı.";
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
      // The cancel message is shown only when the user cancelled; closing the session or the
      // window stays silent.
      if (setupLifetime == session && !browserLifetime.IsCancellationRequested)
        SetupStatus.Text = "Görsel kaydı iptal edildi. Önceki eğitimler korunuyor; yeniden deneyebilirsiniz.";
    } finally {
      if (photoAttempt == attempt) photoAttempt = null;
      if (setupLifetime == session) {
        setupBusy = false;
        PhotoSetupButton.IsEnabled = NoPhotoSetupButton.IsEnabled = SetupCode.IsEnabled = true;
        CancelPhotoSetupButton.Visibility = Visibility.Collapsed;
      }
    }
  }
  private void OpenSearchSetup(object sender, RoutedEventArgs e) => ShowTraining();
  private void CloseSearchSetup(object sender, RoutedEventArgs e) => StopSearchSetup();
  /// <summary>
  /// Ends the training session. setupLifetime is nulled before it is cancelled, so pending handlers
  /// fail their session checks, and then every recorder and draft is cleared.
  /// </summary>
  private void StopSearchSetup() {
    var lifetime = setupLifetime;
    setupLifetime = null;
    lifetime?.Cancel(); lifetime?.Dispose();
    photoAttempt?.Cancel();
    photoAttempt = null;
    CancelPhotoSetupButton.Visibility = Visibility.Collapsed;
    StopSignInSetup();
    StopCartRowsSetup();
    StopCartRemoveSetup();
    StopCartSetup();
    photoDraft = null;
    photoSample = null;
    photoSampleSource = null;
    NoPhotoSetupButton.IsEnabled = PhotoSetupButton.IsEnabled = true;
    _ = StopRecorderAsync();
    setupDraft = null; setupSample = null; setupNavigation = null; setupBusy = false;
    retrainAll = false;
    trainingRepair = null;
    SetupCode.Clear();
    SetupPanel.Visibility = Visibility.Collapsed;
    SetupNext.IsEnabled = SetupCode.IsEnabled = true;
  }
  /// <summary>
  /// Clears recorder fields before awaiting the page-side stop, so a new recording can start right
  /// away.
  /// </summary>
  private async Task StopRecorderAsync() {
    recorderAttempt?.Cancel();
    recorderAttempt = null;
    var id = recorderId;
    var script = recorderScriptId;
    recorderId = recorderScriptId = recorderStart = null;
    recorderResults?.Dispose();
    recorderResults = null;
    recorderSteps.Clear();
    if (id == null || Session is not { } browser) return;
    try {
      browser.WebMessageReceived -= ReceiveRecordingEvent;
      if (script != null) browser.RemoveScriptToExecuteOnDocumentCreated(script);
      await LearnedPortalSearch.StopRecorderAsync(browser, id);
    } catch (Exception error) when (error is COMException or InvalidOperationException) { }
  }
  /// <summary>
  /// Starts the search recorder on a signed-in same-origin page. It tries to open the portal's
  /// search screen itself, prepares the JSON response watcher, then injects the recorder both for
  /// future documents and into the current one.
  /// </summary>
  private async Task StartRecordingAsync() {
    if (setupBusy || recorderId != null || setupLifetime is not { } session) return;
    var browser = Session;
    if (browser == null || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) {
      SetupStatus.Text = "Portal yükleniyor. Açıldığında kaydı başlatın."; return;
    }
    var address = new B2bPortalAddress(entry);
    if (!address.IsSameOrigin(browser.Source) || address.IsLoginPage(browser.Source)) {
      SetupStatus.Text = "Portalda oturum açın ve ana sayfadayken kaydı başlatın."; return;
    }
    setupBusy = true;
    SetupNext.IsEnabled = false;
    SetupStatus.Text = "Kayıt başlatılıyor…";
    var token = session.Token;
    try {
      var observation = await PortalSignIn.ReadPageAsync(browser, address, token);
      // Credentials and blocked pages count as not signed in even when the address looked valid.
      if (observation.Page is PortalPage.Credentials or PortalPage.Blocked) {
        SetupStatus.Text = "Portalda oturum açın ve ana sayfadayken kaydı başlatın."; return;
      }
      var menu = await PortalMenuDiscovery.FindAsync(browser, address, false, token);
      var start = PortalSearchProfiles.Route(address, browser.Source, true);
      var autoOpened = false;
      if (menu != null) {
        var targetRoute = PortalSearchProfiles.Route(address, menu.AbsoluteUri, false);
        // When the found menu already points at the current route, no navigation is needed;
        // otherwise the start route is read again after navigating.
        var alreadyOpen = start == targetRoute ||
          (await B2bPortalSearch.NavigateToSearch(browser, menu, token)).Item1;
        if (alreadyOpen) {
          start = PortalSearchProfiles.Route(address, browser.Source, true);
          autoOpened = start == targetRoute;
        }
      }
      token.ThrowIfCancellationRequested();
      if (start == null) {
        SetupStatus.Text = "Arama bağlantısı otomatik bulunamadı. Portalda Arama ekranını açıp öğrenmeyi yeniden başlatın.";
        return;
      }
      var id = Guid.NewGuid().ToString("N");
      recorderId = id;
      recorderStart = start;
      recorderResults = new PortalJsonResults(browser, address);
      await recorderResults.PrepareAsync(token);
      browser.WebMessageReceived += ReceiveRecordingEvent;
      var script = LearnedPortalSearch.RecorderScript(address, id);
      var scriptId = await browser.AddScriptToExecuteOnDocumentCreatedAsync(script);
      // If the setup was cancelled or replaced while the script was being added, the script is
      // removed again at once.
      if (token.IsCancellationRequested || recorderId != id) {
        browser.RemoveScriptToExecuteOnDocumentCreated(scriptId); return;
      }
      recorderScriptId = scriptId;
      if (await browser.ExecuteScriptAsync(script).WaitAsync(token) != "true") {
        await StopRecorderAsync(); SetupStatus.Text = "Kayıt başlatılamadı. Portal yüklenince tekrar deneyin."; return;
      }
      SetupNext.Visibility = Visibility.Collapsed;
      TrainingRestart.Content = "Arama kaydını yeniden başlat";
      TrainingRestart.Visibility = Visibility.Visible;
      SetupStatus.Text = autoOpened
        ? "Arama bağlantısı otomatik bulundu. Portalda örnek bir parça kodu arayın."
        : "Arama bağlantısı otomatik bulunamadı. Portalın Arama veya Ürün Ara bağlantısına tıklayıp örnek bir parça kodu arayın.";
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException or TimeoutException) {
      await StopRecorderAsync();
      if (setupLifetime == session) SetupStatus.Text = "Kayıt başlatılamadı. Portalı kontrol edip yeniden deneyin.";
    } finally {
      if (setupLifetime == session) {
        setupBusy = false;
        SetupNext.IsEnabled = true;
      }
    }
  }
  /// <summary>
  /// Handles recorder messages. Navigation steps and field hints only update state; a search
  /// message drafts a profile from whichever result source, DOM rows or JSON, answers first.
  /// </summary>
  private async void ReceiveRecordingEvent(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    if (recorderId is not { } id || recorderStart is not { } start || setupLifetime is not { } session ||
        Session is not { } browser || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    var address = new B2bPortalAddress(entry);
    if (!address.IsSameOrigin(e.Source)) return;
    var token = session.Token;
    try {
      if (LearnedPortalSearch.ReadRecordingEvent(e.WebMessageAsJson) is not { } message
        || message.Id != id || PortalSearchProfiles.Route(address, e.Source, true) != message.Route) return;
      // While an attempt is being read, only a newer search is accepted, and it replaces the
      // running attempt.
      if (setupBusy && message.Kind != "search") return;
      if (message.Kind == "navigation" && message.Step is { } step && step.Route == message.Route
        && recorderSteps.Count < 12 && (recorderSteps.Count == 0 || recorderSteps[^1] != step)) {
        recorderSteps.Add(step);
        SetupStatus.Text = "2/2 · Arama menüsü adımı kaydedildi. Örnek parça kodunu arayın.";
        return;
      }
      if (message.Kind == "field") {
        SetupStatus.Text = "Arama alanı algılandı. Kodu yazın veya yapıştırın; portal otomatik aramıyorsa Ara veya Enter kullanın.";
        return;
      }
      if (message.Kind == "unidentified") {
        SetupStatus.Text = "Bu arama kontrolü tanımlanamadı. Portalın Ara düğmesini veya Enter tuşunu deneyin.";
        return;
      }
      if (message.Kind != "search" || message.Before is not { } before || message.Controls is not { } controls
        || message.Sample is not { } sample || sample.Length is < 3 or > 100 || before.Route != message.Route) return;
      recorderAttempt?.Cancel();
      using var attemptLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
      recorderAttempt = attemptLifetime;
      var attemptVersion = ++recorderAttemptVersion;
      token = attemptLifetime.Token;
      setupBusy = true;
      var steps = recorderSteps.ToArray();
      SetupStatus.Text = "Arama kaydedildi. Portalın yeni ürün listesini okuyorum…";
      // The page's start time is trusted only within the last 5 seconds: one sent 2 s ago is used,
      // while one 10 s old or in the future falls back to now.
      var started = message.Started >= DateTimeOffset.UtcNow.AddSeconds(-5).ToUnixTimeMilliseconds()
        && message.Started <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        ? DateTimeOffset.FromUnixTimeMilliseconds(message.Started) : DateTimeOffset.UtcNow;
      try {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Both result readers share a 20 s limit, and the first to finish decides the layout.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var dom = LearnedPortalSearch.WaitForResultsAsync(browser, address, before, null, null,
          timeout.Token, sample);
        var json = recorderResults.WaitAsync(started, null, timeout.Token);
        string source;
        PortalSearchLayout layout;
        string resultRoute;
        IReadOnlyList<LearnedPortalSearch.Row> rows;
        try {
          if (await Task.WhenAny(dom, json) == dom) {
            // A DOM result without columns ends the attempt without a draft.
            if (await dom is not { Columns: { } columns } snapshot) return;
            layout = CreateLayout(controls, columns) with {DomRows = snapshot.DomRows};
            rows = snapshot.Rows;
            resultRoute = snapshot.Route;
            source = "Ürün satırı";
          } else {
            var learnedJson = await json;
            // JSON results use the "json" marker for the code, price and stock columns, and the
            // learned mapping carries the fields.
            layout = new PortalSearchLayout(controls.Field, controls.Command, "json", "json", "json",
              null, null, null, controls.UseEnter, null, learnedJson.Mapping, null, controls.AutoSearch);
            rows = learnedJson.Rows;
            resultRoute = null;
            source = "JSON ürün verisi";
          }
        } finally { timeout.Cancel(); }
        setupDraft = new PortalSearchProfile(PortalSearchProfiles.Key(account), before.Route, layout, resultRoute,
          start, steps, message.HasQuery);
        setupSample = SmartProductCode.Normalize(sample);
        var preview = rows.FirstOrDefault();
        // The recorder is stopped once a draft exists; verification then runs the learned steps
        // with a new code.
        await StopRecorderAsync();
        if (setupLifetime != session) return;
        SetupCode.Visibility = Visibility.Visible;
        SetupNext.Visibility = Visibility.Visible;
        SetupNext.Content = "Doğrula ve kaydet";
        SetupStatus.Text = preview == null
          ? $"Arama yanıtı okundu. Portal boş ürün listesi döndürdü.\nFarklı bir arama metni girin. TedarikçiPlus aramayı öğrendiği adımlarla çalıştırıp yeni sonuç listesini okuyacak."
          : $"{source} okundu · {rows.Count} satır · {preview.Code} · Fiyat: {Display(preview.Price)} · Stok: {Display(preview.Stock)}\nFarklı bir arama metni girin. TedarikçiPlus aramayı öğrendiği adımlarla çalıştırıp yeni sonuç listesini okuyacak.";
        SetupCode.Focus();
      } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
        SetupStatus.Text = "Arama kaydedildi ancak bu aramaya ait yeni ürün listesi okunamadı. Portalda sonuçların yüklendiğini kontrol edip tekrar deneyin.";
      } finally {
        // Only the latest attempt of the same session clears busy and its own token source.
        if (setupLifetime == session && recorderAttemptVersion == attemptVersion) {
          if (recorderAttempt == attemptLifetime) recorderAttempt = null;
          setupBusy = false;
        }
      }
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
      if (setupLifetime == session) SetupStatus.Text = "Portalın araması okunamadı. Portalda başka bir ürün arayın.";
    }
  }
  /// <summary>
  /// Completes the search step without recording when the page already fits. It can open a known
  /// search route, accept the built-in search bar, or match a saved layout that needs no steps or
  /// query.
  /// </summary>
  private async Task RecognizeSearchSetupAsync(CoreWebView2 browser, B2bPortalAddress address,
    PortalObservation observation, CancellationToken cancellation)
  {
    if (trainingStep != PortalTrainingStep.Search || trainingRepair == PortalTrainingStep.Search || retrainAll ||
        setupBusy || recorderId != null || setupDraft != null ||
        setupLifetime is not { } session || observation.Page != PortalPage.SignedIn ||
        PortalSearchProfiles.Route(address, browser.Source, false) is not { } route) return;
    var profiles = PortalSearchProfiles.Local.Read();
    var seenRoute = PortalSearchProfiles.Route(address, observation.SearchPage?.AbsoluteUri, false);
    // Navigates to a seen search route when the current page cannot search. setupNavigation keeps
    // this from repeating for the same route.
    if (!observation.CanSearch && seenRoute != null && seenRoute != route && seenRoute != setupNavigation &&
        (seenRoute == address.SearchPage.PathAndQuery || profiles.Any(profile => profile.Route == seenRoute))) {
      setupNavigation = seenRoute;
      browser.Navigate(new Uri(new Uri(account.PortalUrl), seenRoute).AbsoluteUri);
      return;
    }
    if (observation.CanSearch && route == address.SearchPage.AbsolutePath) {
      // A built-in search page is accepted when a specific element exists on the page and nothing
      // changed during the check.
      if (await browser.ExecuteScriptAsync("!!document.querySelector('.searchBarB2')").WaitAsync(cancellation) == "true"
        && setupLifetime == session && !setupBusy && recorderId == null
        && PortalSearchProfiles.Route(address, browser.Source, false) == route)
        FinishSetup(new PortalSearchProfile(PortalSearchProfiles.Key(account), route));
      return;
    }
    // Only layouts that need no navigation steps, no query string and no separate result route can
    // be checked against the live page.
    var candidates = profiles.Where(profile => profile.Route == route && profile.Layout != null &&
      (profile.Steps?.Length ?? 0) == 0 && !profile.SearchHasQuery && (profile.ResultRoute ?? route) == route).ToArray();
    if (candidates.Length == 0) return;
    var seen = await LearnedPortalSearch.ReadAsync(browser, address, route, cancellation);
    if (setupLifetime == session && !setupBusy && recorderId == null && seen is { Controls: { } seenControls, Columns: { } seenColumns }) {
      var layout = CreateLayout(seenControls, seenColumns) with {DomRows = seen.DomRows};
      if (candidates.Any(profile => profile.Layout == layout))
        FinishSetup(new PortalSearchProfile(PortalSearchProfiles.Key(account), route, layout));
    }
  }
  /// <summary>
  /// Saves the search profile, remembers the account's sign-in, and either returns to the repaired
  /// flow after sign-in or moves to the next step.
  /// </summary>
  private void FinishSetup(PortalSearchProfile profile) {
    if (!PortalSearchProfiles.Local.TrySave(profile)) {
      SetupStatus.Text = "Arama profili kaydedilemedi. Yerel profil dosyasına erişimi kontrol edin."; return;
    }
    PortalSignIn.Remember(account);
    setupDraft = null;
    setupSample = null;
    SetupCode.Clear();
    SetPage(PortalPage.SignedIn, "Ürün araması doğrulandı.");
    if (trainingRepair == PortalTrainingStep.Search && !retrainAll) {
      trainingRepair = null;
      AdvanceTraining(PortalTrainingStep.SignIn);
      return;
    }
    AdvanceTraining(PortalTrainingStep.Search);
  }
  /// <summary>
  /// Merges recorded controls and columns into a layout. DomRows are added by the callers.
  /// </summary>
  private static PortalSearchLayout CreateLayout(LearnedPortalSearch.Controls controls, LearnedPortalSearch.Columns columns) =>
    new(controls.Field, controls.Command, columns.Code, columns.Price, columns.Stock, columns.Description, columns.Brand, columns.Oem,
      controls.UseEnter, Warehouses: columns.Warehouses, AutoSearch: controls.AutoSearch);
  private static string Display(string value) => string.IsNullOrWhiteSpace(value) ? "Okunamadı" : value;
  /// <summary>
  /// Starts sign-in field training on the login form. When the user is signed in or the page is not
  /// usable, it asks for sign-out and may navigate to the login address.
  /// </summary>
  private async void BeginSignInSetup(object sender, RoutedEventArgs e) {
    if (trainingStep != PortalTrainingStep.SignIn || setupLifetime == null || Session is not { } browser
      || !SupplierAccount.TryPortalUri(account.PortalUrl, out var login)) return;
    var address = new B2bPortalAddress(login);
    if (!documentAvailable || !address.IsSameOrigin(browser.Source) || IsReady) {
      SetupStatus.Text = "Portalda oturum açıksa portalın çıkış düğmesiyle çıkın. Giriş ekranı açıldığında Alanları öğret’i seçin.";
      if (documentAvailable && !address.CanUseLoginForm(browser.Source)) browser.Navigate(login.AbsoluteUri);
      return;
    }
    StopSignInSetup();
    var parsed = new Uri(browser.Source);
    signInRoute = parsed.AbsolutePath;
    // The route must pass the profile route check before any control is recorded.
    if (!PortalSignInProfiles.IsRoute(signInRoute))
    {
      SetupStatus.Text = "Giriş sayfasının adresi kaydedilemedi. Kayıtlı portal giriş adresini kontrol edin.";
      return;
    }
    signInRecorderId = Guid.NewGuid().ToString("N");
    browser.WebMessageReceived += ReceiveSignInControl;
    browser.DOMContentLoaded += SignInDocumentLoaded;
    await SetSignInStageAsync("customer");
  }
  private async void SkipSignInField(object sender, RoutedEventArgs e)
  {
    // The user field can be skipped only when a customer field was chosen, so at least one
    // identifier field stays.
    if (signInStage == "customer") await SetSignInStageAsync("user");
    else if (signInStage == "user" && signInCustomer != null) await SetSignInStageAsync("password");
  }
  /// <summary>
  /// Sets the stage, updates the skip and verify buttons and the instructions, then re-arms the
  /// page recorder for that stage.
  /// </summary>
  private async Task SetSignInStageAsync(string stage)
  {
    signInStage = stage;
    SkipSignInFieldButton.Visibility = stage is "customer" or "user" ? Visibility.Visible : Visibility.Collapsed;
    SkipSignInFieldButton.IsEnabled = stage == "customer" || signInCustomer != null;
    SignInVerifyButton.Visibility = Visibility.Collapsed;
    SignInSetupButton.Content = "Alanları baştan öğret";
    SetupStatus.Text = stage switch
    {
      "customer" => "1/4 · Portalda Müşteri Kodu, Cari Kodu veya Bayi Kodu alanını seçin. Başlığına veya yazı kutusunun içine tıklayabilirsiniz. Bu alan yoksa Bu alan yok’u seçin.",
      "user" => "2/4 · Portalda kullanıcı adı / e-posta alanına tıklayın. Ayrı bir kullanıcı alanı yoksa Bu alan yok’u seçin.",
      "password" => "3/4 · Portalda şifre alanına tıklayın.",
      _ => "4/4 · Portalın Giriş / Login düğmesine tıklayın. Bu seçim sırasında giriş yapılmayacak."
    };
    await ArmSignInRecorderAsync();
  }
  private async void SignInDocumentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e) =>
    await ArmSignInRecorderAsync();
  /// <summary>
  /// Injects the recorder for the current stage, but only on the same login route where training
  /// began.
  /// </summary>
  private async Task ArmSignInRecorderAsync()
  {
    if (signInRecorderId is not { } id || signInStage is null or "complete" || setupLifetime is not { } session ||
      Session is not { } browser || !SupplierAccount.TryPortalUri(account.PortalUrl, out var login)) return;
    try
    {
      var address = new B2bPortalAddress(login);
      if (!address.IsSameOrigin(browser.Source) || new Uri(browser.Source).AbsolutePath != signInRoute)
      {
        SetupStatus.Text = "Giriş sayfası değişti. Doğru giriş ekranında Alanları baştan öğret’i seçin.";
        return;
      }
      var started = await browser.ExecuteScriptAsync(LearnedPortalSignIn.RecordScript(address, id, signInStage)).WaitAsync(session.Token);
      if (started != "true" && signInRecorderId == id)
        SetupStatus.Text = "Alan seçimi başlatılamadı. Giriş sayfası yüklenince tekrar deneyin.";
    }
    catch (OperationCanceledException) { }
    catch (Exception error) when (error is COMException or InvalidOperationException)
    {
      if (signInRecorderId == id) SetupStatus.Text = "Giriş sayfası okunamadı. Alanları baştan öğret’i seçin.";
    }
  }
  private async void ReceiveSignInControl(object sender, CoreWebView2WebMessageReceivedEventArgs e)
  {
    // Only messages from the current session browser, with the current id and stage, are handled.
    if (signInRecorderId is not { } id || signInStage is not { } stage || setupLifetime is null ||
      sender != Session || !SupplierAccount.TryPortalUri(account.PortalUrl, out var login)) return;
    try
    {
      if (LearnedPortalSignIn.ReadCapture(e.WebMessageAsJson, new(login), e.Source, id, stage) is not { } captured ||
        captured.Route != signInRoute) return;
      var selected = captured.Control;
      var previous = new[] { signInCustomer, signInUser, signInPassword };
      // A control already chosen for an earlier stage is refused, and the recorder is re-armed for
      // the same stage.
      if (previous.Contains(selected))
      {
        SetupStatus.Text = "Aynı alanı iki kez seçemezsiniz. İlgili farklı alanı seçin.";
        await ArmSignInRecorderAsync();
        return;
      }
      switch (stage)
      {
        case "customer": signInCustomer = selected; await SetSignInStageAsync("user"); return;
        case "user": signInUser = selected; await SetSignInStageAsync("password"); return;
        case "password": signInPassword = selected; await SetSignInStageAsync("submit"); return;
        case "submit":
          signInSubmit = selected;
          signInDraft = new PortalSignInProfile(PortalSearchProfiles.Key(account), signInRoute, signInCustomer, signInUser, signInPassword, signInSubmit);
          // A draft that fails validation stays unsaved, and the user must restart the fields.
          if (!PortalSignInProfiles.IsValid(signInDraft))
          {
            SetupStatus.Text = "Giriş alanları doğrulanamadı. Alanları baştan öğret’i seçin.";
            return;
          }
          signInStage = "complete";
          SkipSignInFieldButton.Visibility = Visibility.Collapsed;
          SignInVerifyButton.Visibility = Visibility.Visible;
          SetupStatus.Text = "Alanlar ve giriş düğmesi seçildi. Bilgileri doldur ve giriş yap ile kayıtlı hesap bilgilerini otomatik doldurup girişi doğrulayın.";
          return;
      }
    }
    catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) { }
  }
  /// <summary>
  /// Checks that the account has values for the chosen fields, then fills them and presses the
  /// taught button. Saving waits until MonitorPageAsync sees the signed-in page and calls
  /// CompleteSignInTraining.
  /// </summary>
  private async void VerifySignInSetup(object sender, RoutedEventArgs e)
  {
    if (signInDraft is not { } profile || setupLifetime is not { } session || Session is not { } browser ||
      !SupplierAccount.TryPortalUri(account.PortalUrl, out var login)) return;
    var missing = new List<string>();
    if (profile.Customer != null && account.CustomerCode.Length == 0) missing.Add("Müşteri / Cari / Bayi kodu");
    if (profile.User != null && account.UserName.Length == 0) missing.Add("Kullanıcı adı");
    if (account.Password.Length == 0) missing.Add("Şifre");
    if (missing.Count > 0)
    {
      SetupStatus.Text = "Hesap bilgilerinizde eksik alanlar: " + string.Join(", ", missing)
        + ". Toptancı hesabını düzenleyip bilgileri kaydedin.";
      return;
    }
    SignInVerifyButton.IsEnabled = false;
    signInVerificationPending = true;
    SetupStatus.Text = "Kayıtlı bilgiler doldurulup seçtiğiniz giriş düğmesi çalıştırılıyor. Oturumun açılması bekleniyor…";
    try
    {
      var result = await LearnedPortalSignIn.UseAsync(browser, new(login), account, profile, true, session.Token);
      if (setupLifetime != session || trainingStep != PortalTrainingStep.SignIn) return;
      // Verification-required and blocked-submit results keep the pending flag, as does
      // "submitted"; any other result clears it and shows the failure.
      if (result == "verification-required")
      {
        SetupStatus.Text = "Bilgiler dolduruldu. Portalın güvenlik doğrulamasını tamamlayıp öğrettiğiniz giriş düğmesine basın. Oturum açılınca eğitim kaydedilecek.";
      }
      else if (result == "native-submit-blocked")
      {
        SetupStatus.Text = "Giriş düğmesi çalıştırıldı. Portalın hesap bilgilerini adres çubuğuna taşıyan gönderimi durduruldu. Oturum açılmazsa portalın giriş yöntemini kontrol edin.";
      }
      else if (result != "submitted")
      {
        signInVerificationPending = false;
        SetupStatus.Text = LearnedPortalSignIn.FailureMessage(result);
      }
    }
    catch (OperationCanceledException) { }
    catch (Exception error) when (error is COMException or InvalidOperationException or JsonException)
    {
      if (setupLifetime == session)
      {
        signInVerificationPending = false;
        SetupStatus.Text = "Otomatik giriş tamamlanamadı. Giriş bilgilerini ve alanları kontrol edip tekrar deneyin.";
      }
    }
    finally
    {
      if (setupLifetime == session) SignInVerifyButton.IsEnabled = true;
    }
  }
  /// <summary>
  /// Called while training sign-in and the portal reports signed in. A pending verified draft is
  /// saved; otherwise an existing saved profile lets training move on.
  /// </summary>
  private void CompleteSignInTraining()
  {
    if (signInVerificationPending && signInDraft is { } verified)
    {
      if (!PortalSignInProfiles.Local.TrySave(verified))
      {
        SetupStatus.Text = "Giriş başarılı ancak eğitim kaydedilemedi. Dosya erişimini kontrol edip tekrar deneyin.";
        return;
      }
      PortalSignIn.Remember(account);
      PortalSignIn.ResetAttempt(account);
      StopSignInSetup();
      AdvanceTraining(PortalTrainingStep.SignIn);
      return;
    }
    if (!retrainAll && signInRecorderId == null && PortalSignInProfiles.Local.Find(account) != null)
      AdvanceTraining(PortalTrainingStep.SignIn);
  }
  /// <summary>
  /// Clears every sign-in training field and, if a recorder ran, detaches its handlers and asks the
  /// page to stop.
  /// </summary>
  private void StopSignInSetup()
  {
    var id = signInRecorderId;
    signInRoute = signInRecorderId = signInStage = null;
    signInCustomer = signInUser = signInPassword = signInSubmit = null;
    signInDraft = null;
    signInVerificationPending = false;
    SignInVerifyButton.IsEnabled = true;
    SignInVerifyButton.Visibility = SkipSignInFieldButton.Visibility = Visibility.Collapsed;
    if (Session is not { } browser || id == null) return;
    browser.WebMessageReceived -= ReceiveSignInControl;
    browser.DOMContentLoaded -= SignInDocumentLoaded;
    _ = StopSignInRecorderAsync(browser);
  }
  private static async Task StopSignInRecorderAsync(CoreWebView2 browser)
  {
    try { await browser.ExecuteScriptAsync(LearnedPortalSignIn.StopScript); }
    catch (Exception error) when (error is COMException or InvalidOperationException) { }
  }
  internal event Action SupportRequested;
  internal event Action TrainingCompleted;
  /// <summary>
  /// On the search step it restarts search training but keeps the retrain flag; on other steps it
  /// asks the owner to reset training.
  /// </summary>
  private void RestartTraining(object sender, RoutedEventArgs e) {
    if (trainingStep == PortalTrainingStep.Search) {
      var wasRetrain = retrainAll;
      ShowTraining(PortalTrainingStep.Search);
      retrainAll = wasRetrain;
    }
    else TrainingResetRequested?.Invoke();
  }
  internal event Action TrainingResetRequested;
  private void RequestTrainingReset(object sender, RoutedEventArgs e) => TrainingResetRequested?.Invoke();
  /// <summary>
  /// Picks the next step. After sign-in it returns to the step being repaired; in a normal run with
  /// a saved search it skips to the first missing cart or photo piece, and otherwise it moves one
  /// step forward.
  /// </summary>
  private void AdvanceTraining(PortalTrainingStep completed)
  {
    var next = completed == PortalTrainingStep.SignIn && trainingRepair is { } repair ? repair : completed + 1;
    if (completed == PortalTrainingStep.SignIn && trainingRepair is null && !retrainAll &&
        PortalSearchProfiles.Local.Find(account) is { } search && PortalSearchProfiles.IsRoute(search.Route))
    {
      var cart = PortalCartProfiles.Local.Find(account);
      if (!PortalCartProfiles.IsValid(cart?.Product)) cart = null;
      // Traced: no valid product gives CartAdd; no rows and no view route gives CartPage; no rows
      // with a view route gives CartRows; valid rows without a valid remove gives CartRemove;
      // valid rows and remove without a photo profile gives Photo, else Complete; invalid rows
      // give CartRows.
      next = cart == null ? PortalTrainingStep.CartAdd
        : cart.Rows is not { } rows ? cart.ViewRoute == null ? PortalTrainingStep.CartPage : PortalTrainingStep.CartRows
        : PortalCartProfiles.IsValid(rows) && !PortalCartProfiles.IsValid(cart.Remove)
          ? PortalTrainingStep.CartRemove
          : PortalCartProfiles.IsValid(rows) ? PortalPhotoTraining.Find(account) == null
            ? PortalTrainingStep.Photo : PortalTrainingStep.Complete : PortalTrainingStep.CartRows;
    }
    ShowTrainingStep(next);
  }
  /// <summary>
  /// Shows the panel for a step, resets every step-specific button, and sets the title and
  /// instructions. Reaching Complete raises TrainingCompleted.
  /// </summary>
  private void ShowTrainingStep(PortalTrainingStep step) {
    trainingStep = step;
    var complete = step == PortalTrainingStep.Complete;
    if (complete) {
      Status.Text = "Toptancı eğitimi tamamlandı.";
      TrainingCompleted?.Invoke();
    }
    SetupPanel.Visibility = Visibility.Visible;
    // Progress runs from 0 to Complete's value, and the label shows the step's value plus one over
    // that maximum.
    TrainingProgress.Maximum = (int)PortalTrainingStep.Complete;
    TrainingProgress.Value = (int)step;
    TrainingProgressLabel.Text = complete ? "Toptancı eğitimi"
      : $"Toptancı eğitimi · {(int)step + 1}/{(int)PortalTrainingStep.Complete}";
    TrainingClose.Content = complete ? "Bitir" : "Daha sonra devam et";
    TrainingRestart.Visibility = complete ? Visibility.Visible : Visibility.Collapsed;
    TrainingRestart.Content = "Eğitimleri sıfırla";
    SetupCode.Visibility = ConfirmCartSetupButton.Visibility = SaveCartRowsButton.Visibility = Visibility.Collapsed;
    CartRemoveSetupButton.Visibility = step == PortalTrainingStep.CartRemove ? Visibility.Visible : Visibility.Collapsed;
    SaveCartRemoveButton.Visibility = Visibility.Collapsed;
    CartRemoveSetupButton.Content = "Silme alanını öğret";
    ImportButton.Visibility = Visibility.Collapsed;
    SetupNext.Visibility = step == PortalTrainingStep.Search ? Visibility.Visible : Visibility.Collapsed;
    MappingEditorButton.Visibility = step == PortalTrainingStep.Search ? Visibility.Visible : Visibility.Collapsed;
    PhotoSetupButton.Visibility = NoPhotoSetupButton.Visibility = step == PortalTrainingStep.Photo ? Visibility.Visible : Visibility.Collapsed;
    PhotoTrainingPreview.Visibility = step == PortalTrainingStep.Photo && PhotoTrainingPreview.Source != null ? Visibility.Visible : Visibility.Collapsed;
    // The photo preview is cleared when leaving the photo step, so it is not shown again later.
    if (step != PortalTrainingStep.Photo) PhotoTrainingPreview.Source = null;
    SignInSetupButton.Visibility = step == PortalTrainingStep.SignIn ? Visibility.Visible : Visibility.Collapsed;
    SignInSetupButton.Content = "Alanları öğret";
    SkipSignInFieldButton.Visibility = SignInVerifyButton.Visibility = Visibility.Collapsed;
    if (step == PortalTrainingStep.Photo) {
      SetupCode.Visibility = Visibility.Visible;
      PhotoSetupButton.Content = "Görsel düğmesini kaydet";
    }
    CartSetupButton.Visibility = step == PortalTrainingStep.CartAdd ? Visibility.Visible : Visibility.Collapsed;
    CartRowsSetupButton.Visibility = step is PortalTrainingStep.CartPage or PortalTrainingStep.CartRows ? Visibility.Visible : Visibility.Collapsed;
    SetupNext.Content = "Arama kaydını başlat";
    CartSetupButton.Content = "Ekleme kaydını başlat";
    CartRowsSetupButton.Content = step == PortalTrainingStep.CartPage ? "Sepet sayfasını bul" : "Sepeti aç ve satırları seç";
    (TrainingTitle.Text, SetupStatus.Text) = step switch
    {
      PortalTrainingStep.SignIn => ("Giriş alanları ve login düğmesi",
        "Giriş ekranında Alanları öğret’i seçin. Sırayla müşteri / cari / bayi kodu, kullanıcı adı, şifre alanlarını ve giriş düğmesini gösterin. Oturum açıksa önce portalın çıkış düğmesiyle çıkın."),
      PortalTrainingStep.Search => ("Ürün arama", "Kaydı başlatın, portalın ürün arama ekranını açın ve sonuç veren bir parça kodu arayın."),
      PortalTrainingStep.CartAdd => ("Adet girme ve sepete ekleme", "Portalda stokta olan bir ürün arayın. Ekleme kaydını başlatıp ekrandaki yönergeyi izleyin."),
      PortalTrainingStep.CartPage => ("Sepet sayfası", "Sepet boşsa portalda bir örnek ürün ekleyin. Ardından Sepet sayfasını bul’u seçin."),
      PortalTrainingStep.CartRows => ("Sepetteki ürünleri okuma", "Sepet boşsa portalda bir örnek ürün ekleyin. Açılan listeden stok kodu ve adet alanlarını göstereceksiniz."),
      PortalTrainingStep.CartRemove => ("Sepetten ürün silme", "Sepette bir örnek ürün bırakın. Silme alanını öğret’i seçin. Satırdaki Sil düğmesini seçebilir veya ürün satırına sağ tıklayıp açılan menüden Ürün Sil’i gösterebilirsiniz. Seçim sırasında ürün silinmez."),
      PortalTrainingStep.Photo => ("Ürün görseli",
        "Portalda fotoğraflı bir ürün arayın. Satırdaki tam stok kodunu yukarıdaki alana yazıp kaydı başlatın. Panelde görsel yoksa Bu panelde görsel yoktur’u seçerek devam edin."),
      _ => ("Toptancı eğitimi tamamlandı", "Panele dönüp bir ürün arayarak öğrendiğiniz adımları kullanabilirsiniz.")
    };
  }
  internal B2bPortalResults SearchResults { get; private set; }
  internal CoreWebView2 Session => Browser.CoreWebView2;
  /// <summary>
  /// Built fresh on each read from the stored portal URL.
  /// </summary>
  internal B2bPortalAddress Address => new(account.PortalUrl);
  internal PortalPage Page => page;
  internal bool IsReady => Page == PortalPage.SignedIn;
  internal Uri ProductSearchPage { get; private set; }
  internal bool EndSessionOnClose { get; set; }
  internal event Action<PortalPage> PageChanged;
  internal event Action<B2bPortalResults.Response> ResultsImported;
  internal event Action<BitmapSource> LogoAvailable;
  internal SupplierSignInProgress SignInProgress { get; private set; } =
    new SupplierSignInProgress(SupplierSignInPhase.Idle, "Oturum kapalı");
  /// <summary>
  /// Hidden windows stop capture and training. Closing only hides the window unless
  /// EndSessionOnClose is set, so the browser session survives for the owner.
  /// </summary>
  internal SupplierPortal(SupplierAccount account, CoreWebView2Environment environmentOverride = null) {
    this.account = account;
    this.environmentOverride = environmentOverride;
    InitializeComponent();
    Title = account.Supplier + " · Bayi portalı";
    SetupButton.Header = "Entegrasyon kullanım kaydı";
    ResetTrainingButton.Visibility = Visibility.Collapsed;
    if (RequestPortal.Supports(account)) {
      ResetTrainingButton.Visibility = Visibility.Collapsed;
      FillButton.Header = account.Supplier + " giriş yap";
    }
    IsVisibleChanged += (_, _) => {
      if (!IsVisible) {
        PauseCaptureWhenHidden();
        StopSearchSetup();
      }
    };
    Closing += (_, args) => {
      if (EndSessionOnClose) return;
      args.Cancel = true;
      Hide();
      if (Owner is { IsVisible: true } owner) owner.Activate();
    };
  }
  /// <summary>
  /// Brings the window up maximised and starts the browser if it is not running yet.
  /// </summary>
  internal void ShowPortal() {
    Title = account.Supplier + " · Bayi portalı";
    WindowState = WindowState.Maximized;
    Show();
    Activate();
    _ = StartAsync();
  }
  /// <summary>
  /// A completed initialization that left no browser is discarded, so a later call can retry.
  /// </summary>
  private Task StartAsync() {
    if (initialization?.IsCompleted == true && Session == null) initialization = null;
    return initialization ??= InitializePortalAsync();
  }
  /// <summary>
  /// Creates the WebView2 environment, attaches handlers for favicon, results, navigation, page
  /// source, chrome and process failure, then opens the start page and starts the page monitor.
  /// </summary>
  private async Task InitializePortalAsync() {
    try {
      if (!SupplierAccount.TryPortalUri(account.PortalUrl, out var login)) {
        SetPage(PortalPage.Unavailable, "Geçerli bir giriş adresi gerekli.");
        return;
      }
      var address = new B2bPortalAddress(login);
      var environment = environmentOverride ?? await CoreWebView2Environment.CreateAsync(null, ProfileFolder(account));
      // Disposal can happen during any await; checking after each one stops setup on a closed
      // window.
      if (disposed) return;
      await Browser.EnsureCoreWebView2Async(environment);
      if (disposed) return;
      var core = Browser.CoreWebView2 ?? throw new InvalidOperationException("Portal tarayıcısı başlatılamadı.");
      // Favicons are decoded to a 256-pixel logo only while the page is on the portal's origin.
      core.FaviconChanged += async (_, _) => {
        try {
          if (disposed || !address.IsSameOrigin(core.Source)) return;
          using var icon = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
          if (!disposed && address.IsSameOrigin(core.Source) && PortalLogo.Decode(icon, 256, null) is { } logo)
            LogoAvailable?.Invoke(logo);
        } catch (Exception error) when (error is COMException or InvalidOperationException or IOException) { }
      };
      SearchResults = new B2bPortalResults(core, address, account.Supplier);
      // Product offers from a same-origin, non-login page show that the session is live; if no
      // search profile exists and training is off, a minimal one is saved for this route.
      SearchResults.Received += response => {
        if (response.Offers != null && documentAvailable && address.IsSameOrigin(core.Source) &&
            !address.IsLoginPage(core.Source) && page is PortalPage.Unknown or PortalPage.SignedIn) {
          if (!IsReady) PortalSignIn.Remember(account);
          SetPage(PortalPage.SignedIn);
          if (!RequestPortal.Supports(account) && PortalSearchProfiles.Route(address, core.Source, false) is { } route &&
              setupLifetime == null && PortalSearchProfiles.Local.Find(account) == null)
            PortalSearchProfiles.Local.TrySave(new PortalSearchProfile(PortalSearchProfiles.Key(account), route));
        } else if (response.Status == 401) {
          SetPage(PortalPage.SignedOut);
        }
        ImportButton.Visibility = response.Offers == null || !IsVisible || setupLifetime != null
          ? Visibility.Collapsed : Visibility.Visible;
      };
      // Password saving, autofill, accelerator keys, dev tools and host objects are turned off;
      // web messages stay on because the recorders report through them.
      core.Settings.IsPasswordAutosaveEnabled = false;
      core.Settings.IsGeneralAutofillEnabled = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.IsWebMessageEnabled = true;
      core.Settings.AreHostObjectsAllowed = false;
      core.NavigationStarting += (_, args) => {
        // Navigations to other origins are cancelled; same-origin ones reset the document state
        // and hide the fill and import buttons.
        if (!address.IsSameOrigin(args.Uri)) {
          args.Cancel = true;
          return;
        }
        navigationId = args.NavigationId;
        documentAvailable = false;
        if (!IsReady) SetPage(PortalPage.Loading);
        FillButton.Visibility = Visibility.Collapsed;
        ImportButton.Visibility = Visibility.Collapsed;
        SearchResults.Clear();
      };
      core.DOMContentLoaded += (_, args) => {
        if (args.NavigationId == navigationId && address.IsSameOrigin(core.Source)) documentAvailable = true;
      };
      // Without the training panel and a saved search layout it opens the portal start page;
      // otherwise it opens the login address.
      var startPage = SetupPanel.Visibility != Visibility.Visible && PortalSearchProfiles.Local.Find(account)?.Layout == null
        ? address.StartPage : login;
      var tryEntryPage = startPage != login;
      // A failed first load of the start page retries once with the login address before the
      // portal is marked unavailable.
      core.NavigationCompleted += (_, args) => {
        if (disposed || args.NavigationId != navigationId) return;
        // 401 and 403 pages still count as documents so the login form can be read.
        documentAvailable = (args.IsSuccess || args.HttpStatusCode is 401 or 403) && address.IsSameOrigin(core.Source);
        if (args.HttpStatusCode == 401) SetPage(PortalPage.SignedOut);
        if (!documentAvailable) {
          if (tryEntryPage) {
            tryEntryPage = false;
            core.Navigate(login.AbsoluteUri);
            return;
          }
          SetPage(PortalPage.Unavailable, "Portal açılamadı. Bağlantıyı kontrol edin.");
        }
        tryEntryPage = false;
      };
      core.SourceChanged += (_, _) => {
        if (IsReady && address.IsLoginPage(core.Source)) SetPage(PortalPage.SignedOut);
      };
      ConnectBrowserChrome(core, address);
      core.ProcessFailed += (_, args) => {
        if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited) {
          documentAvailable = false;
          SetPage(PortalPage.Unavailable, "Portal bağlantısı kesildi.");
        }
      };
      await PortalWindowNavigation.UseCurrentWindowAsync(core, address);
      if (disposed) return;
      core.Navigate(startPage.AbsoluteUri);
      _ = MonitorPageAsync(core, address, browserLifetime.Token);
    } catch (Exception error) when (error is WebView2RuntimeNotFoundException or COMException or InvalidOperationException
      or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException) {
      SetPage(PortalPage.Unavailable, "Portal başlatılamadı. WebView2 çalışma zamanını ve profil erişimini kontrol edin.");
    }
  }
  /// <summary>
  /// Polls the page every 350 ms while visible or signing in in the background, and every 1500 ms
  /// otherwise. Each probe has a 2 s limit and is applied only if the navigation and source did not
  /// change meanwhile.
  /// </summary>
  private async Task MonitorPageAsync(CoreWebView2 core, B2bPortalAddress address, CancellationToken cancellation) {
    var restoreChecked = false;
    while (!cancellation.IsCancellationRequested) {
      try {
        if (documentAvailable) {
          var observedNavigation = navigationId;
          var source = core.Source;
          using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
          probe.CancelAfter(TimeSpan.FromSeconds(2));
          var observation = await PortalSignIn.ReadPageAsync(core, address, probe.Token);
          if (documentAvailable && observedNavigation == navigationId && source == core.Source) {
            var current = observation.Page;
            // A page that can search becomes the search page; otherwise the first advertised
            // search page is kept.
            if (observation.CanSearch) ProductSearchPage = new Uri(source);
            else if (observation.SearchPage is { } searchPage && ProductSearchPage == null) ProductSearchPage = searchPage;
            if (current == PortalPage.SignedIn && !IsReady) PortalSignIn.Remember(account);
            // Unknown readings do not knock a signed-in session back to another state.
            if (current != PortalPage.Unknown || !IsReady) SetPage(current);
            if (setupLifetime != null && page == PortalPage.SignedIn) {
              if (trainingStep == PortalTrainingStep.SignIn) CompleteSignInTraining();
              else await RecognizeSearchSetupAsync(core, address, observation, probe.Token);
            }
            FillButton.Visibility = account.Password.Length > 0 && PortalSignIn.CanUseLearnedForm(account, address, source) &&
              current == PortalPage.Credentials && setupLifetime == null ? Visibility.Visible : Visibility.Collapsed;
            // The automatic restore runs at most once per monitor run, on a visible credentials
            // page outside training, capture and background sign-in.
            if (current == PortalPage.Credentials && setupLifetime == null && !restoreChecked && IsVisible &&
                !backgroundSignInActive && !suppressAutomaticRestore && PortalSignIn.CanUseLearnedForm(account, address, source)) {
              restoreChecked = true;
              // RequestPortal sign-in gets the whole browser lifetime; other restores are bound to
              // the 2 s probe.
              await PortalSignIn.TryRestoreAsync(core, address, account, RequestPortal.Supports(account) ? cancellation : probe.Token);
            }
          }
        }
      } catch (Exception error) when (error is OperationCanceledException or COMException or InvalidOperationException or JsonException) {
      }
      try {
        await Task.Delay(IsVisible || backgroundSignInActive ? 350 : 1500, cancellation);
      } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
        break;
      }
    }
  }
  /// <summary>
  /// Updates the page and status. A repeat of the same page without detail does nothing; SignedIn
  /// reports ready, and a ready session that falls back to credentials or blocked reports an error.
  /// </summary>
  private void SetPage(PortalPage next, string detail = null) {
    if (disposed || page == next && detail == null) return;
    var changed = page != next;
    page = next;
    Status.Text = detail ?? PageMessage();
    if (next == PortalPage.SignedIn)
      SetSignInProgress(new SupplierSignInProgress(SupplierSignInPhase.Ready, "Oturum açık"));
    else if (SignInProgress.Phase == SupplierSignInPhase.Ready && next is PortalPage.Credentials or PortalPage.Blocked)
      SetSignInProgress(new SupplierSignInProgress(SupplierSignInPhase.Error, "Toptancı oturumu kapandı. Girişi yeniden tamamlayın."));
    if (changed) PageChanged?.Invoke(page);
  }
  private string PageMessage() => page switch {
    PortalPage.SignedIn => "Oturum açık",
    PortalPage.SignedOut => "Portal oturumu kapalı. Giriş yapın.",
    PortalPage.Credentials => "Portalın giriş ekranındaki işlemi tamamlayın.",
    PortalPage.Loading => "Portal yükleniyor…",
    _ => "Portal açılamadı."
  };
  /// <summary>
  /// Fills the login form from the stored account. RequestPortal accounts sign in directly; others
  /// only fill the form and leave the submit to the user.
  /// </summary>
  private async void FillAccount(object sender, RoutedEventArgs e) {
    if (Browser.CoreWebView2 is not { } browser || !SupplierAccount.TryPortalUri(account.PortalUrl, out var login)) return;
    var address = new B2bPortalAddress(login);
    if (!PortalSignIn.CanUseLearnedForm(account, address, browser.Source)) return;
    try {
      if (RequestPortal.Supports(account)) {
        await RequestPortal.SignInAsync(browser, account, browserLifetime.Token);
        return;
      }
      var result = await PortalSignIn.UseFormAsync(browser, address, account, false, CancellationToken.None);
      Status.Text = result == "filled"
        ? "Kayıtlı bilgiler dolduruldu. Portalın Giriş düğmesini kullanın."
        : LearnedPortalSignIn.FailureMessage(result);
    } catch (OperationCanceledException) when (browserLifetime.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException or HttpRequestException) {
      Status.Text = error is RequestPortal.PortalException ? error.Message : "Giriş formu okunamadı. Portalın giriş sayfasını yeniden açın.";
    }
  }
  /// <summary>
  /// Hands the latest offers to the owner and hides the portal; without offers it only shows a
  /// hint.
  /// </summary>
  private void ImportResults(object sender, RoutedEventArgs e) {
    if (SearchResults?.Latest is not { Offers: not null } latest) {
      Status.Text = "Okunabilir ürün yanıtı yok. Portalın uzun arama kutusunda parçayı yeniden aratın.";
      return;
    }
    ResultsImported?.Invoke(latest);
    Hide();
  }
  /// <summary>
  /// While signed in it keeps the ready state; otherwise it reports verification or an error with
  /// the message.
  /// </summary>
  private void ReportSignInIssue(string message, bool verification = false) =>
    SetSignInProgress(IsReady
      ? new SupplierSignInProgress(SupplierSignInPhase.Ready, "Oturum açık")
      : new SupplierSignInProgress(verification ? SupplierSignInPhase.Verification : SupplierSignInPhase.Error, message));
  /// <summary>
  /// Stops capture and training while the window is still live, then sets disposed to block later
  /// updates, ends the monitor through the lifetime token, and releases the results watcher and the
  /// browser last.
  /// </summary>
  public void Dispose() {
    EndCaptureRecorder();
    StopSearchSetup();
    disposed = true;
    browserLifetime.Cancel();
    browserLifetime.Dispose();
    SearchResults?.Dispose();
    Browser.Dispose();
  }
}
