namespace TedarikciPlus;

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
    PortalSearchLayout Layout,
    string? ResultRoute = null,
    string? StartRoute = null,
    PortalSearchStep[]? Steps = null,
    bool SearchHasQuery = false);

internal sealed record PortalCartControl(
    string Tag,
    string Attribute,
    string Name);
