namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Record equality compares all three strings, so two options with the same values count as equal.
/// </summary>
public sealed record AppThemeModeOptionView(string DisplayName, string Description, string Mode);
