using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Auth.Services;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Sign-in screen: login opens the browser and waits for it; a failure is shown, a cancel is not.
/// </summary>
public sealed partial class WelcomeViewModel(DesktopAuthService auth) : ObservableObject
{
    private CancellationTokenSource? _loginCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLogin))]
    private bool _isCheckingSession;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLogin))]
    private bool _isWaitingForBrowser;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    /// <summary>
    /// Both flags must be false; the change attributes on them keep bindings to CanLogin up to
    /// date.
    /// </summary>
    public bool CanLogin => !IsCheckingSession && !IsWaitingForBrowser;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Returns without effect while a session check or another login is still in progress.
        if (!CanLogin)
        {
            return;
        }

        using var loginCts = new CancellationTokenSource();
        // The field lets CancelLogin reach this token; finally clears it before the using disposes
        // the source.
        _loginCts = loginCts;
        ErrorMessage = null;
        IsWaitingForBrowser = true;
        try
        {
            await auth.LoginAsync(loginCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Cleared before the waiting flag drops, so once login is allowed again CancelLogin
            // finds no source and does nothing.
            _loginCts = null;
            IsWaitingForBrowser = false;
        }
    }

    [RelayCommand]
    private void CancelLogin() => _loginCts?.Cancel();
}
