/*
 * View-model types for the character wizard. A record describes a worker provider option and its
 * availability. An observable answer option stores its own selection, which decides when its text
 * box shows. An observable step marks one selected point on a numeric scale. A record holds a
 * preset template's paired labels and values for display.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Desktop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed record CharacterWizardWorkerProviderOptionView(
    string ProviderId,
    string DisplayName,
    string Description,
    bool IsAvailable,
    string BadgeText,
    string InstallationHelp)
{
    /// <summary>
    /// This is the inverse of IsAvailable, so bindings can show unavailable providers without a
    /// value converter.
    /// </summary>
    public bool IsUnavailable => !IsAvailable;
}

/// <summary>
/// 回答ウィザードの選択肢（選択状態を単一情報源として保持する observable モデル）。
/// </summary>
public sealed partial class CharacterWizardOptionView(
    string value,
    string label,
    string detail = "",
    bool isOther = false,
    bool requiresTextInput = false,
    string inputPlaceholder = "自由に入力") : ObservableObject
{
    public string Value { get; } = value;

    public string Label { get; } = label;

    public string Detail { get; } = detail;

    public bool IsOther { get; } = isOther;

    /// <summary>
    /// Any "other" option always asks for text, whatever requiresTextInput says.
    /// </summary>
    public bool RequiresTextInput { get; } = isOther || requiresTextInput;

    public string InputPlaceholder { get; } = inputPlaceholder;

    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// This is computed rather than stored. It only refreshes in the UI because changes to
    /// IsSelected also raise a notification for this name.
    /// </summary>
    public bool IsOtherTextVisible => RequiresTextInput && IsSelected;

    /// <summary>
    /// The toolkit generates IsSelected from this field. NotifyPropertyChangedFor makes each
    /// selection change also notify IsOtherTextVisible; without it, the free-text box would not
    /// appear or hide when the option is toggled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOtherTextVisible))]
    private bool _isSelected;
}

public sealed partial class CharacterWizardScaleStepView(int value) : ObservableObject
{
    /// <summary>
    /// This is the point on the scale this step stands for. The owning question compares it with
    /// its rounded slider value to decide IsSelected.
    /// </summary>
    public int Value { get; } = value;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>おすすめテンプレート。</summary>
public sealed record CharacterWizardPresetView(
    string Id,
    string Name,
    string Tagline,
    string IconText,
    string WorldLabel,
    string WorldValue,
    string PositionLabel,
    string PositionValue,
    string PersonalityLabel,
    string PersonalityValue,
    string FirstPersonLabel,
    string FirstPersonValue,
    string SecondPersonLabel,
    string SecondPersonValue);
