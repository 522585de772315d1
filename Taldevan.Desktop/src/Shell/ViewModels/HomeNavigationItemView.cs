using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public sealed partial class HomeNavigationItemView : ObservableObject
{
    public HomeNavigationItemView(string label, Symbol symbol, HomeScreenKind target)
    {
        Label = label;
        Symbol = symbol;
        Target = target;
    }

    public string Label { get; }

    public Symbol Symbol { get; }

    public HomeScreenKind Target { get; }

    /// <summary>
    /// Only Active can change; label, symbol and target are fixed when the item is built.
    /// </summary>
    [ObservableProperty]
    private bool active;
}
