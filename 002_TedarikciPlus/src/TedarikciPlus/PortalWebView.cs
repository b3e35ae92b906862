namespace TedarikciPlus;

/// <summary>The WebView2 control that shows a supplier portal in <see cref="SupplierPortal"/>.</summary>
public sealed class PortalWebView : Microsoft.Web.WebView2.Wpf.WebView2;
