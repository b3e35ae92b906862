/*
 * Sign-in progress pairs a phase with a user-facing message, and two shared instances cover the
 * open and closed session states.
 */
namespace TedarikciPlus;

internal enum SupplierSignInPhase
{
    Idle,
    SigningIn,
    Ready,
    Verification,
    Error
}

internal sealed record SupplierSignInProgress(SupplierSignInPhase Phase, string Message)
{
    internal static readonly SupplierSignInProgress Completed = new(SupplierSignInPhase.Ready, "Oturum açık");
    internal static readonly SupplierSignInProgress Unknown = new(SupplierSignInPhase.Idle, "Oturum kapalı");
    /// <summary>
    /// Only Error and Verification need attention, and Title derives its heading from the same
    /// phase.
    /// </summary>
    internal bool NeedsAttention => Phase is SupplierSignInPhase.Error or SupplierSignInPhase.Verification;
    internal string Title => Phase == SupplierSignInPhase.Verification
        ? "Girişi tamamlayın"
        : "Giriş tamamlanamadı";
}
