/*
 * Immutable records group a supplier's portal URL, revision and its search, cart, sign-in and
 * photo profiles.
 */
using System;

namespace TedarikciPlus;

internal sealed record SharedSupplierProfile(
    string Name,
    string PortalUrl,
    int Revision,
    PortalSearchProfile Search,
    PortalCartProfile Cart,
    PortalSignInProfile SignIn,
    PortalPhotoProfile Photo);

/// <summary>
/// Status is a free string, not an enum.
/// </summary>
internal sealed record SupplierSupportRequest(
    Guid Id,
    string Name,
    string PortalUrl,
    string Status,
    string RequestedBy,
    bool TrainingEnabled,
    bool HasDraft);
