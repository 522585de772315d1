namespace Taldevan.Desktop.Features.Onboarding.Models;

/// <summary>はじめてガイドのステップ。並びはガイドの表示順。</summary>
public enum OnboardingStep
{
    Welcome,
    WorkerAiChoice,
    WorkerAiSetup,
    CreateCharacter,
    EditCharacter,
    CreateVoice,
    Community,
}
