/*
 * Code-behind for a resource dictionary whose title-bar buttons minimise, maximise or restore, and
 * close whichever window contains the clicked element. Each handler looks up that window with
 * Window.GetWindow and does nothing when none is found. The sender must be a DependencyObject, or
 * the cast throws.
 */
using System.Windows;
using System.Windows.Controls;

namespace TedarikciPlus;

/// <summary>
/// Uygulama penceresi için tüm sayfalarda değişmeyen özel üst çubuk.
/// </summary>
public partial class WindowFrame : ResourceDictionary
{
    public WindowFrame()
    {
        InitializeComponent();
    }

    private void Minimize(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow((DependencyObject)sender);
        if (window != null)
            SystemCommands.MinimizeWindow(window);
    }

    private void ToggleMaximize(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow((DependencyObject)sender);
        if (window == null) return;

        // Maximize acts as a toggle: a maximised window is restored, and any other state is
        // maximised.
        if (window.WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(window);
        else
            SystemCommands.MaximizeWindow(window);
    }

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow((DependencyObject)sender);
        if (window != null)
            SystemCommands.CloseWindow(window);
    }
}
