/*
 * Groups optional product catalog text fields into one immutable value.
 */
namespace TedarikciPlus;

/// <summary>
/// Omitted arguments stay null, and equality compares the value of every field.
/// </summary>
internal sealed record CatalogFields(
    string? ManufacturerCode = null,
    string? BrandCode = null,
    string? ProductId = null,
    string? Barcode = null,
    string? Category = null,
    string? EquivalentCodes = null,
    string? ProductName = null,
    string? Description = null,
    string? Source = null,
    string? BrandName = null,
    string? OemCodes = null);
