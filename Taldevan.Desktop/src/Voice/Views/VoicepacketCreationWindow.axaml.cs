using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.ViewModels;

namespace Taldevan.Desktop.Features.Voice.Views;

/// <summary>
/// Window of the voice creation wizard. A close from the title bar or the OS is turned into a close
/// request to the view model, which may ask to save or discard a recording first; the window
/// really closes only through CloseForApprovedExit.
/// </summary>
public partial class VoicepacketCreationWindow : Window
{
    private bool _closeApproved;

    public VoicepacketCreationWindow()
    {
        InitializeComponent();
    }

    public void CloseForApprovedExit()
    {
        _closeApproved = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_closeApproved && DataContext is VoicepacketCreationViewModel viewModel)
        {
            e.Cancel = true;
            _ = viewModel.RequestNativeVoicepacketCreationCloseAsync();
            return;
        }

        base.OnClosing(e);
    }
}
