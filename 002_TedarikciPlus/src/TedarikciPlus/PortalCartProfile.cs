/*
 * Immutable records that describe how to drive a portal's cart: the controls for adding a product,
 * opening the cart, reading its rows and removing an entry. PortalCartProfile groups these under a
 * Key, and each part defaults to null so a profile can leave any step undefined.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>
/// Leaving DoubleClickRow null makes SubmissionGates on the owning profile count one script pass
/// instead of two.
/// </summary>
internal sealed record PortalCartProduct(
    string Route,
    PortalCartControl Scope,
    PortalCartControl Quantity,
    PortalCartControl Add,
    PortalCartControl DoubleClickRow = null,
    PortalCartControl OpenControl = null);

internal sealed record PortalCartOpen(
    string Route,
    PortalCartControl Control,
    string? CodeQuery = null,
    string? BrandQuery = null);

internal sealed record PortalCartRows(
    string Route,
    string Container,
    string RowTag,
    string Shape,
    int Code,
    int Quantity);

internal sealed record PortalCartRemove(
    PortalCartControl Control,
    PortalCartControl ContextTarget = null);

internal sealed record PortalCartProfile(
    string Key,
    PortalCartProduct Product = null,
    PortalCartOpen Open = null,
    string ViewRoute = null,
    PortalCartRows Rows = null,
    bool Reused = false,
    PortalCartRemove Remove = null)
{
    // The script passes an add takes: two when the product row must first be opened, else one.
    internal int SubmissionGates => Product?.DoubleClickRow is null ? 1 : 2;
}

internal sealed record PortalSignInControl(string Tag, string Attribute, string Name);
