using System.Windows;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs before the login dialog, so an updated start acknowledges within the updater's
        // roughly 30 s wait.
        AppUpdates.ConfirmStartup(e.Args);
        SharedSupplierCatalog.LoadCache();
        SignIn(null);
    }

    // The licence gate: nothing past this point runs for a user that the licence server did not let in.
    private void SignIn(string? message)
    {
        var login = new LoginWindow { InitialMessage = message };
        if (login.ShowDialog() != true || login.SignedInUser is not { } user)
        {
            Shutdown();
            return;
        }

        AccountStore.UseApplicationUser(user.Id, user.IsOwner);
        var main = new MainWindow();
        // An ended licence session re-enters SignIn with the session's message.
        main.LicenseSessionEnded += SignIn;
        main.InitializeLicense(login.LicenseClient);
        MainWindow = main;
        // From here closing the main window ends the app; an ended licence session switches back before it closes.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }
}
