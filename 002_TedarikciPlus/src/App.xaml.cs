using System.Windows;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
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
    }
}
