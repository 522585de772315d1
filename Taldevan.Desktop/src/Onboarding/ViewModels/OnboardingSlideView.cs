using FluentIcons.Common;
using Taldevan.Desktop.Features.Onboarding.Models;

namespace Taldevan.Desktop.Features.Onboarding.ViewModels;

/// <summary>ガイドの1ステップ分の見出し、本文、アイコン。</summary>
public sealed record OnboardingSlideView(
    OnboardingStep Step,
    string StepLabel,
    string Title,
    string Body,
    Symbol Icon);
