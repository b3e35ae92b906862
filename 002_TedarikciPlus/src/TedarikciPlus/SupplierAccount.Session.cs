namespace TedarikciPlus;

// How far a supplier's portal session has come in this run of the app.
internal enum SupplierPreparation { None, NeedsAction, Submitted, Ready, Searchable }

// How far a supplier in training has been taught.
internal enum SessionTrainingPhase { SignIn, Search, SearchReady }

internal sealed record SessionTraining(SessionTrainingPhase Phase);

internal static class SessionTrainingPhases
{
    /// <summary>
    /// Only SearchReady ends training. SignIn and Search both count as in progress.
    /// </summary>
    internal static bool InProgress(this SessionTrainingPhase phase) => phase != SessionTrainingPhase.SearchReady;
}

internal static class PortalPages
{
    extension(PortalPage page)
    {
        internal SupplierPreparation State => page switch
        {
            PortalPage.SignedIn => SupplierPreparation.Ready,
            PortalPage.Loading => SupplierPreparation.Submitted,
            PortalPage.Login or PortalPage.SignedOut or PortalPage.Credentials or PortalPage.Blocked => SupplierPreparation.NeedsAction,
            _ => SupplierPreparation.None
        };

        // What the user is asked to do next on the portal, or null when nothing.
        internal string? Step => page switch
        {
            PortalPage.Login or PortalPage.SignedOut => "Portalda giriş yapın.",
            PortalPage.Credentials => "Portalın giriş ekranındaki işlemi tamamlayın.",
            PortalPage.Blocked => "Portal girişi engelledi. Portalı açıp kontrol edin.",
            PortalPage.AddressRequired => "Hesaba geçerli bir giriş adresi ekleyin.",
            _ => null
        };

        internal bool HasSearchOptions => page == PortalPage.SignedIn;

        internal string Summary => page switch
        {
            PortalPage.SignedIn => "Toptancı oturumu açık.",
            PortalPage.Loading => "Toptancı portalı yükleniyor…",
            PortalPage.Unavailable => "Toptancı portalı açılamadı.",
            _ => page.Step ?? "Toptancı oturumu bekleniyor."
        };
    }
}

// Whether a sign-in made with the saved login has reached a signed-in portal in this run; the first one ends the
// guidance of a new installation.
internal static class JourneyNotice
{
    internal static bool SignedIn { get; private set; }

    /// <summary>
    /// Sticky for the process: once a sign-in succeeds, later false values never reset it.
    /// </summary>
    internal static void Update(bool signedIn) => SignedIn |= signedIn;
}

internal sealed partial record SupplierAccount
{
    internal bool IsAuthenticated { get; private set; }
    internal SupplierPreparation LastPreparation { get; private set; }
    internal string? LastStep { get; private set; }
    internal bool CredentialsMatchCapture { get; set; }
    internal bool LogoAvailable { get; set; }

    /// <summary>
    /// Null unless the supplier is in training. A stored search profile means SearchReady,
    /// otherwise a sign-in profile means Search, and with neither the phase is SignIn.
    /// </summary>
    internal SessionTraining? Training => !SharedSupplierCatalog.IsTraining(this) ? null
        : new(PortalSearchProfiles.Local.Find(this) is not null ? SessionTrainingPhase.SearchReady
            : PortalSignInProfiles.Local.Find(this) is not null ? SessionTrainingPhase.Search : SessionTrainingPhase.SignIn);

    // Records the portal's state; true when the session newly needs the user.
    internal bool UpdatePreparation(SupplierPreparation state, string? step)
    {
        // Highlights only a NeedsAction state that is new, or whose step text changed. Repeating
        // the same step does not highlight again.
        var highlighted = state == SupplierPreparation.NeedsAction && (LastPreparation != state || LastStep != step);
        // A later Ready report does not downgrade Searchable, so search options found once stay
        // recorded.
        if (!(state == SupplierPreparation.Ready && LastPreparation == SupplierPreparation.Searchable)) LastPreparation = state;
        LastStep = step;
        return highlighted;
    }

    internal bool UpdateSearchOptions(bool available)
    {
        // Searchable is reached only from Ready. Reporting false never lowers the state.
        if (available && LastPreparation == SupplierPreparation.Ready) LastPreparation = SupplierPreparation.Searchable;
        return LastPreparation == SupplierPreparation.Searchable;
    }

    internal void UpdateProgress(SupplierSignInProgress progress) =>
        IsAuthenticated = progress.Phase == SupplierSignInPhase.Ready;
}
