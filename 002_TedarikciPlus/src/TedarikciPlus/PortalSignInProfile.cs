/*
 * Immutable records describe, per portal key and route, the four sign-in form controls and a photo
 * control; as records, they compare by value.
 */
namespace TedarikciPlus;

internal sealed record PortalSignInProfile(
    string Key,
    string Route,
    PortalSignInControl Customer,
    PortalSignInControl User,
    PortalSignInControl Password,
    PortalSignInControl Submit);

internal sealed record PortalPhotoControl(string Tag, string Attribute, string Value);

/// <summary>
/// NoImages defaults to false when omitted.
/// </summary>
internal sealed record PortalPhotoProfile(string Key, string Route, PortalPhotoControl Control, bool NoImages = false);

internal sealed record PortalPhotoCapture(string Source, PortalPhotoControl Control);
