namespace Taldevan.Desktop.Features.Onboarding.Models;

/// <summary>ガイドで選ぶWorkerAIの連携先。None は連携しない選択。</summary>
public enum OnboardingIntegrationChoice
{
    Codex,
    Copilot,
    OpenCode,
    None,
}
