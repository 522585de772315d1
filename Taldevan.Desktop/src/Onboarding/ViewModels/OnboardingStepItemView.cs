using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Onboarding.ViewModels;

/// <summary>ステップ一覧の1行。番号と名前に、現在と完了の印を持つ。</summary>
public sealed partial class OnboardingStepItemView : ObservableObject
{
    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isCompleted;

    public OnboardingStepItemView(int number, string title)
    {
        Number = number;
        Title = title;
    }

    public int Number { get; }

    public string Title { get; }
}
