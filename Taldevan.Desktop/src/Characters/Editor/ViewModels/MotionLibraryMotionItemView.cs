/*
 * Wraps a DesktopMotion as a bindable list item and derives chip texts and an m:ss duration from
 * its fields. Update swaps in a new motion and raises change notifications for the derived texts.
 * The selection and playing flags are separate observable state that Update leaves as they are.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.Motion.Models;
using System;
using System.Globalization;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class MotionLibraryMotionItemView : ObservableObject
{
    public MotionLibraryMotionItemView(DesktopMotion motion)
    {
        Motion = motion;
    }

    public DesktopMotion Motion { get; private set; }

    public string Name => Motion.Name;

    /// <summary>
    /// An "official" scope, matched ignoring case, wins even when a marketplace id is set.
    /// Otherwise a present MarketplaceItemId picks the marketplace label, and anything else gets
    /// the own-item label.
    /// </summary>
    public string ScopeChipText =>
        string.Equals(Motion.Scope, "official", StringComparison.OrdinalIgnoreCase)
            ? "公式"
            : Motion.MarketplaceItemId.HasValue ? "Marketplace" : "自分";

    /// <summary>
    /// A null, empty or whitespace key shows the generic label instead of a lookup.
    /// </summary>
    public string RecommendedKeyChipText =>
        string.IsNullOrWhiteSpace(Motion.MotionKey)
            ? "汎用"
            : ResolveMotionKeyDisplayName(Motion.MotionKey);

    public string DurationText =>
        Motion.DurationSeconds.HasValue ? FormatDuration(Motion.DurationSeconds.Value) : "--";

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// PlayingText is computed from IsPlaying, so this attribute makes its bindings refresh too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayingText))]
    private bool _isPlaying;

    public string PlayingText => IsPlaying ? "再生中" : string.Empty;

    public void Update(DesktopMotion motion)
    {
        Motion = motion;
        // The derived properties have no backing fields, so bindings refresh only through these
        // explicit notifications. A new derived property needs a matching call here.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(ScopeChipText));
        OnPropertyChanged(nameof(RecommendedKeyChipText));
        OnPropertyChanged(nameof(DurationText));
    }

    private static string ResolveMotionKeyDisplayName(string motionKey)
    {
        // A key that the catalog does not know is shown as the raw key string.
        return MotionStateCatalog.TryGet(new MotionStateKey(motionKey), out var definition)
            ? RemoveDisplayPosturePrefix(definition.DisplayName)
            : motionKey;
    }

    private static string RemoveDisplayPosturePrefix(string value)
    {
        // At most one leading posture prefix is removed, compared ordinally and including the
        // trailing space.
        if (value.StartsWith("立ち ", StringComparison.Ordinal))
        {
            return value["立ち ".Length..];
        }

        if (value.StartsWith("座り ", StringComparison.Ordinal))
        {
            return value["座り ".Length..];
        }

        return value;
    }

    private static string FormatDuration(double seconds)
    {
        // Negative values clamp to 0. For example, 89.5 rounds away from zero to 90, giving
        // "1:30". Minutes are not capped, so 3600 gives "60:00".
        var totalSeconds = (int)Math.Round(Math.Max(0, seconds), MidpointRounding.AwayFromZero);
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", totalSeconds / 60, totalSeconds % 60);
    }
}
