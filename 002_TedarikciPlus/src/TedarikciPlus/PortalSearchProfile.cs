namespace TedarikciPlus;

/// <summary>
/// How rows are read from a JSON response: the request Method and Path, the Collection path to the
/// row list, and the field for each value. NativeProductSearch defaults to off.
/// </summary>
internal sealed record PortalJsonRows(
    string Method,
    string Path,
    string[] Collection,
    string Code,
    string Price,
    string Stock,
    string Description,
    string Brand,
    string Oem,
    bool NativeProductSearch = false);

/// <summary>
/// Field and Command use the same unique-control shape as recorded menu steps. Result rows come
/// from DomRows or JsonRows; both are optional.
/// </summary>
internal sealed record PortalSearchLayout(
    PortalSearchField Field,
    PortalSearchField Command,
    string Code,
    string Price,
    string Stock,
    string Description,
    string Brand,
    string Oem,
    bool UseEnter = false,
    PortalDomRows? DomRows = null,
    PortalJsonRows? JsonRows = null,
    string? Warehouses = null,
    bool AutoSearch = false);

internal sealed record PortalSearchProfile(
    string Key,
    string Route,
    PortalSearchLayout? Layout = null,
    string? ResultRoute = null,
    string? StartRoute = null,
    PortalSearchStep[]? Steps = null,
    bool SearchHasQuery = false);

/// <summary>
/// Same shape as PortalSearchField but kept as its own type, so cart controls and search controls
/// are not interchangeable.
/// </summary>
internal sealed record PortalCartControl(
    string Tag,
    string Attribute,
    string Name);

// A control that the recorder script found unique on the page: { tag, attribute, name }.
internal sealed record PortalSearchField(
    string Tag,
    string Attribute,
    string Name);

// The result grid that the script learned: the container, the row shape and the column of each value.
internal sealed record PortalDomRows(
    string Container,
    string RowTag,
    string Shape,
    int Code,
    int Price,
    int Stock,
    int Description,
    int Brand,
    int Oem,
    PortalDomWarehouse[]? Warehouses = null);

internal sealed record PortalDomWarehouse(
    int Index,
    string Name);

// A menu click recorded before the search: the route it starts on, the control and its caption.
internal sealed record PortalSearchStep(
    string Route,
    PortalSearchField Control,
    string Caption);
