/*
 * Runs a supplier's portal window for step-by-step training and for hidden sign-in. ShowTraining
 * sends any supplier not in training to the usage capture; for the others it makes a new
 * setupLifetime linked to browserLifetime. RunBackgroundSignInAsync polls the hidden WebView2
 * until IsReady and submits the saved login at most once. The search and cart handlers check after
 * each await that setupLifetime, or the cart run's id, is unchanged. That way a result from a
 * restarted setup is dropped.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

public partial class SupplierPortal
{
  internal static string LogoKey(SupplierAccount account) => account.PortalHost;
  internal bool IsTrainingCaptureActive => captureRecorder != null;
  internal bool CredentialsMatchCapture { get; private set; }
  /// <summary>
  /// Searchable needs both a ready session and a known product search page. Otherwise the state
  /// comes from the current page alone, where SignedIn gives Ready.
  /// </summary>
  internal SupplierPreparation ReportedPreparation => IsReady && ProductSearchPage != null ? SupplierPreparation.Searchable : page.State;

  // A supplier in training (the owner's drafts or a granted training) is taught step by step; any other supplier
  // gets the usage capture. Ending the session first clears the portal's sign-in so that it is taught from the login page.
  internal void ShowTraining(PortalTrainingStep? repair = null, bool fromStart = false, bool endSession = false) {
    if (!SharedSupplierCatalog.IsTraining(account)) {
      ShowUsageCapture();
      return;
    }
    StopSearchSetup();
    CapturePanel.Visibility = Visibility.Collapsed;
    // Cancelling the browser's lifetime also cancels this setup. A new source per training lets
    // handlers tell a restarted training from the current one.
    setupLifetime = CancellationTokenSource.CreateLinkedTokenSource(browserLifetime.Token);
    trainingRepair = repair is PortalTrainingStep.SignIn ? null : repair; // every training starts at the sign-in step
    retrainAll = fromStart || endSession;
    if (endSession) {
      suppressAutomaticRestore = true;
      PortalSignIn.ResetAttempt(account);
      // File.Delete doesn't throw for a missing file. A locked or forbidden file is ignored so
      // that the cookies are still cleared.
      try { File.Delete(PortalSignIn.AuthorizationPath(account)); }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
      // The cookies go before the reload, so the reloaded portal has no old session to restore.
      Session?.CookieManager.DeleteAllCookies();
      if (Session is { } browser) browser.Navigate(account.PortalUrl);
    }
    // Only a Search repair opens at the search step. Any other repair, such as a cart step, opens
    // at sign-in while trainingRepair keeps it.
    ShowTrainingStep(repair is PortalTrainingStep.Search ? PortalTrainingStep.Search : PortalTrainingStep.SignIn);
    ShowPortal();
  }

  // Signs in with the saved login while the window stays hidden: the learned form, or the native portal's own.
  private async Task RunBackgroundSignInAsync(CancellationToken cancellation) {
    backgroundSignInActive = true;
    try {
      SetSignInProgress(new SupplierSignInProgress(SupplierSignInPhase.SigningIn, "Giriş yapılıyor…"));
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation, browserLifetime.Token);
      // One 45-second budget covers start-up and every poll. The catch below reports a timeout
      // only when neither the caller nor the browser lifetime was cancelled.
      timeout.CancelAfter(TimeSpan.FromSeconds(45));
      new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle(); // WebView2 starts only in a window with a handle
      await StartAsync().WaitAsync(timeout.Token);
      if (Session is not { } browser || !SupplierAccount.TryPortalUri(account.PortalUrl, out var login)) {
        ReportSignInIssue("Portal başlatılamadı.");
        return;
      }
      var address = new B2bPortalAddress(login);
      var submitted = false;
      // Polls every 350 ms until IsReady, which this loop never sets itself. The learned form is
      // used only on the credentials page with its document available.
      while (!IsReady) {
        if (page == PortalPage.Credentials && documentAvailable && PortalSignIn.CanUseLearnedForm(account, address, browser.Source)) {
          // After the one submission, each poll that still sees the credentials page reads the
          // portal's sign-in message. A "verification" kind is reported as such and ends the
          // attempt.
          if (submitted && await PortalSignIn.ReadSignInIssueAsync(browser, address, timeout.Token) is { } issue) {
            ReportSignInIssue(issue.Message, issue.Kind == "verification");
            return;
          }
          if (!submitted) {
            submitted = true;
            // Suppliers that RequestPortal supports sign in through it. The others fill the
            // learned form, and any result but "submitted" or "already-authenticated" ends with
            // its failure message.
            if (RequestPortal.Supports(account)) await RequestPortal.SignInAsync(browser, account, timeout.Token);
            else if (await PortalSignIn.UseFormAsync(browser, address, account, true, timeout.Token) is var result
                     && result is not ("submitted" or "already-authenticated")) {
              ReportSignInIssue(LearnedPortalSignIn.FailureMessage(result));
              return;
            }
          }
        }
        await Task.Delay(350, timeout.Token);
      }
      // True only when this attempt submitted the saved login. A portal that was already signed in
      // leaves it false.
      CredentialsMatchCapture = submitted;
      SetSignInProgress(new SupplierSignInProgress(SupplierSignInPhase.Ready, "Oturum açık"));
    } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested && !browserLifetime.IsCancellationRequested) {
      ReportSignInIssue("Portal girişi zamanında tamamlanamadı. Portalı açıp girişi tamamlayın.");
    } catch (OperationCanceledException) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException or HttpRequestException) {
      ReportSignInIssue(error is RequestPortal.PortalException ? error.Message : "Giriş formu okunamadı. Portalı açıp girişi tamamlayın.");
    } finally {
      backgroundSignInActive = false;
    }
  }

  // "Arama kaydını başlat" records the search; once recorded, "Doğrula ve kaydet" replays it with another code.
  private async void VerifySearchSetup(object sender, RoutedEventArgs e) {
    if (setupDraft is not { } draft) {
      await StartRecordingAsync();
      return;
    }
    // The code is compared after normalization, so it must differ from the recorded sample in that
    // form and have at least 3 characters.
    var code = SmartProductCode.Normalize(SetupCode.Text);
    if (setupBusy || setupLifetime is not { } session || Session is not { } browser) return;
    if (code.Length < 3 || code == setupSample) {
      SetupStatus.Text = "Kaydettiğiniz aramadan farklı bir parça kodu girin.";
      return;
    }
    setupBusy = true;
    SetupNext.IsEnabled = SetupCode.IsEnabled = false;
    SetupStatus.Text = "Öğrenilen adımlarla aranıyor…";
    try {
      var result = await B2bPortalSearch.RunLearnedAsync(browser, Address, account, draft, code, session.Token);
      // A training restarted during the replay has a new setupLifetime. The result then belongs to
      // the old one and is dropped, and the finally leaves the new run's controls alone.
      if (setupLifetime != session) return;
      if (result.Completed) FinishSetup(draft);
      else SetupStatus.Text = result.Status;
    } catch (OperationCanceledException) when (session.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
      if (setupLifetime == session) SetupStatus.Text = "Öğrenilen arama doğrulanamadı. Aramayı yeniden kaydedin.";
    } finally {
      if (setupLifetime == session) {
        setupBusy = false;
        SetupNext.IsEnabled = SetupCode.IsEnabled = true;
      }
    }
  }

  // The cart page step records how the cart opens; the rows step opens the cart page, then the user starts the row selection.
  private async void BeginCartRowsSetup(object sender, RoutedEventArgs e) {
    if (trainingStep is not (PortalTrainingStep.CartPage or PortalTrainingStep.CartRows) || setupLifetime is not { } session ||
        Session is not { } browser || !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    // The mode is read from the button's caption.
    var manual = Equals(CartRowsSetupButton.Content, "Alanları elle seç");
    StopCartRowsSetup();
    SaveCartRowsButton.Visibility = Visibility.Collapsed;
    var address = new B2bPortalAddress(entry);
    // A fresh id for each run. Later comparisons with cartRowsId drop results from a run replaced
    // in the meantime.
    var id = Guid.NewGuid().ToString("N");
    cartRowsBrowser = browser;
    cartRowsId = id;
    cartRowsManual = manual;
    cartRowsStart = PortalSearchProfiles.Route(address, browser.Source, true);
    browser.WebMessageReceived += ReceiveCartRows;
    browser.NavigationCompleted += CartRowsNavigationCompleted;
    var token = session.Token;
    try {
      // The cart page step runs the open script, then checks the page. If the cart isn't
      // recognized yet, the user opens it by hand.
      if (trainingStep == PortalTrainingStep.CartPage) {
        await browser.ExecuteScriptAsync(LearnedPortalCart.ScriptFor(address, id, "open")).WaitAsync(token);
        if (id == cartRowsId && !await DetectCartPageAsync(browser, address, id, token))
          SetupStatus.Text = "Portalın sepet bağlantısına tıklayın. Sepet sayfası açılınca sayfayı doğrulayın.";
        return;
      }
      // On the rows step, with a learned cart route that differs from the current one, the browser
      // navigates there and CartRowsNavigationCompleted continues. Otherwise the current page is
      // checked at once.
      var view = PortalCartProfiles.Local.Find(account)?.ViewRoute;
      if (view != null && PortalCartProfiles.Route(address, browser.Source) != view) {
        SetupStatus.Text = "Sepet sayfası açılıyor…";
        browser.Navigate(new Uri(entry, view).AbsoluteUri);
      } else if (!await DetectCartPageAsync(browser, address, id, token) && id == cartRowsId) {
        CartRowsNotReady();
      }
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
      if (id == cartRowsId) SetupStatus.Text = "Sepet sayfası okunamadı. Sepeti açıp yeniden deneyin.";
    }
  }

  // Saves the recognized rows, or the found cart page; on the cart page it first starts the row selection.
  private async void SaveCartRowsSetup(object sender, RoutedEventArgs e) {
    if (setupLifetime is not { } session || cartRowsBrowser is not { } browser || cartRowsId is not { } id ||
        !SupplierAccount.TryPortalUri(account.PortalUrl, out var entry)) return;
    var current = PortalCartProfiles.Local.Find(account) ?? new PortalCartProfile(PortalSearchProfiles.Key(account));
    // && binds before ||. The profile is saved when row columns are drafted, or when the cart page
    // step has found its destination.
    if (cartRowsDraft != null || trainingStep == PortalTrainingStep.CartPage && cartRowsDestination != null) {
      var completed = trainingStep;
      // Rows keep an existing view route and fall back to their own route only when there is none.
      // The cart page step stores its destination and how it was opened.
      var profile = cartRowsDraft is { } rows ? current with { Rows = rows, ViewRoute = current.ViewRoute ?? rows.Route }
        : current with { ViewRoute = cartRowsDestination, Open = cartRowsOpen };
      if (!PortalCartProfiles.Local.TrySave(profile)) {
        SetupStatus.Text = "Sepet profili kaydedilemedi. Yerel profil dosyasına erişimi kontrol edin.";
        return;
      }
      StopCartRowsSetup();
      SaveCartRowsButton.Visibility = Visibility.Collapsed;
      AdvanceTraining(completed);
      return;
    }
    if (cartRowsDestination is not { } route) return;
    var address = new B2bPortalAddress(entry);
    cartRowsRoute = route;
    SaveCartRowsButton.Visibility = Visibility.Collapsed;
    var token = session.Token;
    try {
      // Outside manual mode, automatic recognition is tried first, and a success ends the handler.
      if (!cartRowsManual && await RecognizeCartRowsAsync(browser, address, route, id, token)) return;
      if (id != cartRowsId) return;
      // ExecuteScriptAsync returns the script's result as JSON, so a true result reads "true".
      SetupStatus.Text = await browser.ExecuteScriptAsync(LearnedPortalCart.RowsScript(address, route, id)).WaitAsync(token) == "true"
        ? "Sepetteki bir ürünün stok kodu hücresine, ardından aynı satırdaki adet hücresine tıklayın."
        : "Satır seçimi başlatılamadı. Sepet sayfası yüklenince tekrar deneyin.";
    } catch (OperationCanceledException) when (token.IsCancellationRequested) {
    } catch (Exception error) when (error is COMException or InvalidOperationException or JsonException) {
      if (id == cartRowsId) SetupStatus.Text = "Sepet satırları okunamadı. Satır seçimini yeniden başlatın.";
    }
  }
}
