using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Billing.Views;

/// <summary>
/// 契約案内ダイアログの View。
/// </summary>
public partial class PremiumGateDialogView : UserControl
{
    /// <summary>
    /// View for the paid-plan dialog; the bindings come from PremiumGateViewModel.
    /// </summary>
    public PremiumGateDialogView()
    {
        // Loads the compiled AXAML, whose compiled bindings need that view model type.
        InitializeComponent();
    }
}
