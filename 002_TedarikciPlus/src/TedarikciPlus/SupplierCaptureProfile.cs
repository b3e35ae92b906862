/*
 * Pairs a Guid identifier with a shared supplier profile.
 */
namespace TedarikciPlus;

internal sealed record SupplierCaptureProfile(Guid Id, SharedSupplierProfile Profile);
