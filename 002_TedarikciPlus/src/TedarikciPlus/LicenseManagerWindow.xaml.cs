/*
 * A WPF window for managing customers, their licenses, pending license requests and registered
 * devices through LicenseApiClient. On load it fetches customers and requests. Selecting either
 * one fills a shared editor form, and saving sends a SaveCustomerRequest, then reloads and
 * reselects the saved customer. Most server calls go through Perform, which allows one at a time
 * and turns network or API failures into a status message. A lifetime token, cancelled on close,
 * aborts pending calls, and selectionVersion drops device lists that arrive after the selection
 * has changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

public partial class LicenseManagerWindow
{
    private readonly LicenseApiClient client;
    /// <summary>
    /// Every API call takes this token, so closing the window aborts requests still in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// UserId of the customer being edited; null means saving creates a new customer.
    /// </summary>
    private Guid? selected;
    /// <summary>
    /// Id of the license request the form was filled from, sent along with the save.
    /// </summary>
    private Guid? selectedRequest;
    private bool busy;
    /// <summary>
    /// Bumped by Reset and by each customer selection. For example, selecting A captures 5 and then
    /// selecting B makes it 6, so A's late device list sees 5 != 6 and is discarded.
    /// </summary>
    private int selectionVersion;

    internal LicenseManagerWindow(LicenseApiClient client, MainWindow owner)
    {
        this.client = client;
        InitializeComponent();
        Owner = owner;
        // Lets resources defined on the main window resolve in this window too.
        Resources.MergedDictionaries.Add(owner.Resources);
        Reset();
        Loaded += async (_, _) => await Perform(LoadCustomers);
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            PasswordInput.Clear();
        };
    }

    /// <summary>
    /// A call made while another action runs returns at once and is dropped, not queued; Workspace
    /// stays disabled until the action finishes.
    /// </summary>
    private async Task Perform(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        Workspace.IsEnabled = false;
        Message.Text = "İşlem yapılıyor…";
        // Cancellation after close is silent, while other cancellations such as timeouts get the
        // generic message. LicenseApiException shows the server's own text, and any exception type
        // not listed propagates.
        try { await action(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is LicenseApiException or HttpRequestException or IOException or OperationCanceledException or System.Text.Json.JsonException)
        {
            Message.Text = exception is LicenseApiException ? exception.Message : "Sunucuya ulaşılamadı. Bağlantınızı kontrol edip tekrar deneyin.";
        }
        finally { busy = false; Workspace.IsEnabled = true; }
    }

    private async Task LoadCustomers()
    {
        // Customers load before requests, so if the second call fails the grid already shows fresh
        // customers while the requests list stays stale.
        var customers = await client.CustomersAsync(lifetime.Token);
        Customers.ItemsSource = customers.Select(c => new Row(c)).ToArray();
        var requests = await client.LicenseRequestsAsync(lifetime.Token);
        Requests.ItemsSource = requests;
        RequestsTab.Header = $"Lisans talepleri ({requests.Length})";
        Message.Text = $"{customers.Length} müşteri · {requests.Length} bekleyen lisans talebi · Değişiklikler işlem geçmişine kaydedilir.";
    }

    private async void Refresh(object sender, RoutedEventArgs e) => await Perform(LoadCustomers);
    private void NewCustomer(object sender, RoutedEventArgs e)
    {
        // Ignored while busy so the form is not cleared under a running save.
        if (busy) return;
        Customers.SelectedItem = null;
        Requests.SelectedItem = null;
        Reset();
    }

    private void Reset()
    {
        // Invalidates any device list still being fetched for an earlier selection.
        selectionVersion++;
        selectedRequest = null;
        RequestDetailsPanel.Visibility = Visibility.Collapsed;
        selected = null;
        EditorHeading.Text = "Yeni müşteri";
        CompanyInput.Clear(); NameInput.Clear(); EmailInput.Clear(); PasswordInput.Clear(); NoteInput.Clear();
        StartInput.SelectedDate = DateTime.Today;
        // Default end is inclusive: starting on 10 March it shows 9 March next year, and saving
        // adds the day back.
        EndInput.SelectedDate = DateTime.Today.AddYears(1).AddDays(-1);
        StatusInput.SelectedIndex = 0;
        DeviceLimitInput.Text = "1";
        Devices.ItemsSource = null;
    }

    private void SelectRequest(object sender, SelectionChangedEventArgs e)
    {
        // Also fires when the selection is cleared, which returns here.
        if (Requests.SelectedItem is not LicenseRequestInfo request) return;
        // Clearing the customer selection raises SelectCustomer, which returns because nothing is
        // selected; Reset then clears selectedRequest, so the request id is set after it.
        Customers.SelectedItem = null;
        Reset();
        selectedRequest = request.Id;
        var details = request.Details;
        EditorHeading.Text = "Lisans talebinden yeni müşteri";
        NameInput.Text = details.DisplayName;
        EmailInput.Text = details.Email;
        CompanyInput.Text = details.Company;
        DeviceLimitInput.Text = details.UserCount.ToString();
        RequestDetailsPanel.Visibility = Visibility.Visible;
        RequestDetails.Text = $"Başvuru: {request.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}\nTelefon: {details.Phone}\nKullanıcı sayısı: {details.UserCount}\nVergi dairesi: {details.TaxOffice}\nVergi no: {details.TaxNumber}\nAdres: {details.Address}";
        Message.Text = "Talebi değerlendirin, yeni hesap için şifre belirleyip müşteri ve lisansı kaydedin. Kayıt sonrası talep işlenmiş olarak saklanır.";
    }

    private async void SelectCustomer(object sender, SelectionChangedEventArgs e)
    {
        if (Customers.SelectedItem is not Row row) return;
        Requests.SelectedItem = null;
        selectedRequest = null;
        RequestDetailsPanel.Visibility = Visibility.Collapsed;
        var customer = row.Customer;
        // Captured before the await so the device reply can be matched to this selection.
        var version = ++selectionVersion;
        selected = customer.UserId;
        EditorHeading.Text = "Müşteri ve lisans";
        EmailInput.Text = customer.Email;
        NameInput.Text = customer.DisplayName;
        PasswordInput.Clear();
        NoteInput.Clear();
        Devices.ItemsSource = null;
        CompanyInput.Text = customer.License?.Company ?? "";
        StartInput.SelectedDate = customer.License?.StartsAt.LocalDateTime.Date ?? DateTime.Today;
        // ExpiresAt is an exclusive end; one tick earlier gives the last included day, so an
        // expiry at local midnight on 1 January shows 31 December.
        EndInput.SelectedDate = customer.License?.ExpiresAt.ToLocalTime().AddTicks(-1).Date ?? DateTime.Today.AddYears(1).AddDays(-1);
        DeviceLimitInput.Text = (customer.License?.DeviceLimit ?? 1).ToString();
        // Any other or missing status selects the first item.
        StatusInput.SelectedIndex = customer.License?.Status switch { "suspended" => 1, "revoked" => 2, _ => 0 };
        try
        {
            var devices = await client.DevicesAsync(customer.UserId, lifetime.Token);
            // Applied only if no newer selection or reset happened and the window is still open.
            if (version == selectionVersion && !lifetime.IsCancellationRequested)
                Devices.ItemsSource = devices.Select(d => new DeviceRow(d)).ToArray();
        }
        catch (Exception exception) when (exception is LicenseApiException or HttpRequestException or OperationCanceledException or IOException or System.Text.Json.JsonException)
        {
            if (!lifetime.IsCancellationRequested)
                Message.Text = "Cihaz listesi alınamadı. Yenile seçeneğiyle tekrar deneyin.";
        }
    }

    private async void SaveCustomer(object sender, RoutedEventArgs e)
    {
        // Needs both dates, an integer device limit from 1 to 1000 and an end not before the
        // start.
        if (StartInput.SelectedDate is not DateTime start || EndInput.SelectedDate is not DateTime end || !int.TryParse(DeviceLimitInput.Text, out var deviceLimit) || end < start || deviceLimit is < 1 or > 1000)
        { Message.Text = "Başlangıç, bitiş ve cihaz sınırını kontrol edin."; return; }
        // Local calendar days become UTC instants, with the end moved to the start of the
        // following day to undo the display offset. The password is sent untrimmed and status
        // comes from the chosen item's Tag.
        var request = new SaveCustomerRequest(selected, EmailInput.Text.Trim(), NameInput.Text.Trim(), PasswordInput.Password, CompanyInput.Text.Trim(), (string)((ComboBoxItem)StatusInput.SelectedItem).Tag, new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Local)).ToUniversalTime(), new DateTimeOffset(DateTime.SpecifyKind(end.AddDays(1), DateTimeKind.Local)).ToUniversalTime(), deviceLimit, NoteInput.Text.Trim(), selectedRequest, 1);
        await Perform(async () =>
        {
            var response = await client.SaveCustomerAsync(request, lifetime.Token);
            PasswordInput.Clear();
            // After the reload, reselecting by the returned userId raises SelectCustomer, which
            // refills the form and fetches devices; if no row matches, nothing stays selected.
            await LoadCustomers();
            var id = response.GetProperty("userId").GetGuid();
            Customers.SelectedItem = Customers.Items.Cast<Row>().FirstOrDefault(r => r.Customer.UserId == id);
            Message.Text = "Müşteri ve lisans kaydedildi. Süre değişiklikleri açık oturumlarda da uygulanır.";
        });
    }

    private async void RevokeDevice(object sender, RoutedEventArgs e)
    {
        // Only a device that is not already revoked qualifies.
        if (Devices.SelectedItem is not DeviceRow row || row.Device is not { Revoked: false })
        { Message.Text = "Aktif bir cihaz seçin."; return; }
        // Defaults to No, so pressing Enter does not revoke.
        if (AppMessageBox.Show(this, row.Device.Name + " cihazının erişimi kaldırılsın mı? Açık oturumu da sonlandırılacak.", "Cihaz erişimi", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await Perform(async () =>
        {
            await client.RevokeDeviceAsync(row.Device.Id, lifetime.Token);
            // The list is refreshed only while a customer is selected.
            if (selected is { } id) Devices.ItemsSource = (await client.DevicesAsync(id, lifetime.Token)).Select(d => new DeviceRow(d)).ToArray();
            Message.Text = "Cihazın erişimi kaldırıldı.";
        });
    }

    private async void RestoreDevice(object sender, RoutedEventArgs e)
    {
        if (Devices.SelectedItem is not DeviceRow row || row.Device is not { Revoked: true })
        { Message.Text = "Erişimi kaldırılmış bir cihaz seçin."; return; }
        await Perform(async () =>
        {
            await client.RestoreDeviceAsync(row.Device.Id, lifetime.Token);
            if (selected is { } id) Devices.ItemsSource = (await client.DevicesAsync(id, lifetime.Token)).Select(d => new DeviceRow(d)).ToArray();
            Message.Text = "Cihaz erişimi açıldı. Müşteri yeniden giriş yapabilir.";
        });
    }

    private sealed record Row(CustomerInfo Customer)
    {
        public string Email => Customer.Email;
        /// <summary>
        /// Same one-tick shift as the editor, so the grid shows the last included day.
        /// </summary>
        public string EndDate => Customer.License?.ExpiresAt.ToLocalTime().AddTicks(-1).ToString("dd.MM.yyyy") ?? "—";
        /// <summary>
        /// Suspended and revoked take precedence, then expiry, then a future start, all compared in
        /// UTC; anything else counts as active.
        /// </summary>
        public string Status => Customer.License is null ? "Lisans yok" : Customer.License.Status switch { "suspended" => "Durduruldu", "revoked" => "İptal", _ when Customer.License.ExpiresAt <= DateTimeOffset.UtcNow => "Süresi doldu", _ when Customer.License.StartsAt > DateTimeOffset.UtcNow => "Başlamadı", _ => "Aktif" };
    }

    private sealed record DeviceRow(DeviceInfo Device)
    {
        public string Label => $"{Device.Name} · {Device.LastSeen.ToLocalTime():dd.MM.yyyy HH:mm} · {(Device.Revoked ? "Kaldırıldı" : "Aktif")}";
    }
}
