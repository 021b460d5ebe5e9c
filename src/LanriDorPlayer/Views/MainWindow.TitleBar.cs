/*
 * Custom title bar handlers for the main window: a left press on the bar drags the window, and
 * three buttons close it, minimize it, or switch it between maximized and normal.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace LanriDor.Player.Views;

public partial class MainWindow : Window
{
    private void WindowBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Only a left press starts a drag; other buttons return without handling the event.
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        BeginMoveDrag(e);
        e.Handled = true;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MaximizeButton_Click(object? sender, RoutedEventArgs e)
    {
        // Any state but Maximized, including Minimized, becomes Maximized, and only Maximized goes
        // back to Normal.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }
}
