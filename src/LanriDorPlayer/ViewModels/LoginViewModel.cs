using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriDor.Player.Services;

namespace LanriDor.Player.ViewModels;

/// <summary>
/// Signs a listener in — an e-mail address or a phone number, then the code that comes back.
/// </summary>
public partial class LoginViewModel(ILibraryService library) : ObservableObject
{
    // Whether the asking step is over and the code has to be typed.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAskingForDestination)), NotifyPropertyChangedFor(nameof(SubmitText))]
    private bool hasSentCode;

    [ObservableProperty]
    private string destination = string.Empty;

    [ObservableProperty]
    private string code = string.Empty;

    [ObservableProperty]
    private string status = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>The first step: giving the server something to send the code to.</summary>
    public bool IsAskingForDestination => !HasSentCode;

    /// <summary>The label the submit button wears in either step.</summary>
    public string SubmitText => HasSentCode ? "Listen" : "Send me a code";

    /// <summary>The dialog sets this; it closes the dialog with whether a session was made.</summary>
    public Action<bool>? Close { get; set; }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // A press while a request is in flight is ignored.
        if (IsBusy) return;

        if (HasSentCode) await SignInAsync();
        else await SendCodeAsync();
    }

    private async Task SendCodeAsync()
    {
        string typed = Destination.Trim();
        // Input of only whitespace counts as empty, and no request is sent.
        if (typed.Length == 0)
        {
            Status = "Type the e-mail address or the phone number you are known by.";
            return;
        }

        IsBusy = true;
        Status = "Sending a code…";
        try
        {
            // Status and HasSentCode change only after the request returns. Only ApiException is
            // caught here; other exceptions leave through the command, and finally still clears
            // IsBusy.
            await library.RequestCodeAsync(typed);

            // The same words whether or not anyone is listening there.
            Status = "If " + typed + " is a listener here, a code is on its way.";
            // The trimmed text is written back, so sign-in uses exactly the destination the code
            // was sent to.
            Destination = typed;
            HasSentCode = true;
        }
        catch (ApiException ex)
        {
            // The server words its own complaints; they are fit for the listener.
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SignInAsync()
    {
        string typed = Code.Trim();
        if (typed.Length == 0)
        {
            Status = "Type the code that was sent to you.";
            return;
        }

        IsBusy = true;
        Status = "Signing in…";
        try
        {
            // False means a wrong code. The code field is cleared, but the step stays on code
            // entry.
            if (await library.SignInAsync(Destination, typed)) Close?.Invoke(true);
            else
            {
                Status = "That code does not work. Ask for another one.";
                Code = string.Empty;
            }
        }
        catch (ApiException ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Goes back to the part where an address is given — a code may have missed.</summary>
    [RelayCommand]
    private void StartOver()
    {
        // Destination is kept, so the first step shows the address that was typed before.
        HasSentCode = false;
        Code = string.Empty;
        Status = string.Empty;
    }

    /// <summary>Closes without having signed in.</summary>
    [RelayCommand]
    private void Cancel() => Close?.Invoke(false);
}
