using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LanriDor.Player.Services.BrowserHost;
using LanriDor.Player.ViewModels;

namespace LanriDor.Player.Views;

public partial class MainWindow : Window
{
    private readonly IBrowserHostService _browserHostService;

    public MainWindow()
    {
        InitializeComponent();
    }

    public MainWindow(IBrowserHostService browserHostService, MainWindowViewModel viewModel)
    {
        _browserHostService = browserHostService;
        DataContext = viewModel;
        // InitializeComponent creates TitleBorder, so it must run before the address view is
        // attached below.
        InitializeComponent();

        TitleBorder.Child = _browserHostService.AddressView;

        _browserHostService.TitleChanged += (_, title) => Title = title;
        // WebView stays null until this finishes, which is why later uses go through ?.
        Opened += async (_, _) => await _browserHostService.CreateWebViewAsync();

        SizeChanged += (_, _) => _browserHostService.UpdateWebViewBounds();

        // Bounds follow moves as well as resizes, so the web view keeps tracking the window.
        PositionChanged += (_, _) => _browserHostService.UpdateWebViewBounds();

        Closed += (_, _) =>
        {
            // Dispose the web view before Environment.Exit ends the whole process.
            _browserHostService.WebView?.Dispose();
            Environment.Exit(0);
        };
    }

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
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OpenDevTools_Click(object? sender, RoutedEventArgs e)
    {
        _browserHostService.WebView?.OpenDevTools();
    }

    private void ExitApp_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void KeepsakeLink_Click(object? sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://code.example/project-home")
        {
            UseShellExecute = true
        });
    }

    private void Address_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        _browserHostService.NavigateFromAddress();
        e.Handled = true;
    }

    private void NavigateResource_Click(object? sender, RoutedEventArgs e)
    {
        // Ignore buttons without a resource parameter or whose resource has no Id.
        if (sender is not Button { CommandParameter: MoegirlResource resource } || resource.Id is null)
        {
            return;
        }

        _browserHostService.NavigateToMoegirl(resource.Id);
    }
}
