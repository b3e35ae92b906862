/*
 * Collects a license purchase request from a form, checks that the required fields are filled and
 * that the e-mail is valid, then sends it through LicenseApiClient and reports the returned
 * receipt. Submit uses the busy flag to block re-entry and disables the form while the request is
 * in flight. The lifetime token passed to the request is cancelled when the window closes. Blank
 * optional fields are sent as null.
 */
using System.Net.Http;
using System.Windows;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

public partial class LicenseRequestWindow : Window
{
    private readonly CancellationTokenSource lifetime = new();
    private bool busy;

    public LicenseRequestWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => NameInput.Focus();
        Closed += (_, _) => lifetime.Cancel();
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private async void Submit(object sender, RoutedEventArgs e)
    {
        // Repeated clicks while a request is pending are ignored rather than queued.
        if (busy)
        {
            return;
        }

        string company = CompanyInput.Text.Trim();
        string name = NameInput.Text.Trim();
        string email = EmailInput.Text.Trim().ToLowerInvariant();
        string phone = PhoneInput.Text.Trim();

        if (company.Length == 0 || name.Length == 0 || email.Length == 0 || phone.Length == 0)
        {
            ShowMessage("Firma, ad soyad, e-posta ve telefon alanları zorunludur.");
            return;
        }

        if (!System.Net.Mail.MailAddress.TryCreate(email, out System.Net.Mail.MailAddress? address)
            || !address.Address.Equals(email, StringComparison.OrdinalIgnoreCase))
        {
            ShowMessage("Geçerli bir e-posta adresi yazın.");
            return;
        }

        busy = true;
        Form.IsEnabled = false;
        ShowMessage("Satın alma talebi gönderiliyor...");

        try
        {
            using var client = new LicenseApiClient();
            LicenseRequestReceipt receipt = await client.SubmitRequestAsync(
                new LicenseRequestSubmission(company, name, email, phone,
                    NullIfEmpty(TaxOfficeInput.Text), NullIfEmpty(TaxNumberInput.Text),
                    NullIfEmpty(UserCountInput.Text), NullIfEmpty(AddressInput.Text)),
                lifetime.Token);

            // Only a false value adds the note about the failed automatic reply. Any other value
            // leaves the message without it.
            string? mail = receipt.ContactedByMail == false
                ? "\n\nProgram otomatik yanıt göndermeye çalışırken mail servisi hata verdi; talebiniz yine de sisteme kaydedildi."
                : null;

            MessageBox.Show(
                $"Lisans talebiniz oluşturuldu.\n\nTalep no: {receipt.RequestNo}{mail}\n\nNorvel Teknoloji en kısa sürede sizinle iletişime geçecek.",
                "Talep gönderildi", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (HttpRequestException hex)
        {
            // A 400 or 422 status shows the exception's own message. Any other status, or none,
            // shows a generic connectivity hint instead.
            ShowMessage(hex.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.UnprocessableEntity
                ? hex.Message
                : "Talep şu anda gönderilemedi. Programın internet erişimini veya antivirüs engelini kontrol edin.");
        }
        catch
        {
            ShowMessage("Beklenmeyen bir hata oluştu. Lütfen tekrar deneyin.");
        }
        finally
        {
            // This runs on every outcome, so the form is usable again after any error.
            busy = false;
            Form.IsEnabled = true;
        }
    }

    /// <summary>
    /// Whitespace-only text such as "  " becomes null, and "  5 " becomes "5".
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void ShowMessage(string text)
    {
        Message.Text = text;
        Message.Visibility = Visibility.Visible;
    }
}
