/*
 * Editor view models for a character's motions. A slot view holds one motion assigned to a state:
 * its asset reference, editable display name, and optional loop, speed, fade and grounding
 * overrides. It rebuilds a MotionAssignmentSpec from that edited state. A group view owns an
 * observable list of slots for one motion state key, creates slots from file paths or existing
 * assignments, and can reuse an equal slot instead of adding it again. A kind-group view bundles
 * groups under one heading, and two small message views back the prompt preview and response test
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Taldevan.Desktop.Features.Motion.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

/// <summary>
/// Editable state of one motion assignment. It is built from a path or an assignment, edited
/// through bound properties, and turned back into specs by BuildAssignment or
/// BuildPreviewAssignment.
/// </summary>
public sealed class CharacterMotionSlotView : ObservableObject
{
    private double _fadeSeconds;
    private bool? _loopOverride;
    private float? _speedOverride;
    /// <summary>
    /// Set when a fade came in through the policy override or was later changed through
    /// FadeSeconds, and never cleared here. Only while it is set does BuildPolicyOverride emit a
    /// fade.
    /// </summary>
    private bool _hasFadeOverride;
    /// <summary>
    /// Null means uncalibrated. It can only be non-null for BaseState slots: the constructor drops
    /// the value for other kinds, and ApplyGroundingCalibration throws for them.
    /// </summary>
    private double? _groundingOffsetMeters;
    private string _displayName;
    private static readonly double DefaultFadeSeconds = MotionPlaybackPolicy.DefaultBaseStateSegment.FadeSeconds;

    /// <summary>
    /// The kind comes from the state catalog. A blank or unknown state falls back to BaseState.
    /// </summary>
    public CharacterMotionSlotView(string state, string path, MotionPlaybackPolicyOverride? policyOverride = null)
        : this(state, ResolveDefaultKind(state), path, policyOverride)
    {
    }

    /// <summary>
    /// Wraps a bare file as a "character" asset whose Id is the file name without extension, e.g.
    /// "C:\m\wave.vrma" gives Id "wave" and Path "C:\m\wave.vrma".
    /// </summary>
    public CharacterMotionSlotView(string state, MotionPlaybackRequestKind kind, string path, MotionPlaybackPolicyOverride? policyOverride = null)
        : this(
            state,
            kind,
            path,
            new MotionAssetRef(
                "character",
                System.IO.Path.GetFileNameWithoutExtension(path),
                path,
                null,
                null,
                null,
                null,
                null),
            policyOverride)
    {
    }

    public CharacterMotionSlotView(
        string state,
        MotionPlaybackRequestKind kind,
        string path,
        MotionAssetRef assetRef,
        MotionPlaybackPolicyOverride? policyOverride = null)
    {
        State = state;
        Kind = kind;
        Path = path;
        // The asset ref is normalized first so that the initial display name is read from the
        // trimmed Id.
        AssetRef = NormalizeAssetRef(assetRef, path);
        _displayName = ResolveInitialDisplayName(AssetRef, path);
        _loopOverride = policyOverride?.Loop;
        _speedOverride = policyOverride?.Speed;
        // For non-base kinds a stored grounding offset is discarded, so it is never written back
        // out by BuildPolicyOverride.
        _groundingOffsetMeters = kind == MotionPlaybackRequestKind.BaseState
            ? MotionGroundingOffset.NormalizeStored(policyOverride?.GroundingOffsetMeters)
            : null;
        var fade = policyOverride?.FadeSeconds;
        if (fade.HasValue)
        {
            // Clamped into 0–5 seconds, e.g. 7.5 becomes 5 and -1 becomes 0. Any supplied value
            // counts as an override, even one equal to the default.
            _fadeSeconds = Math.Clamp(fade.Value, 0, 5);
            _hasFadeOverride = true;
        }
        else
        {
            // With no override the default fade is shown, but it stays out of the built policy
            // until the user changes it.
            _fadeSeconds = DefaultFadeSeconds;
        }
    }

    public string State { get; }

    public MotionPlaybackRequestKind Kind { get; }

    public string Path { get; }

    public MotionAssetRef AssetRef { get; }

    public bool HasFadeOverride => _hasFadeOverride;

    public double? ConfiguredGroundingOffsetMeters => _groundingOffsetMeters;

    public bool IsGroundingCalibrated => _groundingOffsetMeters is not null;

    /// <summary>
    /// Formats with up to three decimals, e.g. 0.12345 shows as "0.123".
    /// </summary>
    public string GroundingCalibrationStatusText =>
        _groundingOffsetMeters is { } offset ? $"校正済み: {offset:0.###} m" : "未校正";

    public bool CanCalibrateGrounding =>
        Kind == MotionPlaybackRequestKind.BaseState &&
        MotionStateCatalog.IsKnown(new MotionStateKey(State));

    public double FadeSeconds
    {
        get => _fadeSeconds;
        set
        {
            // SetProperty returns false when the clamped value equals the current one. Setting the
            // same value again therefore neither raises a change nor marks an override.
            if (!SetProperty(ref _fadeSeconds, Math.Clamp(value, 0, 5)))
            {
                return;
            }

            if (_hasFadeOverride)
            {
                return;
            }

            // The first real change turns the fade into an override and notifies HasFadeOverride,
            // which is computed and would not refresh by itself.
            _hasFadeOverride = true;
            OnPropertyChanged(nameof(HasFadeOverride));
        }
    }

    public string FileName => System.IO.Path.GetFileName(Path);

    public string DisplayName
    {
        get => _displayName;
        // Null is stored as empty, so the Trim in BuildAssetRef cannot hit a null.
        set => SetProperty(ref _displayName, value ?? string.Empty);
    }

    /// <summary>
    /// Matching is case-insensitive. Every source other than catalog and bundled, including the
    /// "character" default, shows the file label.
    /// </summary>
    public string SourceChipText =>
        ResolveSource(AssetRef).ToLowerInvariant() switch
        {
            "catalog" => "カタログ",
            "bundled" => "同梱",
            _ => "ファイル",
        };

    /// <summary>
    /// The asset Id written out is the edited, trimmed DisplayName, not the Id the slot was built
    /// with.
    /// </summary>
    public MotionAssignmentSpec BuildAssignment() =>
        new(
            State,
            Kind,
            BuildAssetRef(),
            BuildPolicyOverride());

    /// <summary>
    /// For character, catalog or bundled sources (a blank source counts as character) with a rooted
    /// Path, the asset path is replaced by the slot's Path, so the preview points at that local
    /// file. Other sources and relative paths keep the asset's own path.
    /// </summary>
    public MotionAssignmentSpec BuildPreviewAssignment()
    {
        var assetRef = BuildAssetRef();
        var source = string.IsNullOrWhiteSpace(assetRef.Source) ? "character" : assetRef.Source.Trim();
        if ((string.Equals(source, "character", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(source, "catalog", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(source, "bundled", StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(Path) &&
            System.IO.Path.IsPathRooted(Path))
        {
            assetRef = assetRef with { Path = Path };
        }

        return new MotionAssignmentSpec(
            State,
            Kind,
            assetRef,
            BuildPolicyOverride());
    }

    /// <summary>
    /// Returns null when nothing is overridden, so the spec carries no override object. The fade is
    /// emitted as float only when it was explicitly set.
    /// </summary>
    public MotionPlaybackPolicyOverride? BuildPolicyOverride()
    {
        float? fade = _hasFadeOverride ? (float)Math.Clamp(FadeSeconds, 0, 5) : null;
        if (!_loopOverride.HasValue &&
            !_speedOverride.HasValue &&
            !fade.HasValue &&
            !_groundingOffsetMeters.HasValue)
        {
            return null;
        }

        return new MotionPlaybackPolicyOverride(
            _loopOverride,
            _speedOverride,
            fade,
            _groundingOffsetMeters);
    }

    /// <summary>
    /// Rejects non-base slots with an exception. A null from NormalizeStored becomes
    /// ArgumentOutOfRangeException, so only values it accepts are stored.
    /// </summary>
    public void ApplyGroundingCalibration(double offsetMeters)
    {
        if (Kind != MotionPlaybackRequestKind.BaseState)
        {
            throw new InvalidOperationException("接地校正はbaseモーション割当にだけ適用できます。");
        }

        var normalized = MotionGroundingOffset.NormalizeStored(offsetMeters)
            ?? throw new ArgumentOutOfRangeException(nameof(offsetMeters), "接地オフセットは有限の数値で指定してください。");
        SetGroundingOffset(normalized);
    }

    /// <summary>
    /// Unlike Apply, clearing on a non-base slot is silently ignored.
    /// </summary>
    public void ClearGroundingCalibration()
    {
        if (Kind != MotionPlaybackRequestKind.BaseState)
        {
            return;
        }

        SetGroundingOffset(null);
    }

    /// <summary>
    /// Raises notifications only on an actual change. All three grounding properties depend on this
    /// one field.
    /// </summary>
    private void SetGroundingOffset(double? value)
    {
        if (_groundingOffsetMeters == value)
        {
            return;
        }

        _groundingOffsetMeters = value;
        OnPropertyChanged(nameof(ConfiguredGroundingOffsetMeters));
        OnPropertyChanged(nameof(IsGroundingCalibrated));
        OnPropertyChanged(nameof(GroundingCalibrationStatusText));
    }

    /// <summary>
    /// A blank source becomes "character", and a blank Id becomes null while a non-blank Id is
    /// trimmed. The remaining identifiers are copied as they are.
    /// </summary>
    private static MotionAssetRef NormalizeAssetRef(MotionAssetRef assetRef, string path)
    {
        var source = ResolveSource(assetRef);
        return new MotionAssetRef(
            source,
            string.IsNullOrWhiteSpace(assetRef.Id) ? null : assetRef.Id.Trim(),
            ResolveNormalizedAssetPath(source, assetRef.Path, path),
            assetRef.AssetId,
            assetRef.MotionId,
            assetRef.ProductId,
            assetRef.ReleaseId,
            assetRef.ItemId);
    }

    /// <summary>
    /// A with-copy of AssetRef with only Id replaced. A blank display name gives an empty Id, not
    /// null.
    /// </summary>
    private MotionAssetRef BuildAssetRef() => AssetRef with { Id = DisplayName.Trim() };

    /// <summary>
    /// Priority order: trimmed Id, then file name without extension, then MotionId formatted with
    /// "N", then the literal "motion".
    /// </summary>
    private static string ResolveInitialDisplayName(MotionAssetRef assetRef, string path)
    {
        if (!string.IsNullOrWhiteSpace(assetRef.Id))
        {
            return assetRef.Id.Trim();
        }

        if (!string.IsNullOrWhiteSpace(path))
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        return assetRef.MotionId?.ToString("N") ?? "motion";
    }

    private static string ResolveSource(MotionAssetRef assetRef)
    {
        if (!string.IsNullOrWhiteSpace(assetRef.Source))
        {
            return assetRef.Source.Trim();
        }

        return "character";
    }

    /// <summary>
    /// An explicit asset path always wins. Without one, catalog and marketplace sources get a null
    /// path and all others fall back to the slot path, e.g. ("catalog", null, "a.vrma") gives null
    /// and ("character", null, "a.vrma") gives "a.vrma".
    /// </summary>
    private static string? ResolveNormalizedAssetPath(string source, string? assetPath, string path)
    {
        if (!string.IsNullOrWhiteSpace(assetPath))
        {
            return assetPath;
        }

        return string.Equals(source, "catalog", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(source, "marketplace", StringComparison.OrdinalIgnoreCase)
            ? null
            : path;
    }

    private static MotionPlaybackRequestKind ResolveDefaultKind(string state)
    {
        return string.IsNullOrWhiteSpace(state)
            ? MotionPlaybackRequestKind.BaseState
            : MotionStateCatalog.TryGet(new MotionStateKey(state), out var definition)
                ? definition.Kind
                : MotionPlaybackRequestKind.BaseState;
    }
}

/// <summary>
/// Motion状態の生成種別ごとにまとめるグループです。
/// </summary>
public sealed class CharacterMotionKindGroupView
{
    public CharacterMotionKindGroupView(
        string displayName,
        IReadOnlyList<CharacterMotionGroupView> groups)
    {
        DisplayName = displayName;
        Groups = groups;
    }

    public string DisplayName { get; }

    public IReadOnlyList<CharacterMotionGroupView> Groups { get; }
}

/// <summary>
/// Groups the slots assigned to one motion state key. Changes to Motions keep the count and
/// empty-state properties in sync for binding.
/// </summary>
public sealed class CharacterMotionGroupView : ObservableObject
{
    private bool _isSelected;

    /// <summary>
    /// Builds a group from a catalog definition, so IsUnknown is false and the posture comes from
    /// ResolveVisiblePosture.
    /// </summary>
    public CharacterMotionGroupView(MotionStateDefinition definition, int sortOrder)
        : this(
            definition.Key,
            definition.Kind,
            definition.DisplayName,
            definition.FolderPath,
            isUnknown: false,
            sortOrder,
            ResolveVisiblePosture(definition))
    {
    }

    public CharacterMotionGroupView(
        MotionStateKey key,
        MotionPlaybackRequestKind kind,
        string displayName,
        string? folderPath,
        bool isUnknown,
        int sortOrder,
        MotionPosture visiblePosture = MotionPosture.Unspecified)
    {
        Key = key;
        Kind = kind;
        DisplayName = displayName;
        FolderPath = folderPath;
        IsUnknown = isUnknown;
        SortOrder = sortOrder;
        VisiblePosture = visiblePosture;
        // Subscribed here, so every add or remove, including those from outside the group,
        // refreshes MotionCountText and HasNoMotions.
        Motions.CollectionChanged += OnMotionsChanged;
    }

    public ObservableCollection<CharacterMotionSlotView> Motions { get; } = [];

    public MotionStateKey Key { get; }

    public string Target => Key.Value;

    public MotionPlaybackRequestKind Kind { get; }

    public string DisplayName { get; }

    public string? FolderPath { get; }

    public bool IsUnknown { get; }

    public int SortOrder { get; }

    public MotionPosture VisiblePosture { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string ShortDisplayName => RemoveDisplayPosturePrefix(DisplayName);

    /// <summary>
    /// e.g. "standing.base.idle" gives "idle". TrimTargetPrefix removes at most one posture prefix
    /// and then at most one kind prefix.
    /// </summary>
    public string ShortTarget => TrimTargetPrefix(Target);

    public string MotionCountText => $"{Motions.Count}件";

    public bool HasNoMotions => Motions.Count == 0;

    public string KindDisplayName =>
        Kind switch
        {
            MotionPlaybackRequestKind.BaseState => "基本",
            MotionPlaybackRequestKind.Spot => "反応",
            MotionPlaybackRequestKind.Temporary => "一時",
            MotionPlaybackRequestKind.Transition => "姿勢変更",
            _ => Kind.ToString(),
        };

    /// <summary>
    /// Always appends with no duplicate check. The slot takes the group's Target and Kind.
    /// </summary>
    public CharacterMotionSlotView AddMotion(string path)
    {
        var motion = new CharacterMotionSlotView(Target, Kind, path);
        Motions.Add(motion);
        return motion;
    }

    /// <summary>
    /// The slot's kind comes from the assignment rather than the group. A non-blank previewPath
    /// takes precedence over the path derived from the asset.
    /// </summary>
    public CharacterMotionSlotView AddMotion(
        MotionAssignmentSpec assignment,
        string? previewPath = null)
    {
        var path = string.IsNullOrWhiteSpace(previewPath) ? ResolveDisplayPath(assignment.Asset) : previewPath;
        var motion = new CharacterMotionSlotView(Target, assignment.Kind, path, assignment.Asset, assignment.PolicyOverride);
        Motions.Add(motion);
        return motion;
    }

    /// <summary>
    /// Same as AddMotion(path), but returns an existing equal slot instead of adding a duplicate.
    /// </summary>
    internal CharacterMotionSlotView AddOrReuseMotion(string path)
    {
        return AddOrReuseMotion(new CharacterMotionSlotView(Target, Kind, path));
    }

    internal CharacterMotionSlotView AddOrReuseMotion(MotionAssignmentSpec assignment, string? previewPath = null)
    {
        var path = string.IsNullOrWhiteSpace(previewPath) ? ResolveDisplayPath(assignment.Asset) : previewPath;
        return AddOrReuseMotion(new CharacterMotionSlotView(Target, assignment.Kind, path, assignment.Asset, assignment.PolicyOverride));
    }

    private void OnMotionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(MotionCountText));
        OnPropertyChanged(nameof(HasNoMotions));
    }

    /// <summary>
    /// When the asset has no identity (Create returns null), the candidate is always added. A match
    /// needs the same trimmed state ignoring case, the same kind and an equal identity. The
    /// existing slot is then returned and the candidate, with its overrides, is dropped.
    /// </summary>
    private CharacterMotionSlotView AddOrReuseMotion(CharacterMotionSlotView candidate)
    {
        var candidateIdentity = MotionAssetIdentity.Create(candidate.AssetRef);
        if (candidateIdentity is not null)
        {
            var existing = Motions.FirstOrDefault(motion =>
                string.Equals(motion.State.Trim(), candidate.State.Trim(), StringComparison.OrdinalIgnoreCase) &&
                motion.Kind == candidate.Kind &&
                candidateIdentity == MotionAssetIdentity.Create(motion.AssetRef));
            if (existing is not null)
            {
                return existing;
            }
        }

        Motions.Add(candidate);
        return candidate;
    }
    /// <summary>
    /// A transition from standing or sitting is listed under its source posture; every other
    /// definition uses its own Posture.
    /// </summary>
    private static MotionPosture ResolveVisiblePosture(MotionStateDefinition definition)
    {
        return definition.Kind == MotionPlaybackRequestKind.Transition &&
               definition.SourcePosture is MotionPosture.Standing or MotionPosture.Sitting
            ? definition.SourcePosture
            : definition.Posture;
    }

    /// <summary>
    /// Removes only the first matching prefix. English prefixes match ignoring case, Japanese ones
    /// by ordinal, e.g. "standing Wave" gives "Wave".
    /// </summary>
    private static string RemoveDisplayPosturePrefix(string value)
    {
        if (value.StartsWith("Standing ", StringComparison.OrdinalIgnoreCase))
        {
            return value["Standing ".Length..];
        }

        if (value.StartsWith("Sitting ", StringComparison.OrdinalIgnoreCase))
        {
            return value["Sitting ".Length..];
        }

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

    private static string TrimTargetPrefix(string value)
    {
        var stripped = value;
        foreach (var prefix in new[] { "standing.", "sitting." })
        {
            if (stripped.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                stripped = stripped[prefix.Length..];
                break;
            }
        }

        foreach (var prefix in new[] { "base.", "spot.", "temporary.", "transition." })
        {
            if (stripped.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return stripped[prefix.Length..];
            }
        }

        return stripped;
    }

    /// <summary>
    /// Order: asset path, then an empty string for marketplace assets, then Id, then MotionId
    /// formatted with "N", then "motion". The marketplace check ignores case but does not trim the
    /// source.
    /// </summary>
    private static string ResolveDisplayPath(MotionAssetRef assetRef)
    {
        if (!string.IsNullOrWhiteSpace(assetRef.Path))
        {
            return assetRef.Path;
        }

        if (string.Equals(assetRef.Source, "marketplace", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(assetRef.Id))
        {
            return assetRef.Id;
        }

        return assetRef.MotionId?.ToString("N") ?? "motion";
    }
}

/// <summary>
/// Immutable row for the system prompt preview. IsAssistant marks which side of the conversation
/// the message belongs to.
/// </summary>
public sealed record SystemPromptPreviewMessageView(
    string Speaker,
    string Text,
    bool IsAssistant);

public sealed partial class ResponseTestMessageView : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns these fields into notifying Text, IsPending and
    /// IsFailed properties, which is why the class is partial.
    /// </summary>
    [ObservableProperty]
    private string _text;

    [ObservableProperty]
    private bool _isPending;

    [ObservableProperty]
    private bool _isFailed;

    /// <summary>
    /// Assigns through the generated properties. IsFailed starts false, and pending messages can
    /// later be updated in place through Text, IsPending and IsFailed.
    /// </summary>
    public ResponseTestMessageView(
        string speaker,
        string text,
        bool isAssistant,
        bool isPending = false)
    {
        Speaker = speaker;
        Text = text;
        IsAssistant = isAssistant;
        IsPending = isPending;
    }

    public string Speaker { get; }

    public bool IsAssistant { get; }
}
