namespace TedarikciPlus;

internal enum SupplierSignInPhase
{
    Idle,
    SigningIn,
    Ready,
    Verification,
    Error
}
