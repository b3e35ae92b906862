/*
 * A dialog that creates or edits a supplier account. The caller's save callback checks the trimmed
 * fields, and the dialog closes with a true result only when that callback returns no error.
 * Picking a ready supplier fills in the name and portal address. The stored password is never
 * loaded into the form, and what was typed is cleared when the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace TedarikciPlus;

public partial class AccountEditor : Window
{
    /// <summary>
    /// Returns the error text to show, or null when the fields were accepted and the dialog may
    /// close.
    /// </summary>
    private readonly Func<Fields, string?> save;

    internal AccountEditor(MainWindow owner, SupplierAccount? existing, Func<Fields, string?> save)
    {
        this.save = save;
        InitializeComponent();
        Owner = owner;
        // Merges the owner's resources so that styles defined on the main window also apply inside
        // this dialog.
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = Heading.Text = existing is null ? "Yeni toptancı" : "Toptancı hesabını düzenle";
        SaveButton.Content = existing is null ? "Hesabı kaydet" : "Değişiklikleri kaydet";
        // Shared supplier profiles are listed alphabetically by name.
        ReadySuppliers.ItemsSource = SharedSupplierCatalog.Profiles.OrderBy(p => p.Name).ToArray();
        if (existing is not null)
        {
            SupplierInput.Text = existing.Supplier; LoginUrlInput.Text = existing.PortalUrl;
            CustomerCodeInput.Text = existing.CustomerCode; UserNameInput.Text = existing.UserName;
            // For an existing account the password box stays empty, and a hint is shown instead of
            // the saved value.
            PasswordHint.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => SupplierInput.Focus();
        // Clears the password box on close, so the typed secret does not stay in the control after
        // the dialog is gone.
        Closed += (_, _) => PasswordInput.Clear();
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        // The password is not trimmed like the other fields, so leading and trailing spaces are
        // kept.
        var fields = new Fields(SupplierInput.Text.Trim(), LoginUrlInput.Text.Trim(),
            CustomerCodeInput.Text.Trim(), UserNameInput.Text.Trim(), PasswordInput.Password);
        var error = save(fields);
        if (error is null) { DialogResult = true; return; }
        // On an error the dialog stays open, so the user can correct the fields and save again.
        ErrorText.Text = error; ErrorText.Visibility = Visibility.Visible;
    }

    private void SelectReadySupplier(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection, or any item that is not a profile, leaves the inputs as they
        // are.
        if (ReadySuppliers.SelectedItem is not SharedSupplierProfile profile) return;
        SupplierInput.Text = profile.Name;
        LoginUrlInput.Text = profile.PortalUrl;
    }

    internal sealed record Fields(string Supplier, string LoginUrl, string CustomerCode, string UserName, string Password);
}
