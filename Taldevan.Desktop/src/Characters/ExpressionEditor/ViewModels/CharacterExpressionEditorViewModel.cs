/*
 * Builds editable rows for VRM expressions and turns them back into saved definitions. FromCatalog
 * takes each value from the saved definition when one exists and from the catalog otherwise, and
 * wraps every blend-shape binding in an editor row through the blend-shape catalog. Edits to
 * override-blink, motion cue or any binding weight invoke one caller-supplied callback with the
 * owning item, but only when the normalized or clamped value really differs. ToDefinition converts
 * the current state back into a definition. IsSaved is fixed at construction, and IsDirty is only
 * raised through MarkDirty.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;

/// <summary>
/// Edits a single VRM expression from the model catalog and its saved definition.
/// </summary>
public sealed class CharacterExpressionEditorItemView : ObservableObject
{
    /// <summary>
    /// Shared by this item and all its binding rows. It does not set IsDirty; only MarkDirty does
    /// that.
    /// </summary>
    private readonly Action<CharacterExpressionEditorItemView> _changed;
    private string _overrideBlink;
    private string? _motionCue;
    private bool _isSaved;
    private bool _isDirty;
    private bool _isSelected;

    /// <summary>
    /// Normalizes the raw values, so the override field only ever holds "none", "block" or "blend",
    /// and the cue is trimmed text or null. Fields set here raise no notifications and skip the
    /// callback.
    /// </summary>
    private CharacterExpressionEditorItemView(
        string preset,
        string? customName,
        string displayName,
        string overrideBlink,
        string? motionCue,
        bool isSaved,
        Action<CharacterExpressionEditorItemView> changed)
    {
        Preset = preset;
        CustomName = customName;
        DisplayName = displayName;
        _overrideBlink = NormalizeOverrideBlink(overrideBlink);
        _motionCue = NormalizeMotionCue(motionCue);
        _isSaved = isSaved;
        _changed = changed;
    }

    public ObservableCollection<CharacterExpressionBindingEditorView> Bindings { get; } = new();

    public string Preset { get; }
    public string? CustomName { get; }
    public string DisplayName { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string OverrideBlink
    {
        get => _overrideBlink;
        set
        {
            // Normalizing before comparing makes " BLEND " equal "blend". If the current value is
            // already "blend", nothing is raised and the callback does not run.
            var normalized = NormalizeOverrideBlink(value);
            if (SetProperty(ref _overrideBlink, normalized))
            {
                // The three flags are computed from OverrideBlink, so they need explicit
                // notifications to stay in step.
                OnPropertyChanged(nameof(IsOverrideBlinkNone));
                OnPropertyChanged(nameof(IsOverrideBlinkBlock));
                OnPropertyChanged(nameof(IsOverrideBlinkBlend));
                _changed(this);
            }
        }
    }

    public string? MotionCue
    {
        get => _motionCue;
        set
        {
            // Whitespace-only input becomes null. Setting "  " while the cue is already null
            // changes nothing and fires no callback.
            if (SetProperty(ref _motionCue, NormalizeMotionCue(value)))
            {
                _changed(this);
            }
        }
    }

    public bool IsOverrideBlinkNone => string.Equals(OverrideBlink, "none", StringComparison.Ordinal);
    public bool IsOverrideBlinkBlock => string.Equals(OverrideBlink, "block", StringComparison.Ordinal);
    public bool IsOverrideBlinkBlend => string.Equals(OverrideBlink, "blend", StringComparison.Ordinal);

    public bool IsSaved
    {
        get => _isSaved;
        private set
        {
            if (SetProperty(ref _isSaved, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set
        {
            if (SetProperty(ref _isDirty, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string StatusText
        => IsDirty ? "編集中" : IsSaved ? "保存済み" : "VRM既定";

    public static CharacterExpressionEditorItemView FromCatalog(
        VrmExpressionInfo catalog,
        CharacterExpressionDefinition? saved,
        CharacterExpressionBlendShapeCatalogView blendShapeCatalog,
        Action<CharacterExpressionEditorItemView> changed)
    {
        // A custom expression gets preset "custom" and keeps its name in CustomName; other
        // expressions keep the catalog preset with a null CustomName. A saved override wins over
        // the catalog's mode.
        var item = new CharacterExpressionEditorItemView(
            preset: catalog.IsCustom ? "custom" : catalog.Preset,
            customName: catalog.IsCustom ? catalog.Name : null,
            displayName: catalog.Name,
            overrideBlink: saved?.OverrideBlink ?? ToOverrideBlinkString(catalog.OverrideBlink),
            motionCue: saved?.MotionCue,
            isSaved: saved is not null,
            changed: changed);

        // When a saved definition exists, its bindings replace the catalog's completely, even when
        // the saved list is empty. Each row's callback captures the item, so a weight change
        // reports the owning expression.
        var bindings = saved?.BlendShapeBindings
            .Select(binding => blendShapeCatalog.CreateBindingEditorView(binding, () => changed(item)))
            ?? catalog.BlendShapeBindings
                .Select(binding => blendShapeCatalog.CreateBindingEditorView(binding, () => changed(item)));

        foreach (var binding in bindings)
        {
            item.Bindings.Add(binding);
        }

        return item;
    }

    /// <summary>
    /// One-way: nothing here clears IsDirty.
    /// </summary>
    public void MarkDirty() => IsDirty = true;

    public CharacterExpressionDefinition ToDefinition()
        => new(
            Preset,
            CustomName,
            OverrideBlink,
            Bindings.Select(binding => binding.ToDefinition()).ToArray(),
            MotionCue);

    /// <summary>
    /// Any mode other than Block or Blend maps to "none".
    /// </summary>
    private static string ToOverrideBlinkString(ExpressionOverrideMode mode)
        => mode switch
        {
            ExpressionOverrideMode.Block => "block",
            ExpressionOverrideMode.Blend => "blend",
            _ => "none",
        };

    /// <summary>
    /// Null, blank or unrecognized values fall back to "none", so "Blocked" becomes "none".
    /// </summary>
    private static string NormalizeOverrideBlink(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "block" => "block",
            "blend" => "blend",
            _ => "none",
        };

    private static string? NormalizeMotionCue(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// A single VRM BlendShape binding row.
/// </summary>
public sealed class CharacterExpressionBindingEditorView : ObservableObject
{
    /// <summary>
    /// Invoked only when the clamped weight actually changes.
    /// </summary>
    private readonly Action _changed;
    private double _weight;

    public CharacterExpressionBindingEditorView(
        string relativePath,
        int index,
        string blendShapeName,
        double weight,
        Action changed,
        string? displayName = null)
    {
        RelativePath = relativePath;
        Index = index;
        BlendShapeName = blendShapeName;
        DisplayName = displayName ?? CreateDefaultDisplayName(relativePath, index, blendShapeName);
        // Out-of-range weights are clamped silently at construction, so 1.5 is stored as 1.0 with
        // no callback.
        _weight = Math.Clamp(weight, 0.0, 1.0);
        _changed = changed;
    }

    public string RelativePath { get; }
    public int Index { get; }
    public string BlendShapeName { get; }
    public string DisplayName { get; }

    public double Weight
    {
        get => _weight;
        set
        {
            // Setting 2.0 while the weight is already 1.0 clamps to an equal value, so nothing is
            // raised.
            var clamped = Math.Clamp(value, 0.0, 1.0);
            if (SetProperty(ref _weight, clamped))
            {
                _changed();
            }
        }
    }

    public CharacterExpressionBlendShapeBinding ToDefinition()
        => new(RelativePath, Index, BlendShapeName, (float)Math.Clamp(Weight, 0.0, 1.0));

    /// <summary>
    /// For path "Body", index 3 and name "Smile" this gives "Body/Smile [3]". A blank path gives
    /// "Smile [3]".
    /// </summary>
    private static string CreateDefaultDisplayName(string relativePath, int index, string blendShapeName)
        => string.IsNullOrWhiteSpace(relativePath)
            ? $"{blendShapeName} [{index}]"
            : $"{relativePath}/{blendShapeName} [{index}]";
}
