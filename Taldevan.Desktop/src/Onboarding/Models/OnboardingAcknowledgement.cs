namespace Taldevan.Desktop.Features.Onboarding.Models;

/// <summary>ガイドをどう閉じたか。</summary>
public enum OnboardingAcknowledgement
{
    Skipped,
    Completed,
}
