using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

/// <summary>
/// Format defaults to Auto.
/// </summary>
internal sealed record StockCodeField(string Path,StockCodeFormat Format=StockCodeFormat.Auto);

/// <summary>
/// Verified and Active both default to false, so a template entry is ignored until it is activated,
/// and its codes stay unverified until it is verified.
/// </summary>
internal sealed record PortalStockProfile(
    string Portal,string Source,bool Verified=false,bool Active=false,
    string? ProductsPath=null,StockCodeField[]? Fields=null);

internal readonly record struct StockCodeValue(string Text,StockCodeState State);

// Separates configuration absence from an observed empty page and makes data-quality diagnostics
// user-readable without exposing row contents or marking a whole profile configured for one miss.
internal sealed record StockCodeReport(
    int Rows,int Missing,int Unreadable,int Conflicting,
    string[] ArrayPaths,string[] FieldPaths,bool UsesProfile,bool HasProductList=true,int Unverified=0);
