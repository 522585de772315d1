/*
 * Observable state for one character tile in the library. The toolkit's source generator turns the
 * annotated fields into properties, and the NotifyPropertyChangedFor attributes re-raise the
 * computed properties that depend on them. UpdateFromSummary refreshes text, VRM, purpose and
 * selection from a summary with the same id. It leaves ImageSource and IsRunning alone, so those
 * are set separately. FromSummary builds the initial tile from the same summary data.
 */
using System;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Characters.Library.ViewModels;

/// <summary>
/// Displays a Character tile and the current run state reported by the desktop host.
/// </summary>
public sealed partial class CharacterTileView : ObservableObject
{
    public CharacterTileView(
        string id,
        string name,
        string description,
        Bitmap? imageSource,
        string? vrmPath = null,
        CharacterPurpose purpose = CharacterPurpose.ConversationOnly,
        bool hasMarketplaceVrm = false)
    {
        // Backing fields are assigned directly, so construction raises no change notifications.
        Id = id;
        _name = name;
        _description = description;
        _imageSource = imageSource;
        _vrmPath = vrmPath;
        _purpose = purpose;
        _hasMarketplaceVrm = hasMarketplaceVrm;
    }

    public string Id { get; }

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImageMissing))]
    private Bitmap? _imageSource;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVrm))]
    [NotifyPropertyChangedFor(nameof(IsVrmMissing))]
    private string? _vrmPath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkAssistant))]
    [NotifyPropertyChangedFor(nameof(IsConversationOnly))]
    [NotifyPropertyChangedFor(nameof(PurposeSymbol))]
    [NotifyPropertyChangedFor(nameof(PurposeToolTip))]
    private CharacterPurpose _purpose;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVrm))]
    [NotifyPropertyChangedFor(nameof(IsVrmMissing))]
    private bool _hasMarketplaceVrm;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isActionMenuOpen;

    public bool IsImageMissing => ImageSource is null;
    public bool IsWorkAssistant => Purpose == CharacterPurpose.WorkAssistant;
    public bool IsConversationOnly => Purpose == CharacterPurpose.ConversationOnly;
    /// <summary>
    /// The file check runs on every read, so HasVrm can change when the file appears or disappears
    /// without any notification. A marketplace VRM short-circuits the check.
    /// </summary>
    public bool HasVrm => HasMarketplaceVrm || (!string.IsNullOrWhiteSpace(VrmPath) && System.IO.File.Exists(VrmPath));
    public bool IsVrmMissing => !HasVrm;
    public Symbol PurposeSymbol => IsWorkAssistant ? Symbol.WindowApps : Symbol.ChatMultiple;
    public string PurposeToolTip => IsWorkAssistant ? "作業支援" : "会話専用";

    /// <summary>
    /// These four depend on IsRunning, which has no relay attributes. Their notifications come from
    /// OnIsRunningChanged instead.
    /// </summary>
    public Symbol ActionSymbol => IsRunning ? Symbol.Dismiss : Symbol.Play;
    public string ActionLabel => IsRunning ? "閉じる" : "呼び出す";
    public bool CanDelete => !IsRunning;

    public string DeleteMenuLabel => CanDelete ? "削除" : "呼び出し中は削除不可";

    /// <summary>
    /// The generator calls this after IsRunning actually changes.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(ActionSymbol));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(DeleteMenuLabel));
    }

    public void UpdateFromSummary(CharacterSummaryView summary)
    {
        // The comparison ignores case, so the summary id "ABC" matches the tile id "abc"; any
        // other id throws before a field changes.
        if (!string.Equals(Id, summary.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Summary id must match the tile id.", nameof(summary));
        }

        // Each assignment goes through a generated setter, which notifies only when the value
        // differs.
        Name = summary.DisplayName;
        Description = summary.Description;
        VrmPath = summary.VrmPath;
        Purpose = summary.Purpose;
        HasMarketplaceVrm = summary.HasMarketplaceVrm;
        IsSelected = summary.IsSelected;
    }

    public static CharacterTileView FromSummary(CharacterSummaryView summary, Bitmap? imageSource)
    {
        // IsSelected has no constructor parameter, so it is set in the initializer.
        return new CharacterTileView(summary.Id, summary.DisplayName, summary.Description, imageSource, summary.VrmPath, summary.Purpose, summary.HasMarketplaceVrm)
        {
            IsSelected = summary.IsSelected,
        };
    }
}
