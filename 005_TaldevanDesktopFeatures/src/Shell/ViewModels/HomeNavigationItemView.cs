using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public sealed partial class HomeNavigationItemView : ObservableObject
{
    public HomeNavigationItemView(string label, Symbol icon, HomeScreenKind target)
    {
        Label = label;
        Icon = icon;
        Target = target;
    }

    public string Label { get; }

    public Symbol Icon { get; }

    public HomeScreenKind Target { get; }

    [ObservableProperty]
    private bool isSelected;
}
