using System.Windows;

namespace TedarikciPlus;

/// <summary>The app's message box, always owned by the window that asks.</summary>
internal static class AppMessageBox
{
    internal static MessageBoxResult Show(Window owner, string text, string title,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None) =>
        MessageBox.Show(owner, text, title, buttons, icon, defaultResult);
}

/// <summary>The main window's theme switch, which a modal window turns off while its work runs.</summary>
internal static class ModalThemeBridge
{
    internal static UIElement Toggle { get; set; } = null!;
}
