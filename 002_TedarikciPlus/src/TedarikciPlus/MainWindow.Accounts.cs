/*
 * Keeps the window's supplier accounts in step with the store: adding, editing and deleting them,
 * then refreshing the account list, shortcuts, search choices and command buttons.
 * OpenAccountEditor shows a dialog whose save callback is SaveAccount. SaveAccount and
 * DeleteAccount build a new list and pass it to TrySaveAccounts, which writes it to the store.
 * Only after a successful write does it replace the accounts field and call RefreshAccounts.
 * Changes are blocked while storage is unavailable or a search, batch sign-in or cart add is
 * pending, and UpdateAccountButtons applies the same flags to the UI.
 */
using System.Windows;
using System.Windows.Controls;

namespace TedarikciPlus;

public partial class MainWindow
{
    private void OpenAccountEditor(SupplierAccount? existing = null)
    {
        // These are the same flags UpdateAccountButtons uses to disable the edit commands.
        if (!storageAvailable || searchPending || batchSignInPending || cartAddPending)
        {
            return;
        }

        SupplierAccount? savedAccount = null;
        // The callback returns SaveAccount's error text, or null on success, and hands the stored
        // account out through savedAccount.
        var editor = new AccountEditor(this, existing, fields => SaveAccount(existing, fields, out savedAccount));
        if (editor.ShowDialog() != true || savedAccount is null)
        {
            return;
        }

        Accounts.SelectedItem = savedAccount;
        // For a new account existing is null, so the null URL always differs and the "saved"
        // message shows; an edit that changes the portal URL gets the same message.
        SetAccountStatus(
            existing?.PortalUrl != savedAccount.PortalUrl
                ? "Hesap kaydedildi. Entegrasyon için kullanım kaydı oluşturabilirsiniz."
                : "Hesap güncellendi.");
    }

    private string? SaveAccount(
        SupplierAccount? existing,
        AccountEditor.Fields fields,
        out SupplierAccount? saved)
    {
        saved = null;
        if (fields.Supplier.Length == 0 ||
            !SupplierAccount.TryPortalUri(fields.LoginUrl, out var loginAddress))
        {
            return "Toptancı adı ve geçerli bir HTTPS giriş adresi girin.";
        }

        var (supplier, _, customerCode, userName, enteredPassword) = fields;
             // A blank password on an edit keeps the stored password; for a new account a blank
             // password stays blank.
             var password = enteredPassword.Length == 0
                             && existing is not null
               ? existing.Password
               : enteredPassword;
        var comparison = StringComparer.OrdinalIgnoreCase;
        // Duplicate check ignores case on URL, customer code and user name and skips the account
        // being edited, so re-saving account A unchanged does not match A itself.
        if (accounts.Any(a => a.Id != existing?.Id &&
                              comparison.Equals(a.PortalUrl, loginAddress.AbsoluteUri) &&
                              comparison.Equals(a.CustomerCode, customerCode) &&
                              comparison.Equals(a.UserName, userName)))
        {
            return "Bu toptancı hesabı zaten kayıtlı.";
        }

        // These comparisons are case-sensitive and leave out the supplier name. SignInRevision is
        // kept only when all four match; otherwise a fresh Guid is issued.
        var credentialsUnchanged = existing is not null &&
                                   existing.PortalUrl == loginAddress.AbsoluteUri &&
                                   existing.CustomerCode == customerCode &&
                                   existing.UserName == userName &&
                                   existing.Password == password;
        var account = new SupplierAccount(
            existing?.Id ?? Guid.NewGuid(),
            supplier,
            customerCode,
            userName,
            password,
            loginAddress.AbsoluteUri,
            credentialsUnchanged ? existing!.SignInRevision : Guid.NewGuid());
        // Replaces by Id, so an edited account moves to the end of the list; display order comes
        // from the sort in RefreshAccounts.
        var updated = accounts.Where(item => item.Id != account.Id).Append(account).ToList();
        // No status is set here because the error text is returned to the editor instead.
        if (!TrySaveAccounts(updated, reportError: false))
        {
            return AccountSaveError;
        }

        // Unlike the revision check, a supplier name change alone also closes the account's open
        // portal.
        if (existing is not null &&
            (existing.PortalUrl != account.PortalUrl ||
             existing.Supplier != account.Supplier ||
             existing.CustomerCode != account.CustomerCode ||
             existing.UserName != account.UserName ||
             existing.Password != account.Password))
        {
            ClosePortal(account.Id);
        }
        saved = account;
        return null;
    }

