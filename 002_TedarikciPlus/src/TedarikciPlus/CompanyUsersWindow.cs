/*
 * A WPF window that lists and edits the company's user accounts through LicenseApiClient.
 * LoadUsers fills the list when the window loads and again after each save. Picking an entry
 * copies it into the form and stores its id in selected, while "Yeni kullanıcı" clears both.
 * Kaydet sends the form with that id.
 */
using System.Windows;
using System.Windows.Controls;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

internal sealed class CompanyUsersWindow : Window
{
    private readonly LicenseApiClient client;
    private readonly ListBox users = new() { DisplayMemberPath = nameof(Row.Label), MinHeight = 180 };
    private readonly TextBox name = new(), email = new();
    private readonly PasswordBox password = new();
    private readonly CheckBox active = new() { Content = "Aktif hesap", IsChecked = true }, manager = new() { Content = "Firma yöneticisi" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    private readonly Button save = new() { Content = "Kaydet", Padding = new(18, 8, 18, 8) };
    /// <summary>
    /// This is the id of the user being edited. It is null when the form describes a new user, in
    /// which case the save request carries no id.
    /// </summary>
    private Guid? selected;

    internal CompanyUsersWindow(LicenseApiClient client)
    {
        this.client = client;
        Title = "Firma kullanıcıları"; Width = 720; Height = 690; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new(24) };
        root.Children.Add(new TextBlock { Text = "Firma kullanıcıları", FontSize = 23, Margin = new(0,0,0,12) });
        // The limit is read once, when the window is built. If Current, License or UserLimit is
        // null, the number is left blank in the text.
        root.Children.Add(new TextBlock { Text = $"Firma yöneticisi dahil {client.Current?.License?.UserLimit} aktif kullanıcı hakkınız var. Pasif hesaplar kullanıcı kotasından sayılmaz.", TextWrapping = TextWrapping.Wrap, Margin = new(0,0,0,12) });
        root.Children.Add(users);
        var newButton = new Button { Content = "Yeni kullanıcı", Margin = new(0,10,0,10), Padding = new(10) };
        root.Children.Add(newButton);
        foreach (var pair in new[] { ("Ad soyad", (Control)name), ("E-posta", email), ("Şifre (mevcut kullanıcıda boşsa korunur)", password) })
        {
            root.Children.Add(new TextBlock { Text = pair.Item1, Margin = new(0,7,0,4) });
            pair.Item2.Padding = new(7);
            root.Children.Add(pair.Item2);
        }
        root.Children.Add(active); root.Children.Add(manager); root.Children.Add(save); root.Children.Add(status);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        users.SelectionChanged += (_, _) =>
        {
            // Clearing the selection also raises this event. The early return then leaves selected
            // and the form as they were.
            if (users.SelectedItem is not Row row) return;
            selected = row.User.Id; name.Text = row.User.DisplayName; email.Text = row.User.Email;
            active.IsChecked = row.User.Active; manager.IsChecked = row.User.Manager; password.Clear();
        };
        // Setting SelectedIndex to -1 triggers the early return above, so selected and the fields
        // have to be reset here explicitly.
        newButton.Click += (_, _) => { users.SelectedIndex = -1; selected = null; name.Clear(); email.Clear(); password.Clear(); active.IsChecked = true; manager.IsChecked = false; status.Text = "Yeni kullanıcı bilgilerini girin."; };
        save.Click += async (_, _) =>
        {
            // The button stays disabled until the request and the reload finish, so repeated
            // clicks cannot start overlapping saves.
            save.IsEnabled = false;
            try
            {
                // An empty password box is sent as null. The field label says that for an existing
                // user this keeps the current password.
                await client.SaveCompanyUserAsync(new(selected, email.Text, name.Text, string.IsNullOrEmpty(password.Password) ? null : password.Password, active.IsChecked == true, manager.IsChecked == true));
                password.Clear(); await LoadUsers(); status.Text = "Kullanıcı kaydedildi. Değişiklik yapılan kullanıcının yeniden giriş yapması gerekir.";
            }
            catch (Exception ex) when (ex is LicenseApiException or HttpRequestException or OperationCanceledException)
            { status.Text = ex.Message; }
            finally { save.IsEnabled = true; }
        };
        Loaded += async (_, _) => await LoadUsers();
    }

    private async Task LoadUsers()
    {
        // Each CompanyUserInfo is wrapped in a Row so the list can show Label through
        // DisplayMemberPath. On a caught error the previous items stay in place.
        try { users.ItemsSource = (await client.CompanyUsersAsync()).Select(u => new Row(u)).ToArray(); }
        catch (Exception ex) when (ex is LicenseApiException or HttpRequestException or OperationCanceledException)
        { status.Text = ex.Message; }
    }

    private sealed record Row(CompanyUserInfo User)
    {
        /// <summary>
        /// The label reads as name · e-mail · Aktif or Pasif · Yönetici or Kullanıcı.
        /// </summary>
        public string Label => $"{User.DisplayName} · {User.Email} · {(User.Active ? "Aktif" : "Pasif")} · {(User.Manager ? "Yönetici" : "Kullanıcı")}";
    }
}
