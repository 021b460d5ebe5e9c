using Avalonia.Controls;
using Avalonia.Input;
using LanriDor.Player.ViewModels;

namespace LanriDor.Player.Views;

/// <summary>
/// Sign-in modal. The view only owns window chrome and the wiring
/// from the view-model's <see cref="LoginViewModel.Close"/> callback
/// to <see cref="Window.Close(object)"/>, plus field focus management.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    public LoginWindow(LoginViewModel model) : this()
    {
        DataContext = model;

        // The bool becomes the result returned from ShowDialog.
        model.Close = ok => Close(ok);

        Opened += (_, _) => DestinationBox.Focus();

        model.PropertyChanged += (_, changed) =>
        {
            // Focus moves to the code box only when HasSentCode becomes true, not when it turns
            // false.
            if (changed.PropertyName == nameof(model.HasSentCode) && model.HasSentCode)
            {
                CodeBox.Focus();
            }
        };
    }
}
