/*
 * Wraps a motion set summary for list display and lets fuller details be attached later. Once
 * SetDetails supplies details, the counts are taken from them; until then they fall back to the
 * summary's counts, clamped at zero. Details and the derived values are not generated observable
 * properties, so SetDetails and SetDetailsLoading raise their change notifications by hand. Two
 * small immutable classes carry labelled coverage chip groups, and each chip is flagged when
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Taldevan.Desktop.Features.Motion.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class MotionSetListItemView : ObservableObject
{
    public MotionSetListItemView(DesktopMotionSet set)
    {
        Set = set;
    }

    public DesktopMotionSet Set { get; }

    [ObservableProperty]
    private bool _isSelected;

    public DesktopMotionSetDetails? Details { get; private set; }

    [ObservableProperty]
    private bool _isDetailsLoading;

    public int CoveredStateCount => Details is not null
        ? ResolveCoveredStateCount(Details)
        : Math.Max(0, Set.CoveredStateCount);

    /// <summary>
    /// Takes the larger of the reported count and the number of items that are unavailable or have
    /// no motion, so a reported 1 with 3 such items gives 3.
    /// </summary>
    public int UnavailableItemCount => Details is not null
        ? Math.Max(Details.UnavailableItemCount, Details.Items.Count(item =>
            !item.IsAvailable || item.Motion is null))
        : Math.Max(0, Set.UnavailableItemCount);

    public bool HasDetails => Details is not null;
    /// <summary>
    /// Apply is allowed only when details are loaded, no load is running and no item is
    /// unavailable.
    /// </summary>
    public bool CanApply => Details is not null && !IsDetailsLoading && UnavailableItemCount == 0;
    public string Name => Set.Name;
    public string CoverageText => string.Format(CultureInfo.InvariantCulture, "{0}/{1} 状態をカバー", CoveredStateCount, MotionStateCatalog.KnownAssignableStates.Count);
    /// <summary>
    /// Divides by the catalog's known state count, so 12 covered out of 24 gives 50.
    /// </summary>
    public double CoveragePercent => (double)CoveredStateCount / MotionStateCatalog.KnownAssignableStates.Count * 100d;

    /// <summary>
    /// Details has a plain setter, so every property computed from it must be notified here or
    /// bound views keep showing the summary values.
    /// </summary>
    internal void SetDetails(DesktopMotionSetDetails details)
    {
        Details = details;
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(CoveredStateCount));
        OnPropertyChanged(nameof(UnavailableItemCount));
        OnPropertyChanged(nameof(HasDetails));
        OnPropertyChanged(nameof(CoverageText));
        OnPropertyChanged(nameof(CoveragePercent));
        OnPropertyChanged(nameof(CanApply));
    }

    internal void SetDetailsLoading(bool value)
    {
        // The generated setter notifies only IsDetailsLoading, and CanApply also reads that value,
        // so it is raised here as well.
        IsDetailsLoading = value;
        OnPropertyChanged(nameof(CanApply));
    }

    private static int ResolveCoveredStateCount(DesktopMotionSetDetails details)
    {
        // A positive reported count wins; zero falls through to counting from the items.
        if (details.CoveredStateCount > 0)
        {
            return details.CoveredStateCount;
        }

        // Counts distinct item target keys that match a known assignable state key, ignoring case,
        // so "Idle", "idle" and an unknown key together count as 1.
        var known = MotionStateCatalog.KnownAssignableStates
            .Select(definition => definition.Key.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return details.Items
            .Select(item => item.TargetMotionKey)
            .Where(key => known.Contains(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }
}

public sealed class MotionSetCoverageGroupView
{
    public MotionSetCoverageGroupView(string label, IReadOnlyList<MotionSetCoverageChipView> chips)
    {
        Label = label;
        Chips = chips;
    }

    public string Label { get; }
    public IReadOnlyList<MotionSetCoverageChipView> Chips { get; }
}

public sealed class MotionSetCoverageChipView
{
    public MotionSetCoverageChipView(string label, bool isMissing)
    {
        Label = label;
        IsMissing = isMissing;
    }

    public string Label { get; }
    public bool IsMissing { get; }
}
