namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

/// <summary>回答サマリとステージのチップに並べる、見出しと回答の1組。</summary>
public sealed record CharacterWizardAnswerSummaryView(string Label, string Value);
