/*
 * Immutable record pairing a permission mode value with its label and description, compared by
 * value.
 */
namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed record CodexPermissionModeOptionView(string Value, string Label, string Description);
