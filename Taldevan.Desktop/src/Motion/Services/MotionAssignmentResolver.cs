/*
 * Chooses the motion asset to play for a playback request from the current character's
 * assignments. Every public entry point runs under `_gate`, because all of them share the
 * character source and the per-lookup history of the last asset chosen. Non-base requests try the
 * matching assignments in shuffled order. Base requests go through tiers in turn: the requested
 * state, then the catalog's fallback state, both among the character's assignments, and finally a
 * random bundled catalog asset. The history is cleared whenever the character id changes.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class MotionAssignmentResolver {
    /// <summary>
    /// Tiers that ResolveBaseCandidateCore tries in this order; the first tier that yields a
    /// candidate wins.
    /// </summary>
    private static readonly BaseMotionCandidateTier[] BaseCandidateOrder =
    {
        BaseMotionCandidateTier.RequestedCharacter,
        BaseMotionCandidateTier.FallbackCharacter,
        BaseMotionCandidateTier.SyntheticBundled
    };

    private readonly MotionAssetCatalog _catalog;
    private readonly MotionPolicyResolver _policyResolver;
    private readonly object _gate = new();
    private readonly Random _random = new();
    /// <summary>
    /// Maps each (kind, target) lookup to the selection key of the asset picked last time, so
    /// OrderCandidates can avoid playing the same asset twice in a row.
    /// </summary>
    private readonly Dictionary<AssignmentSelectionKey, string> _lastSelectedByLookupKey = new();
    private CharacterMotionSourceView? _characterMotionSource;

    public MotionAssignmentResolver(MotionAssetCatalog catalog, MotionPolicyResolver policyResolver) {
        _catalog = catalog;
        _policyResolver = policyResolver;
    }

    /// <summary>
    /// Same as ExchangeCharacterMotionSource, but the previous source is discarded.
    /// </summary>
    public void SetCharacterMotionSource(CharacterMotionSourceView? source) {
        ExchangeCharacterMotionSource(source);
    }

    /// <summary>
    /// Replaces the source under the lock and returns the old one. The history is kept when the
    /// character id matches case-insensitively, so reloading "abc" as "ABC" keeps it, and so does
    /// null to null.
    /// </summary>
    public CharacterMotionSourceView? ExchangeCharacterMotionSource(CharacterMotionSourceView? source) {
        lock (_gate) {
            var previous = _characterMotionSource;
            if (!string.Equals(
                    _characterMotionSource?.CharacterId,
                    source?.CharacterId,
                    StringComparison.OrdinalIgnoreCase)) {
                _lastSelectedByLookupKey.Clear();
            }

            _characterMotionSource = source;
            return previous;
        }
    }

    /// <summary>
    /// True when at least one assignment passes the kind, target and asset-ref filters; whether the
    /// asset file exists is not checked.
    /// </summary>
    public bool HasAssignment(MotionPlaybackRequestKind kind, MotionStateKey state) {
        lock (_gate) {
            return FindCharacterAssignments(kind, state.Value).Length != 0;
        }
    }

    public ResolvedMotionAssignment Resolve(MotionPlaybackRequest request) {
        lock (_gate) {
            // Base requests use the tiered path, and only the chosen assignment is returned.
            if (request.Kind == MotionPlaybackRequestKind.Base) {
                var candidate = ResolveBaseCandidateCore(request);
                return candidate.Assignment;
            }

            var lookupKey = new AssignmentSelectionKey(request.Kind, request.State.Value);
            var characterCandidates = FindCharacterAssignments(request.Kind, request.State.Value);
            // FindCharacterAssignments already returns an empty array when the source is null; the
            // null test also lets DirectoryPath be read below.
            if (characterCandidates.Length != 0 && _characterMotionSource is not null) {
                foreach (var assignment in OrderCandidates(lookupKey, characterCandidates)) {
                    try {
                        var asset = _catalog.Resolve(assignment.Asset, _characterMotionSource.DirectoryPath);
                        var policy = _policyResolver.Resolve(
                            request.Kind,
                            assignment.PolicyOverride,
                            request.PolicyOverride);
                        // Recorded only after both the catalog and the policy resolve, so a
                        // candidate that fails is never remembered as the last pick.
                        _lastSelectedByLookupKey[lookupKey] = BuildAssetSelectionKey(assignment.Asset);
                        return new ResolvedMotionAssignment(
                            request.State,
                            request.Kind,
                            asset,
                            asset.Path,
                            policy,
                            assignment);
                    } catch (FileNotFoundException) when (request.Kind == MotionPlaybackRequestKind.Temporary) {
                        // Missing Temporary assets fall through to the next candidate.
                    }
                }
            }

            // Reached when there are no candidates or every Temporary candidate was missing; for
            // other kinds, a missing file propagates from the loop instead.
            throw new FileNotFoundException(
                $"この状態に割り当てられたモーションがありません: {request.Kind} / {request.State.Value}");
        }
    }

    /// <summary>
    /// Locked public entry to the tiered base path; it throws ArgumentException for non-base
    /// requests and FileNotFoundException when no tier yields a candidate.
    /// </summary>
    public ResolvedBaseMotionCandidate ResolveBaseCandidate(MotionPlaybackRequest request) {
        lock (_gate) {
            return ResolveBaseCandidateCore(request);
        }
    }

    /// <summary>
    /// Validation comes first, so a non-base request fails before any tier runs.
    /// </summary>
    private ResolvedBaseMotionCandidate ResolveBaseCandidateCore(MotionPlaybackRequest request) {
        ValidateBaseRequest(request);
        foreach (var tier in BaseCandidateOrder) {
            var candidate = TryResolveBaseCandidateCore(request, tier);
            if (candidate is not null) {
                return candidate;
            }
        }

        // Only reached when even the bundled tier returned null.
        throw new FileNotFoundException(
            "組み込みの基本モーションを含む再生可能な候補が見つかりません: " + request.State.Value);
    }

    /// <summary>
    /// Probes a single tier and returns null when that tier has nothing, instead of throwing; a
    /// non-base request still throws.
    /// </summary>
    public ResolvedBaseMotionCandidate? TryResolveBaseCandidate(
        MotionPlaybackRequest request,
        BaseMotionCandidateTier tier) {
        lock (_gate) {
            ValidateBaseRequest(request);
            return TryResolveBaseCandidateCore(request, tier);
        }
    }

    private ResolvedBaseMotionCandidate? TryResolveBaseCandidateCore(
        MotionPlaybackRequest request,
        BaseMotionCandidateTier tier) {
        // A tier value outside the three known members throws.
        return tier switch {
            BaseMotionCandidateTier.RequestedCharacter =>
            TryResolveCharacterBaseCandidate(request, request.State, tier),
            BaseMotionCandidateTier.FallbackCharacter =>
            TryResolveFallbackCharacterBaseCandidate(request),
            BaseMotionCandidateTier.SyntheticBundled =>
            TryResolveSyntheticBundledBaseCandidate(request),
            _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, "未対応のbase候補tierです。")
        };
    }

    private static void ValidateBaseRequest(MotionPlaybackRequest request) {
        if (request.Kind != MotionPlaybackRequestKind.Base) {
            throw new ArgumentException("基本モーション要求だけがbase候補を解決できます。", nameof(request));
        }
    }

    /// <summary>
    /// Keeps assignments whose kind matches, whose target equals the state case-insensitively, and
    /// whose asset ref is non-null and resolvable. A null source gives an empty array.
    /// </summary>
    private MotionAssignmentSpec[] FindCharacterAssignments(MotionPlaybackRequestKind kind, string target) {
        return
            _characterMotionSource?.Assignments
                .Where(assignment =>
                    assignment.Kind == kind
                    && string.Equals(assignment.Target, target, StringComparison.OrdinalIgnoreCase)
                    && assignment.Asset is not null
                    && HasResolvableAssetRef(assignment.Asset))
                .ToArray()
            ?? Array.Empty<MotionAssignmentSpec>();
    }

    /// <summary>
    /// Shuffles the candidates, then moves the last-picked asset out of first place. Example: A, B,
    /// C with last pick A, shuffled to A, C, B; FindIndex returns 1, so the order becomes C, A, B.
    /// If every candidate has the same key, the index is -1 and the order stays as shuffled.
    /// </summary>
    private IEnumerable<MotionAssignmentSpec> OrderCandidates(
        AssignmentSelectionKey lookupKey,
        MotionAssignmentSpec[] candidates) {
        // With zero or one candidate there is nothing to vary.
        if (candidates.Length <= 1) {
            return candidates;
        }

        _lastSelectedByLookupKey.TryGetValue(lookupKey, out var lastSelected);
        // Random sort keys shuffle the array. Every caller reaches this code inside lock(_gate),
        // which is where the shared Random is used.
        var ordered = candidates.OrderBy(_ => _random.Next()).ToArray();
        // A blank key, meaning no history or an unbuildable identity, skips the swap.
        if (!string.IsNullOrWhiteSpace(lastSelected) &&
            string.Equals(
                BuildAssetSelectionKey(ordered[0].Asset),
                lastSelected,
                StringComparison.OrdinalIgnoreCase)) {
            var alternateIndex = Array.FindIndex(
                ordered,
                candidate => !string.Equals(
                    BuildAssetSelectionKey(candidate.Asset),
                    lastSelected,
                    StringComparison.OrdinalIgnoreCase));
            // Index 0 cannot be returned here because ordered[0] matched, so only -1 leaves the
            // order unchanged.
            if (alternateIndex > 0) {
                (ordered[0], ordered[alternateIndex]) = (ordered[alternateIndex], ordered[0]);
            }
        }

        return ordered;
    }

    private ResolvedBaseMotionCandidate? TryResolveFallbackCharacterBaseCandidate(
        MotionPlaybackRequest request) {
        // Null when the catalog has no definition or no fallback. A fallback equal to the request
        // was already tried by the first tier.
        var fallbackState = ResolveCatalogFallbackState(request.State);
        if (fallbackState is null || fallbackState == request.State) {
            return null;
        }

        return TryResolveCharacterBaseCandidate(
            request,
            fallbackState,
            BaseMotionCandidateTier.FallbackCharacter);
    }

    private ResolvedBaseMotionCandidate? TryResolveCharacterBaseCandidate(
        MotionPlaybackRequest request,
        MotionStateKey resolvedState,
        BaseMotionCandidateTier tier) {
        if (_characterMotionSource is null) {
            return null;
        }

        var lookupKey = new AssignmentSelectionKey(request.Kind, resolvedState.Value);
        var candidates = FindCharacterAssignments(request.Kind, resolvedState.Value);
        // Unlike the non-base path in Resolve, a missing file skips to the next candidate whatever
        // the kind.
        foreach (var assignment in OrderCandidates(lookupKey, candidates)) {
            try {
                var asset = _catalog.Resolve(assignment.Asset, _characterMotionSource.DirectoryPath);
                var policy = _policyResolver.Resolve(
                    request.Kind,
                    assignment.PolicyOverride,
                    request.PolicyOverride);
                _lastSelectedByLookupKey[lookupKey] = BuildAssetSelectionKey(assignment.Asset);
                var resolvedAssignment = new ResolvedMotionAssignment(
                    resolvedState,
                    request.Kind,
                    asset,
                    asset.Path,
                    policy,
                    assignment);
                // Carries both the requested and the resolved state, so the caller can tell a
                // fallback state was used.
                return new ResolvedBaseMotionCandidate(
                    tier,
                    request.State,
                    resolvedState,
                    resolvedAssignment);
            } catch (FileNotFoundException) {
            }
        }

        return null;
    }

    private ResolvedBaseMotionCandidate? TryResolveSyntheticBundledBaseCandidate(
        MotionPlaybackRequest request) {
        // Uses the catalog fallback state when one exists, otherwise the requested state.
        var bundledState = ResolveBaseFallbackState(request.State);
        try {
            // Picks a random bundled asset for the state; a FileNotFoundException makes this tier
            // yield null.
            var asset = _catalog.SelectRandom(bundledState);
            // A synthetic pick has no assignment, so only the request's policy override applies.
            var policy = _policyResolver.Resolve(request.Kind, null, request.PolicyOverride);
            var assignment = new ResolvedMotionAssignment(
                bundledState,
                request.Kind,
                asset,
                asset.Path,
                policy,
                null);
            return new ResolvedBaseMotionCandidate(
                BaseMotionCandidateTier.SyntheticBundled,
                request.State,
                bundledState,
                assignment);
        } catch (FileNotFoundException) {
            return null;
        }
    }

    private static string BuildAssetSelectionKey(MotionAssetRef asset) {
        // Falls back to an empty string when no identity can be built.
        return MotionAssetIdentity.Create(asset)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// A non-blank path is enough. Otherwise a marketplace ref needs all three ids non-empty, a
    /// catalog ref needs a non-empty MotionId, and any other source is rejected.
    /// </summary>
    private static bool HasResolvableAssetRef(MotionAssetRef asset) {
        if (!string.IsNullOrWhiteSpace(asset.Path)) {
            return true;
        }

        if (string.Equals(asset.Source, "marketplace", StringComparison.OrdinalIgnoreCase)) {
            return asset.ProductId is { } productId
                && productId != Guid.Empty
                && asset.ReleaseId is { } releaseId
                && releaseId != Guid.Empty
                && asset.ItemId is { } itemId
                && itemId != Guid.Empty;
        }

        return string.Equals(asset.Source, "catalog", StringComparison.OrdinalIgnoreCase)
            && asset.MotionId is { } motionId
            && motionId != Guid.Empty;
    }

    private static MotionStateKey ResolveBaseFallbackState(MotionStateKey state) {
        return ResolveCatalogFallbackState(state) ?? state;
    }

    private static MotionStateKey? ResolveCatalogFallbackState(MotionStateKey state) {
        return MotionStateCatalog.TryGet(state, out var definition)
            ? definition.FallbackKey
            : null;
    }

    /// <summary>
    /// Record value equality lets it key the history dictionary; Target is compared with the
    /// record's default string equality.
    /// </summary>
    private sealed record AssignmentSelectionKey(
        MotionPlaybackRequestKind Kind,
        string Target);
}