    private void DeleteAccount(object sender, RoutedEventArgs e)
    {
        if (Accounts.SelectedItem is not SupplierAccount account ||
            AppMessageBox.Show(
                this,
                $"{account.Supplier} hesabı silinsin mi?",
                "Hesabı sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The portal is closed only after the reduced list has been written.
        if (!TrySaveAccounts(accounts.Where(item => item.Id != account.Id).ToList()))
        {
            return;
        }

        ClosePortal(account.Id);
        SetAccountStatus("Hesap silindi.");
    }

    /// <summary>
    /// The store is written before accounts is reassigned, so a failed write leaves the in-memory
    /// list unchanged. Only exceptions accepted by IsStorageError are caught; any other exception
    /// propagates.
    /// </summary>
    private bool TrySaveAccounts(List<SupplierAccount> updated, bool reportError = true)
    {
        try
        {
            store.Write(updated);
        }
        catch (Exception error) when (IsStorageError(error))
        {
            if (reportError)
            {
                SetAccountStatus(AccountSaveError, isError: true);
            }

            return false;
        }

        accounts = updated;
        RefreshAccounts();
        return true;
    }

    private void RefreshAccounts()
    {
        // Sorts by supplier name, ignoring case under the current culture, and shares the sorted
        // array with every list that is refreshed.
        var orderedAccounts = accounts
            .OrderBy(account => account.Supplier, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        Accounts.ItemsSource = orderedAccounts;
        RefreshSupplierShortcuts(orderedAccounts);
        RefreshSearchSupplierChoices(orderedAccounts);
        RefreshSessionSummary();
        AccountCount.Text = storageAvailable
            ? accounts.Count == 0 ? "Henüz hesap eklenmedi." : $"{accounts.Count} hesap kayıtlı"
            : "Hesaplar okunamadı.";
    }

    private void AccountSelected(object sender, SelectionChangedEventArgs e) => UpdateAccountButtons();

    private void UpdateAccountButtons()
    {
        // Nothing is updated while either batch sign-in button is still null.
        if (BatchSignInButton is null || AccountsBatchSignInButton is null)
        {
            return;
        }

        var allowsChanges = storageAvailable;
        var selectedAccount = allowsChanges &&
                              Accounts.SelectedItem is SupplierAccount;
        var commandsAvailable = !searchPending && !batchSignInPending && !cartAddPending;
        EditAccountButton.IsEnabled = commandsAvailable && selectedAccount;
        DeleteAccountButton.IsEnabled = commandsAvailable && selectedAccount;
        ConnectAccountButton.IsEnabled = commandsAvailable && selectedAccount &&
                                         Accounts.SelectedItem is SupplierAccount selected &&
                                         SupplierAccount.TryPortalUri(selected.PortalUrl, out _);
        // Test search, search setup and training reset are enabled under the same conditions as
        // Connect.
        TestSearchButton.IsEnabled = ConnectAccountButton.IsEnabled;
        SetupAccountSearchButton.IsEnabled = ConnectAccountButton.IsEnabled;
        UpdateSupplierManagement();
        ResetAccountTrainingButton.IsEnabled = ConnectAccountButton.IsEnabled;
        NewAccountButton.IsEnabled = commandsAvailable && storageAvailable;
        // Shortcuts stay usable during a batch sign-in, unlike the other commands.
        SupplierShortcuts.IsEnabled = !searchPending && !cartAddPending;
        SearchButton.IsEnabled = SearchHistoryButton.IsEnabled = commandsAvailable;
        SearchSupplierPicker.IsEnabled = commandsAvailable;
        SearchWithoutBrandRoutingButton.IsEnabled = commandsAvailable;
        OpenSupplierPriceRulesButton.IsEnabled = commandsAvailable;
        // Once cancellation is requested the button stays visible but is disabled and shows the
        // stopping text.
        StopSearchButton.Visibility = searchCancellation is null ? Visibility.Collapsed : Visibility.Visible;
        StopSearchButton.IsEnabled = searchCancellation is { IsCancellationRequested: false };
        StopSearchButton.Content = searchCancellation?.IsCancellationRequested == true
            ? "Durduruluyor…"
            : "Aramayı durdur";
        // Batch sign-in needs at least one account but does not check storageAvailable.
        var batchAvailable = commandsAvailable && accounts.Count > 0;
        BatchSignInButton.IsEnabled = AccountsBatchSignInButton.IsEnabled = batchAvailable;
        UpdateBulkApprovalButton();
    }

    private void SetAccountStatus(string status, bool isError = false)
    {
        AccountStatus.Text = status;
        AccountStatus.SetResourceReference(
            TextBlock.ForegroundProperty,
            isError ? "ErrorInk" : "SuccessInk");
        AccountStatus.Visibility = Visibility.Visible;
    }

    private static bool IsStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or
                 System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException;
}
