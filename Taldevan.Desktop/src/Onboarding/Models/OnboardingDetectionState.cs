namespace Taldevan.Desktop.Features.Onboarding.Models;

/// <summary>選んだWorkerAIの検出と連携の状態。</summary>
public enum OnboardingDetectionState
{
    NotChecked,
    Checking,
    Missing,
    Detected,
    Ready,
    Error,
    Disabled,
}
