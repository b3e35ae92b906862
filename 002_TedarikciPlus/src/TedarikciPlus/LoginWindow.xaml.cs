/*
 * Acts as a sign-in gate. It pre-fills credentials from RememberedLoginStore and authenticates
 * through ApplicationUserStore. On success it sets SignedInUser and DialogResult, so the caller
 * can read the account and LicenseClient. After a successful sign-in, the Remember me box decides
 * whether the credentials are saved or cleared, and inactive accounts also clear them. The
 * signingIn flag blocks overlapping attempts, and closing the window cancels the lifetime token
 * and empties the password box.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using TedarikciPlus.Licensing;
using WpfMouseButton = System.Windows.Input.MouseButton;

namespace TedarikciPlus;

public partial class LoginWindow : Window
{
    private readonly ApplicationUserStore users = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly RememberedLoginStore remembered = new(null);
    private bool signingIn;

    /// <summary>The account that signed in, once the gate lets the user through.</summary>
    internal ApplicationUser? SignedInUser { get; private set; }

    /// <summary>
    /// Returns the user store's own client, the same store that SignIn authenticates through,
    /// rather than creating a new one.
    /// </summary>
    internal LicenseApiClient LicenseClient => users.Client;

    /// <summary>Shown as an error when the window opens.</summary>
    internal string? InitialMessage { get; init; }

    public LoginWindow()
    {
        InitializeComponent();

        // A stored login ticks Remember me and fills both fields before the window is shown.
        RememberedLogin? stored = remembered.Load();
        if (stored is not null)
        {
            RememberMe.IsChecked = true;
            EmailInput.Text = stored.Email;
            PasswordInput.Password = stored.Password;
        }

        Loaded += (_, _) =>
        {
            EmailInput.Focus();
            UpdateCapsLock();

            // Checked in Loaded rather than the constructor because init properties are assigned
            // only after the constructor has run.
            if (InitialMessage is not null)
            {
                ShowError(InitialMessage);
            }
        };
        // Caps Lock is rechecked on every key release and on reactivation, since the user can
        // toggle it at any time.
        PreviewKeyUp += (_, _) => UpdateCapsLock();
        Activated += (_, _) => UpdateCapsLock();
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            PasswordInput.Clear();
        };
    }

    private void UpdateCapsLock() =>
        CapsWarning.Visibility = Keyboard.IsKeyToggled(Key.CapsLock)
            ? Visibility.Visible
            : Visibility.Collapsed;

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == WpfMouseButton.Left)
        {
            DragMove();
        }
    }

    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// ShowDialog blocks this window until the request window closes.
    /// </summary>
    private void RequestLicense(object sender, RoutedEventArgs e) =>
        new LicenseRequestWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Only file-access failures are reported here; other exceptions are not caught.
    /// </summary>
    private void ForgetLogin(object sender, RoutedEventArgs e)
    {
        try
        {
            remembered.Clear();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Kayıtlı giriş bilgileri silinemedi. Dosya izinlerini kontrol edin.");
        }
    }

    private async void SignIn(object sender, RoutedEventArgs e)
    {
        if (signingIn)
        {
            return;
        }

        // The e-mail is trimmed and lower-cased the same way as in the license request form, but
        // the password is taken exactly as typed.
        string email = EmailInput.Text.Trim().ToLowerInvariant();
        string password = PasswordInput.Password;

        if (email.Length == 0 || password.Length == 0)
        {
            ShowError("E-posta ve şifre girin.");
            return;
        }

        signingIn = true;
        SignInButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;

        try
        {
            SignedInUser = await users.SignInAsync(email, password, lifetime.Token);
            // Saves the e-mail that the store returns, not the typed text. Unchecking the box
            // clears any earlier saved login once a sign-in succeeds.
            if (RememberMe.IsChecked == true)
            {
                remembered.Save(SignedInUser.Email, password);
            }
            else
            {
                remembered.Clear();
            }

            // DialogResult true tells the ShowDialog caller that SignedInUser is now set.
            DialogResult = true;
            Close();
        }
        catch (LicenseAuthenticationException ex) when (ex.Code is "ACCOUNT_NEEDS_ACTIVATION" or "ACCOUNT_DISABLED")
        {
            // The account is inactive, so this PC has nothing to remember yet.
            remembered.Clear();
            ShowError(ex.Message);
        }
        catch (LicenseAuthenticationException ex) when (ex.Code == "INVALID_CREDENTIALS")
        {
            // Wrong credentials leave any remembered login untouched, unlike the inactive-account
            // case above.
            ShowError("E-posta veya şifre hatalı.");
        }
        catch (HttpRequestException)
        {
            ShowError("Sunucuya bağlanılamadı. İnternet bağlantınızı ve firewall izinlerini kontrol edin.");
        }
        catch
        {
            // Any other failure gets a generic retry message, and the remembered login stays
            // unchanged.
            ShowError("Giriş şu anda kontrol edilemedi. Lütfen tekrar deneyin.");
        }
        finally
        {
            // The button is re-enabled on every outcome so the user can try again.
            signingIn = false;
            SignInButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
