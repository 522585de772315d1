/*
 * Keeps a local mirror of the user's backend characters and turns each save, create, delete or
 * selection change into backend calls followed by a fresh full load. LoadAsync fetches the list,
 * converts each response into a desktop profile, downloads preview, VRM and motion files into a
 * per-character cache directory, and writes JSON sidecar files next to them. Cached files are
 * reused until the backend's UpdatedAt differs from the one stored in that directory's metadata;
 * then the directory is wiped and refilled. When an update is required and a session exists, a
 * previously saved snapshot is served instead of the live list. Saves go the other way: local
 * files are uploaded as assets and desktop models are mapped to backend DTOs.
 */
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Motion.Models;
using System.Diagnostics;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Shared.BackendDesktop.Characters;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.DesktopUnity.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Characters.Services;

/// <summary>
/// Every mutating method ends by calling LoadAsync, so callers always receive a complete snapshot
/// with a new revision, never a partial delta.
/// </summary>
public sealed class BackendCharacterLibraryStore : ICharacterLibraryStore
{
    /// <summary>
    /// Service tier forced onto every OpenAI character model, both when sending settings to the
    /// backend and when reading them back.
    /// </summary>
    private const string OpenAiAutoServiceTier = "auto";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// request payloads, cache files and metadata, so all of them share one JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Used only when no client is injected, so every instance built without one shares a single
    /// HttpClient.
    /// </summary>
    private static readonly HttpClient SharedDownloadClient = new();
    private readonly DesktopCharacterClient _client;
    /// <summary>
    /// Supplies the bearer token for backend calls when no update session supplies one;
    /// RequireAccessTokenAsync rejects blank results.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _accessTokenProvider;
    /// <summary>
    /// Optional; when null, catalog motions cannot be materialized and each one yields a warning
    /// instead of a file.
    /// </summary>
    private readonly MotionCatalogCacheService? _motionCatalogCache;
    /// <summary>
    /// Optional; when null, characters that use an official VRM model load with no VRM path and a
    /// warning.
    /// </summary>
    private readonly OfficialVrmModelCacheService? _officialVrmModelCache;
    private readonly HttpClient _downloadClient;
    /// <summary>
    /// Absolute root for all cached character directories and the update snapshot store.
    /// </summary>
    private readonly string _cacheRoot;
    /// <summary>
    /// Incremented atomically by NextSnapshotRevision, so each snapshot from this instance carries
    /// a higher revision than the one before it.
    /// </summary>
    private long _snapshotRevision;
    /// <summary>
    /// When present and marked required, LoadAsync may serve the saved snapshot instead of the live
    /// list; when present at all, successful loads are written to that snapshot.
    /// </summary>
    private readonly DesktopUpdateContext? _updateContext;
    /// <summary>
    /// Supplies the session whose user id keys the update snapshots and whose token, if present,
    /// replaces the access token provider during loads.
    /// </summary>
    private readonly Func<CancellationToken, Task<Auth.Models.AuthSession?>>? _updateSessionProvider;
    /// <summary>
    /// Stores per-backend, per-user profile lists under the cache root so they can be shown while
    /// an update is required.
    /// </summary>
    private readonly DesktopCharacterSnapshotStore _updateSnapshotStore;

    static BackendCharacterLibraryStore()
    {
        // Runs once before any use of JsonOptions; the options cannot be changed after their first
        // serialization, so the enum converter has to be added here, making enums round-trip as
        // camelCase strings.
        JsonOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
    }

    public BackendCharacterLibraryStore(
        DesktopCharacterClient client,
        Func<CancellationToken, Task<string>> accessTokenProvider,
        string? cacheRoot = null,
        MotionCatalogCacheService? motionCatalogCache = null,
        OfficialVrmModelCacheService? officialVrmModelCache = null,
        HttpClient? downloadClient = null,
        DesktopUpdateContext? updateContext = null,
        Func<CancellationToken, Task<Auth.Models.AuthSession?>>? updateSessionProvider = null)
    {
        _client = client;
        _accessTokenProvider = accessTokenProvider;
        _motionCatalogCache = motionCatalogCache;
        _officialVrmModelCache = officialVrmModelCache;
        // Falls back to the shared static client when none is injected.
        _downloadClient = downloadClient ?? SharedDownloadClient;
        // A blank cache root resolves to a fixed folder under local app data; any other value is
        // made absolute so relative paths don't depend on the later working directory.
        _cacheRoot = string.IsNullOrWhiteSpace(cacheRoot)
            ? DaldalixDesktopProduct.ResolveLocalAppDataPath("BackendCharacterCache")
            : Path.GetFullPath(cacheRoot);
        _updateContext = updateContext;
        _updateSessionProvider = updateSessionProvider;
        // Update snapshots live inside the same cache root, in their own subfolder beside the
        // per-character directories.
        _updateSnapshotStore = new DesktopCharacterSnapshotStore(Path.Combine(_cacheRoot, "update-snapshots"));
    }

    public Task<CharacterLibrarySnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        // Loads with no preferred selection, so the first profile by creation time is selected.
        return LoadAsync(null, cancellationToken);
    }

    public async Task<CharacterLibrarySnapshot> LoadAsync(string? preferredSelectedCharacterId, CancellationToken cancellationToken)
    {
        // The session is resolved first because it decides both whether the update snapshot path
        // applies and which token is used.
        var session = _updateSessionProvider is null
            ? null
            : await _updateSessionProvider(cancellationToken).ConfigureAwait(false);
        // With a required update and a known user, the backend list is not called at all; the last
        // saved profiles for that user are shown instead.
        if (_updateContext?.IsRequired == true && session is not null)
        {
            return await LoadUpdateSnapshotAsync(session.User.Id, preferredSelectedCharacterId, cancellationToken).ConfigureAwait(false);
        }

        // A session token takes precedence; only without one is the token provider asked, and a
        // blank token there throws.
        var accessToken = session?.AccessToken ?? await RequireAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<Taldevan.Shared.BackendDesktop.Characters.CharacterResponse> responses;
        try
        {
            responses = await _client.ListAsync(accessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (_updateContext?.IsRequired == true && session is not null && !cancellationToken.IsCancellationRequested)
        {
            return await LoadUpdateSnapshotAsync(session.User.Id, preferredSelectedCharacterId, cancellationToken).ConfigureAwait(false);
        }
        var warnings = new List<string>();
        var profiles = new List<CharacterProfile>();

        // Ordered by CreatedAt so the default selection (the first profile) is the oldest
        // character and the order is stable between loads.
        foreach (var response in responses.OrderBy(item => item.CreatedAt))
        {
            // Each conversion may download files and appends any problems to the shared warnings
            // list instead of throwing, so one broken character does not fail the whole load.
            var profile = await ToProfileAsync(accessToken, response, warnings, cancellationToken).ConfigureAwait(false);
            profiles.Add(profile);
        }

        // The snapshot is saved on every load that has both a session and an update context,
        // whether or not an update is currently required, so a fallback is ready when one becomes
        // required.
        if (session is not null && _updateContext is not null)
        {
            try
            {
                await _updateSnapshotStore.SaveAsync(_updateContext.BackendUri, session.User.Id, profiles, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DiagnosticsBootstrap.CaptureHandledException("desktop_update_character_snapshot", ex);
            }
        }

        // An empty backend list yields a placeholder as the selected character, an empty selected
        // id in the state and no profiles, plus a warning.
        if (profiles.Count == 0)
        {
            var placeholder = CreateEmptyServerPlaceholder();
            var state = new CharacterLibraryState(1, string.Empty, Array.Empty<string>());
            warnings.Add("Backend character list is empty.");
            return new CharacterLibrarySnapshot(state, Array.Empty<CharacterProfile>(), placeholder, warnings, NextSnapshotRevision());
        }

        // The preferred id wins when it matches a profile case-insensitively; otherwise the first
        // profile is chosen.
        var selected = ResolveSelectedCharacter(preferredSelectedCharacterId, profiles);
        var librarySnapshot = new CharacterLibrarySnapshot(
            new CharacterLibraryState(1, selected.Id, profiles.Select(character => character.Id).ToArray()),
            profiles,
            selected,
            warnings,
            NextSnapshotRevision());
        return librarySnapshot;
    }

    /// <summary>
    /// Serves the profiles saved for this backend and user with a fixed notice as the only warning;
    /// the null-forgiving operator relies on callers reaching here only when an update context
    /// exists.
    /// </summary>
    private async Task<CharacterLibrarySnapshot> LoadUpdateSnapshotAsync(Guid userId, string? preferredId, CancellationToken cancellationToken)
    {
        var profiles = await _updateSnapshotStore.LoadAsync(_updateContext!.BackendUri, userId, cancellationToken).ConfigureAwait(false);
        // An empty saved list selects the placeholder, and unlike the live path the state then
        // carries the placeholder's own id.
        var selected = profiles.Count == 0 ? CreateEmptyServerPlaceholder() : ResolveSelectedCharacter(preferredId, profiles);
        return new CharacterLibrarySnapshot(
            new CharacterLibraryState(1, selected.Id, profiles.Select(item => item.Id).ToArray()),
            profiles,
            selected,
            ["更新が必要なため、最後に取得したキャラクターを表示しています。"],
            NextSnapshotRevision());
    }

    public Task<CharacterLibrarySnapshot> SetSelectedCharacterAsync(string characterId, CancellationToken cancellationToken)
    {
        // Selection is not stored anywhere; it is expressed by reloading with the chosen id as the
        // preferred selection.
        return LoadAsync(characterId, cancellationToken);
    }

    public async Task<CharacterLibrarySnapshot> SavePromptAsync(string characterId, string prompt, CancellationToken cancellationToken)
    {
        // Fetches the current backend record so every field except the prompt is sent back
        // unchanged.
        var accessToken = await RequireAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var current = await GetCharacterAsync(accessToken, characterId, cancellationToken).ConfigureAwait(false);
        // A blank prompt is replaced with the default character system prompt before saving.
        var request = ToUpsertRequest(current, string.IsNullOrWhiteSpace(prompt) ? LocalAgentDefaults.CharacterSystemPrompt : prompt, current.VoicepacketId);
        var updated = await _client.UpdateAsync(accessToken, current.Id, request, cancellationToken).ConfigureAwait(false);
        // Reloads with the updated id selected, so the caller sees the saved character as current.
        return await LoadAsync(updated.Id.ToString("D"), cancellationToken).ConfigureAwait(false);
    }

    public async Task<CharacterLibrarySnapshot> SetCharacterVoicepacketAsync(string characterId, Guid? voicepacketId, CancellationToken cancellationToken)
    {
        // Same read-modify-write pattern as SavePromptAsync, changing only the voicepacket.
        var accessToken = await RequireAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var current = await GetCharacterAsync(accessToken, characterId, cancellationToken).ConfigureAwait(false);
        // An empty Guid is sent as null, which the request uses to clear the voicepacket.
        var request = ToUpsertRequest(current, current.Prompt, NormalizeGuid(voicepacketId));
        var updated = await _client.UpdateAsync(accessToken, current.Id, request, cancellationToken).ConfigureAwait(false);
        return await LoadAsync(updated.Id.ToString("D"), cancellationToken).ConfigureAwait(false);
    }

    public async Task<CharacterLibrarySnapshot> CreateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken)
    {
        var accessToken = await RequireAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // A Guid.Empty operation id is treated as absent, so it is neither looked up nor sent with
        // the create call.
        var createOperationId = request.CreateOperationId is { } createOperationIdValue && createOperationIdValue != Guid.Empty
            ? createOperationIdValue
            : (Guid?)null;
        if (createOperationId is { } operationId)
        {
            // If the client returns a character for this operation id, no create request is sent
            // and that character is loaded and selected instead.
            if (await _client.TryGetAsync(accessToken, operationId, cancellationToken).ConfigureAwait(false) is { } existing)
            {
                return await LoadAsync(existing.Id.ToString("D"), cancellationToken).ConfigureAwait(false);
            }
        }
        // With no current record, relative motion paths cannot be resolved and preview or VRM
        // paths can never match an existing asset, so local files are uploaded.
        var upsert = await ToUpsertRequestAsync(accessToken, request, current: null, cancellationToken).ConfigureAwait(false);
        var created = await _client.CreateAsync(accessToken, upsert, createOperationId, cancellationToken).ConfigureAwait(false);
        // Throws when an OpenAI model setting came back different from the request, even though
        // the character was created.
        EnsureCharacterLlmWasSaved(created.CharacterLlm, upsert.CharacterLlm);
        return await LoadAsync(created.Id.ToString("D"), cancellationToken).ConfigureAwait(false);
    }

    public async Task<CharacterLibrarySnapshot> UpdateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken)
    {
        // The id is validated before any token fetch or network call.
        if (!Guid.TryParse(request.CharacterId, out var characterId))
        {
            throw new DesktopCharacterException("Backend character id must be a UUID.");
        }

        var accessToken = await RequireAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // The current record supplies cached paths and asset ids, so unchanged preview or VRM
        // files are matched to their existing assets instead of being uploaded again.
        var current = await _client.GetAsync(accessToken, characterId, cancellationToken).ConfigureAwait(false);
        var upsert = await ToUpsertRequestAsync(accessToken, request, current, cancellationToken).ConfigureAwait(false);
        var updated = await _client.UpdateAsync(accessToken, characterId, upsert, cancellationToken).ConfigureAwait(false);
        EnsureCharacterLlmWasSaved(updated.CharacterLlm, upsert.CharacterLlm);
        return await LoadAsync(updated.Id.ToString("D"), cancellationToken).ConfigureAwait(false);
    }

    public async Task<CharacterLibrarySnapshot> DeleteCharacterAsync(string characterId, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(characterId, out var backendCharacterId))
        {
            throw new DesktopCharacterException("Backend character id must be a UUID.");
        }

        var accessToken = await RequireAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // The backend delete runs first; the local cache is removed only after it succeeds, so a
        // failed delete leaves the cached files in place.
        await _client.DeleteAsync(accessToken, backendCharacterId, cancellationToken).ConfigureAwait(false);
        DeleteCharacterCache(backendCharacterId);
        // Reloads with no preference, so selection falls back to the first remaining character or
        // to the placeholder.
        return await LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<CharacterProfile> ToProfileAsync(
        string accessToken,
        Taldevan.Shared.BackendDesktop.Characters.CharacterResponse response,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // Each character owns a directory named by its id; all relative paths in the returned
        // profile are relative to it.
        var directory = GetCharacterDirectory(response.Id);
        // Wipes the directory when the stored UpdatedAt differs, and the returned flag makes every
        // later download in this conversion ignore existing files.
        var forceRefresh = await ResetCacheIfStaleAsync(directory, response, cancellationToken).ConfigureAwait(false);
        // Remembers the warning count so the method can tell whether this character added any
        // warnings.
        var warningStart = warnings.Count;
        var previewPath = await MaterializePreviewAsync(response, directory, forceRefresh, warnings, cancellationToken).ConfigureAwait(false);
        // A marketplace VRM gives no local path; otherwise an official model id is fetched through
        // its cache service; otherwise a private asset is downloaded to vrm/{id}.vrm. With no VRM
        // asset id the relative path is empty, but the materializer returns null before using it.
        var vrmPath = response.MarketplaceVrm is null ? response.OfficialVrmModelId is { } modelId
            ? await MaterializeOfficialVrmModelAsync(accessToken, modelId, warnings, cancellationToken).ConfigureAwait(false)
            : await MaterializePrivateAssetAsync(
                accessToken,
                response.VrmAssetId,
                directory,
                response.VrmAssetId is { } assetId ? Path.Combine("vrm", $"{assetId:N}.vrm") : string.Empty,
                forceRefresh,
                warnings,
                cancellationToken).ConfigureAwait(false) : null;
        var motionMap = await ToDesktopMotionMapAsync(accessToken, response, directory, forceRefresh, warnings, cancellationToken).ConfigureAwait(false);
        // Parse failures fall back to an empty expression map and add a warning, which also blocks
        // the metadata write below.
        var expression = DeserializeJsonOrDefault(response.Expression, CharacterExpressionMap.Empty, warnings, "expression_json");
        var (camera, lighting, petting) = DeserializeScene(response.Scene, warnings);
        var profile = new CharacterProfile(
            7,
            response.Id.ToString("D"),
            response.DisplayName,
            response.Description,
            previewPath,
            vrmPath,
            "prompt.txt",
            ToDesktopLlm(response.CharacterLlm),
            response.CreatedAt,
            response.UpdatedAt,
            ToDesktopPurpose(response.Purpose),
            ToDesktopFewShotExamples(response.FewShotExamples))
        {
            DirectoryPath = directory,
            PromptText = string.IsNullOrWhiteSpace(response.Prompt) ? LocalAgentDefaults.CharacterSystemPrompt : response.Prompt,
            MotionMap = motionMap,
            ExpressionMap = CharacterExpressionMapStore.Normalize(expression),
            Camera = camera.Normalize(),
            Lighting = lighting.Normalize(),
            Petting = petting.Normalize(),
            VoicepacketId = NormalizeGuid(response.VoicepacketId),
            PreviewAssetId = NormalizeGuid(response.PreviewAssetId),
            VrmAssetId = NormalizeGuid(response.VrmAssetId),
            OfficialVrmModelId = NormalizeGuid(response.OfficialVrmModelId),
            MarketplaceVrm = response.MarketplaceVrm,
            MarketplaceVoice = response.MarketplaceVoice
        };

        // Sidecar files are rewritten on every load, even when nothing changed on the backend.
        await WriteProfileCacheFilesAsync(profile, cancellationToken).ConfigureAwait(false);
        // Metadata is saved only when this character added no warnings. After a stale reset has
        // deleted the old metadata, a pass with failed downloads leaves none, so the next load
        // sees no metadata, forces a refresh and retries everything.
        if (warnings.Count == warningStart)
        {
            await SaveCacheMetadataAsync(directory, response, cancellationToken).ConfigureAwait(false);
        }
        return profile;
    }

    private long NextSnapshotRevision()
    {
        // Atomic, so concurrent loads on one instance never hand out the same revision.
        return Interlocked.Increment(ref _snapshotRevision);
    }

    private async Task<CharacterUpsertRequest> ToUpsertRequestAsync(
        string accessToken,
        CharacterProfileSaveRequest request,
        Taldevan.Shared.BackendDesktop.Characters.CharacterResponse? current,
        CancellationToken cancellationToken)
    {
        // Only an existing character has a cache directory whose files can be matched against the
        // request paths.
        var directory = current is null ? null : GetCharacterDirectory(current.Id);
        var previewAssetId = await ResolveAssetIdForPathAsync(
                accessToken,
                "characterPreview",
                request.PreviewImageSourcePath,
                current?.PreviewAssetId,
                current?.PreviewImageUrl,
                directory is null || current?.PreviewAssetId is not { } previewId ? null : BuildPreviewCachePath(directory, previewId, current.PreviewImageUrl),
                cancellationToken).ConfigureAwait(false);
        var marketplaceVrm = request.MarketplaceVrm;
        // A marketplace VRM overrides the official model id, and either one suppresses the private
        // VRM asset.
        var officialVrmModelId = marketplaceVrm is null ? NormalizeGuid(request.OfficialVrmModelId) : null;
        var vrmAssetId = officialVrmModelId is null && marketplaceVrm is null
            ? await ResolveAssetIdForPathAsync(
                accessToken,
                "characterVrm",
                request.VrmSourcePath,
                current?.OfficialVrmModelId is null ? current?.VrmAssetId : null,
                null,
                directory is null || current?.VrmAssetId is not { } vrmId ? null : Path.Combine(directory, "vrm", $"{vrmId:N}.vrm"),
                cancellationToken).ConfigureAwait(false)
            : null;
        // Converts motion assignments, uploading local motion files that have no asset id yet.
        var backendMotion = await ToBackendMotionMapAsync(
            accessToken,
            request.MotionAssignments,
            request.AppliedSet,
            directory,
            cancellationToken).ConfigureAwait(false);
        var backendScene = new BackendScene(
            (request.Camera ?? CameraFramingSettings.Default).Normalize(),
            (request.Lighting ?? CharacterLightingSettings.Inherit).Normalize(),
            (request.Petting ?? (current is null ? CharacterPettingSettings.Default : DeserializeScene(current.Scene, []).Petting)).Normalize());
        var expression = CharacterExpressionMapStore.Normalize(request.ExpressionMap);
        return new CharacterUpsertRequest(
            request.DisplayName,
            request.Description,
            ToBackendPurpose(request.Purpose),
            previewAssetId,
            vrmAssetId,
            string.IsNullOrWhiteSpace(request.PromptText) ? LocalAgentDefaults.CharacterSystemPrompt : request.PromptText,
            ToDto(request.Llm.CharacterProvider, request.Llm.Character),
            request.MarketplaceVoice is null ? NormalizeGuid(request.VoicepacketId) : null,
            ToDto(request.FewShotExamples),
            JsonSerializer.SerializeToElement(backendScene, JsonOptions),
            JsonSerializer.SerializeToElement(backendMotion, JsonOptions),
            JsonSerializer.SerializeToElement(expression, JsonOptions),
            officialVrmModelId,
            marketplaceVrm,
            request.MarketplaceVoice);
    }

    /// <summary>
    /// Rebuilds a request from a backend response as-is, swapping only the prompt and voicepacket;
    /// used for the single-field saves.
    /// </summary>
    private static CharacterUpsertRequest ToUpsertRequest(
        Taldevan.Shared.BackendDesktop.Characters.CharacterResponse response,
        string promptOverride,
        Guid? voicepacketOverride)
    {
        return new CharacterUpsertRequest(
            response.DisplayName,
            response.Description,
            response.Purpose,
            response.PreviewAssetId,
            response.VrmAssetId,
            promptOverride,
            response.CharacterLlm,
            voicepacketOverride,
            response.FewShotExamples,
            response.Scene,
            response.Motion,
            response.Expression,
            response.OfficialVrmModelId,
            response.MarketplaceVrm,
            response.MarketplaceVoice);
    }

    private async Task<BackendMotionMap> ToBackendMotionMapAsync(
        string accessToken,
        IReadOnlyList<MotionAssignmentSpec> assignments,
        AppliedMotionSetMetadata? appliedSet,
        string? currentDirectory,
        CancellationToken cancellationToken)
    {
        var converted = new List<BackendMotionAssignment>();
        // A null list is treated as empty, giving a map with no assignments.
        foreach (var assignment in assignments ?? [])
        {
            // Assignments without an asset carry nothing to store and are dropped without a
            // warning.
            if (assignment.Asset is null)
            {
                continue;
            }

            // Problems found while normalizing the policy override go to trace output, because a
            // save has no warnings list to return.
            var policyOverride = MotionPlaybackPolicyOverrideNormalizer.NormalizeForStorage(
                assignment.PolicyOverride,
                assignment.Kind,
                warning => Trace.TraceWarning("[motion] " + warning + ": " + assignment.Target));
            // A blank source is treated as a per-character file.
            var source = string.IsNullOrWhiteSpace(assignment.Asset.Source) ? "character" : assignment.Asset.Source.Trim();
            // The name comes from the asset id or, failing that, the file name without extension,
            // e.g. "C:\m\wave.vrma" gives "wave".
            var name = string.IsNullOrWhiteSpace(assignment.Asset.Id)
                ? Path.GetFileNameWithoutExtension(assignment.Asset.Path ?? string.Empty)
                : assignment.Asset.Id.Trim();
            // Bundled motions are stored by path only; nothing is uploaded.
            if (string.Equals(source, "bundled", StringComparison.OrdinalIgnoreCase))
            {
                converted.Add(new BackendMotionAssignment(
                    assignment.Target,
                    assignment.Kind,
                    new BackendMotionAsset("bundled", name, null, null, assignment.Asset.Path, null),
                    policyOverride));
                continue;
            }

            if (string.Equals(source, "catalog", StringComparison.OrdinalIgnoreCase))
            {
                // The motion id is taken from MotionId, then from Id, then from the file name, and
                // must be a non-empty Guid.
                var catalogMotionId = NormalizeCatalogMotionId(assignment.Asset);
                if (!catalogMotionId.HasValue)
                {
                    Trace.TraceWarning("[motion] catalog motion assignment without motionId was skipped: " + assignment.Target);
                    continue;
                }

                converted.Add(new BackendMotionAssignment(
                    assignment.Target,
                    assignment.Kind,
                    new BackendMotionAsset("catalog", name, null, null, null, catalogMotionId),
                    policyOverride));
                continue;
            }

            if (string.Equals(source, "marketplace", StringComparison.OrdinalIgnoreCase))
            {
                // All three marketplace ids must be present and non-empty; otherwise the
                // assignment is skipped instead of being saved half-identified.
                if (NormalizeGuid(assignment.Asset.ProductId) is not { } productId
                    || NormalizeGuid(assignment.Asset.ReleaseId) is not { } releaseId
                    || NormalizeGuid(assignment.Asset.ItemId) is not { } itemId)
                {
                    Trace.TraceWarning("[motion] marketplace motion assignment without identity was skipped: " + assignment.Target);
                    continue;
                }

                converted.Add(new BackendMotionAssignment(
                    assignment.Target,
                    assignment.Kind,
                    new BackendMotionAsset("marketplace", name, null, null, null, null, productId, releaseId, itemId),
                    policyOverride));
                continue;
            }

            if (!string.Equals(source, "character", StringComparison.OrdinalIgnoreCase))
            {
                Trace.TraceWarning("[motion] unsupported motion asset source was skipped while saving backend character: " + source + ": " + assignment.Target);
                continue;
            }

            // An existing asset id is reused; only assignments without one cause an upload.
            var assetId = NormalizeGuid(assignment.Asset.AssetId);
            if (assetId is null)
            {
                // Relative paths are resolved against the existing character directory; a new
                // character requires absolute paths and throws otherwise.
                var sourcePath = ResolveMotionUploadPath(assignment.Asset.Path, currentDirectory);
                var target = await _client.CreateUploadTargetAsync(
                    accessToken,
                    "characterMotion",
                    sourcePath,
                    cancellationToken).ConfigureAwait(false);
                await _client.UploadAssetAsync(target, sourcePath, cancellationToken).ConfigureAwait(false);
                // The id assigned by the upload target becomes the stored asset id.
                assetId = target.AssetId;
            }

            converted.Add(new BackendMotionAssignment(
                assignment.Target,
                assignment.Kind,
                new BackendMotionAsset("character", name, assetId, null, null, null),
                policyOverride));
        }

        // Stored as schema version 3, carrying the applied-set metadata through unchanged.
        return new BackendMotionMap(3, converted.ToArray(), appliedSet);
    }

    private async Task<CharacterMotionMap> ToDesktopMotionMapAsync(
        string accessToken,
        Taldevan.Shared.BackendDesktop.Characters.CharacterResponse response,
        string directory,
        bool forceRefresh,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // A missing or unreadable motion payload becomes an empty version-3 map plus a warning.
        var backendMap = DeserializeJsonOrDefault(response.Motion, new BackendMotionMap(3, [], null), warnings, "motion_json");
        // Adds warnings about invalid grounding offset fields without changing the parsed map.
        MotionGroundingOffsetJsonWarnings.AppendInvalidFieldWarnings(response.Motion, warnings, "motion_json");
        var assignments = new List<MotionAssignmentSpec>();
        foreach (var assignment in backendMap.Assignments ?? [])
        {
            if (assignment.Asset is null)
            {
                continue;
            }

            // A known target whose stored kind differs from the catalog definition is still kept,
            // but a warning is added.
            if (MotionStateCatalog.TryGet(new MotionStateKey(assignment.Target), out var definition)
                && definition.Kind != assignment.Kind)
            {
                warnings.Add($"motion target と保存 kind が一致しない assignment を保持しました: {assignment.Target}: {assignment.Kind}: motion_json");
            }

            // Normalization problems are added to the load warnings, so they also prevent the
            // cache metadata from being saved.
            var policyOverride = MotionPlaybackPolicyOverrideNormalizer.NormalizeForStorage(
                assignment.PolicyOverride,
                assignment.Kind,
                warning => warnings.Add(warning + ": " + assignment.Target + ": motion_json"));
            var source = string.IsNullOrWhiteSpace(assignment.Asset.Source) ? "character" : assignment.Asset.Source.Trim();
            // Falls back to the asset's Id when Name is blank.
            var name = string.IsNullOrWhiteSpace(assignment.Asset.Name) ? assignment.Asset.Id : assignment.Asset.Name;
            if (string.Equals(source, "bundled", StringComparison.OrdinalIgnoreCase))
            {
                // A bundled motion without a path is dropped silently.
                if (!string.IsNullOrWhiteSpace(assignment.Asset.Path))
                {
                    assignments.Add(new MotionAssignmentSpec(
                        assignment.Target,
                        assignment.Kind,
                        new MotionAssetRef("bundled", name!, assignment.Asset.Path),
                        policyOverride));
                }

                continue;
            }

            if (string.Equals(source, "catalog", StringComparison.OrdinalIgnoreCase))
            {
                var motionId = NormalizeGuid(assignment.Asset.MotionId);
                if (!motionId.HasValue)
                {
                    warnings.Add("catalog motion assignment missing motionId: " + assignment.Target);
                    continue;
                }

                // Catalog motions are copied into the character directory under motions/{target
                // folder}/{motion id}.vrma, so they resolve like character files.
                var catalogRelativePath = Path.Combine(
                    "motions",
                    NormalizeMotionTargetFolder(assignment.Target),
                    $"{motionId.Value:N}.vrma");
                // The assignment is kept only when the file is present or was copied in; failures
                // have already been added to warnings.
                if (await MaterializeCatalogMotionAsync(accessToken, motionId.Value, directory, catalogRelativePath, forceRefresh, warnings, cancellationToken).ConfigureAwait(false))
                {
                    assignments.Add(new MotionAssignmentSpec(
                        assignment.Target,
                        assignment.Kind,
                        new MotionAssetRef("catalog", string.IsNullOrWhiteSpace(name) ? motionId.Value.ToString("N") : name!, catalogRelativePath, MotionId: motionId),
                        policyOverride));
                }

                continue;
            }

            if (string.Equals(source, "marketplace", StringComparison.OrdinalIgnoreCase))
            {
                if (NormalizeGuid(assignment.Asset.ProductId) is not { } productId
                    || NormalizeGuid(assignment.Asset.ReleaseId) is not { } releaseId
                    || NormalizeGuid(assignment.Asset.ItemId) is not { } itemId)
                {
                    warnings.Add("marketplace motion assignment missing identity: " + assignment.Target);
                    continue;
                }

                // Marketplace motions stay as identity references with no local path.
                assignments.Add(new MotionAssignmentSpec(
                    assignment.Target,
                    assignment.Kind,
                    new MotionAssetRef(
                        "marketplace",
                        string.IsNullOrWhiteSpace(name) ? itemId.ToString("N") : name!,
                        ProductId: productId,
                        ReleaseId: releaseId,
                        ItemId: itemId),
                    policyOverride));
                continue;
            }

            if (!string.Equals(source, "character", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("unsupported motion asset source skipped: " + source + ": " + assignment.Target);
                continue;
            }

            var assetId = NormalizeGuid(assignment.Asset.AssetId);
            if (assetId is null)
            {
                // A character motion without an asset id keeps its stored path as-is; with no path
                // it is dropped.
                if (!string.IsNullOrWhiteSpace(assignment.Asset.Path))
                {
                    assignments.Add(new MotionAssignmentSpec(
                        assignment.Target,
                        assignment.Kind,
                        new MotionAssetRef("character", name!, assignment.Asset.Path),
                        policyOverride));
                }

                continue;
            }

            // Downloaded character motions use the same folder layout as catalog motions, named by
            // asset id.
            var relativePath = Path.Combine(
                "motions",
                NormalizeMotionTargetFolder(assignment.Target),
                $"{assetId.Value:N}.vrma");
            var materializedPath = await MaterializePrivateAssetAsync(
                accessToken,
                assetId,
                directory,
                relativePath,
                forceRefresh,
                warnings,
                cancellationToken).ConfigureAwait(false);
            // A failed download leaves the path null and drops the assignment; the materializer
            // has already added a warning.
            if (!string.IsNullOrWhiteSpace(materializedPath))
            {
                assignments.Add(new MotionAssignmentSpec(
                    assignment.Target,
                    assignment.Kind,
                    new MotionAssetRef("character", name!, relativePath, assetId),
                    policyOverride));
            }
        }

        // The applied-set metadata is passed through from the stored map unchanged.
        return new CharacterMotionMap(3, assignments.ToArray(), backendMap.AppliedSet);
    }

    private async Task<Guid?> ResolveAssetIdForPathAsync(
        string accessToken,
        string kind,
        string? sourcePath,
        Guid? currentAssetId,
        string? currentPublicUrl,
        string? currentCachedPath,
        CancellationToken cancellationToken)
    {
        // A blank source path returns null, so the saved request carries no asset for this slot.
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return null;
        }

        // A path equal to the current public URL or cached file means the asset is unchanged, so
        // its id is reused with no upload.
        if (currentAssetId.HasValue && IsSameKnownAssetSource(sourcePath, currentPublicUrl, currentCachedPath))
        {
            return currentAssetId.Value;
        }

        // Any other http or https source is rejected, because only local files can be uploaded.
        if (Uri.TryCreate(sourcePath, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // Compares the parsed URI's string form, so a URL that only differs in formatting from
            // the public URL can still match here after failing the raw comparison above.
            if (currentAssetId.HasValue && string.Equals(uri.ToString(), currentPublicUrl, StringComparison.Ordinal))
            {
                return currentAssetId.Value;
            }

            throw new DesktopCharacterException("Remote character asset URLs cannot be uploaded directly.");
        }

        // A local file is uploaded to a fresh target, and that target's asset id replaces any
        // current one.
        var target = await _client.CreateUploadTargetAsync(accessToken, kind, sourcePath, cancellationToken).ConfigureAwait(false);
        await _client.UploadAssetAsync(target, sourcePath, cancellationToken).ConfigureAwait(false);
        return target.AssetId;
    }
    private async Task<string?> MaterializePreviewAsync(
        Taldevan.Shared.BackendDesktop.Characters.CharacterResponse response,
        string directory,
        bool forceRefresh,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // No public URL means no preview path and no warning.
        if (string.IsNullOrWhiteSpace(response.PreviewImageUrl))
        {
            return null;
        }

        // Without a preview asset id the character id names the cached file.
        var assetId = response.PreviewAssetId ?? response.Id;
        var path = BuildPreviewCachePath(directory, assetId, response.PreviewImageUrl);
        try
        {
            await DownloadAsync(response.PreviewImageUrl, path, forceRefresh, cancellationToken).ConfigureAwait(false);
            // Returned relative to the character directory, matching the other profile paths.
            return Path.GetRelativePath(directory, path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed download is reported as a warning with a null path instead of failing the
            // load; cancellation still propagates.
            warnings.Add("preview image cache failed: " + response.DisplayName + ": " + ex.Message);
            return null;
        }
    }

    private async Task<string?> MaterializePrivateAssetAsync(
        string accessToken,
        Guid? assetId,
        string directory,
        string relativePath,
        bool forceRefresh,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        if (assetId is null)
        {
            return null;
        }

        // The relative path is joined to the character directory for disk access but returned
        // unchanged for the profile.
        var path = Path.Combine(directory, relativePath);
        // A non-empty cached file is reused unless the directory was just reset.
        if (!forceRefresh && HasUsableFile(path))
        {
            return relativePath;
        }

        try
        {
            // A read URL is requested only when the file is actually needed.
            var readUrl = await _client.CreateReadUrlAsync(accessToken, assetId.Value, cancellationToken).ConfigureAwait(false);
            // Forced because the usable-file check has already been done; a zero-length leftover
            // is overwritten instead of being kept.
            await DownloadAsync(readUrl.Url, path, true, cancellationToken).ConfigureAwait(false);
            return relativePath;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            warnings.Add($"private asset cache failed: {assetId:D}: {ex.Message}");
            return null;
        }
    }

    private async Task<string?> MaterializeOfficialVrmModelAsync(
        string accessToken,
        Guid modelId,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        if (_officialVrmModelCache is null)
        {
            warnings.Add($"official VRM model cache is unavailable: {modelId:D}");
            return null;
        }

        try
        {
            // The cache service returns the path it provides, and that path is used directly
            // instead of a file inside the character directory.
            return await _officialVrmModelCache.GetOrDownloadAsync(accessToken, modelId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            warnings.Add($"official VRM model cache failed: {modelId:D}: {ex.Message}");
            return null;
        }
    }

    private async Task<bool> MaterializeCatalogMotionAsync(
        string accessToken,
        Guid motionId,
        string directory,
        string relativePath,
        bool forceRefresh,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // Same reuse rule as private assets: a non-empty file is kept unless a refresh is forced.
        var path = Path.Combine(directory, relativePath);
        if (!forceRefresh && HasUsableFile(path))
        {
            return true;
        }

        if (_motionCatalogCache is null)
        {
            warnings.Add($"catalog motion cache is unavailable: {motionId:D}");
            return false;
        }

        try
        {
            var sourcePath = await _motionCatalogCache.GetOrDownloadAsync(accessToken, motionId, cancellationToken).ConfigureAwait(false);
            // The catalog cache's file is copied into the character directory so the profile can
            // refer to it by a relative path.
            await CopyFileAsync(sourcePath, path, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            warnings.Add($"catalog motion cache failed: {motionId:D}: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> ResetCacheIfStaleAsync(
        string directory,
        Taldevan.Shared.BackendDesktop.Characters.CharacterResponse response,
        CancellationToken cancellationToken)
    {
        var metadata = await LoadCacheMetadataAsync(directory, cancellationToken).ConfigureAwait(false);
        // Missing or unreadable metadata yields null, which never equals the response's UpdatedAt,
        // so the cache is refreshed.
        var forceRefresh = metadata?.UpdatedAt != response.UpdatedAt;
        if (forceRefresh && Directory.Exists(directory))
        {
            // Deletes the whole directory, including old sidecars and metadata, so files for
            // assets no longer used do not survive.
            Directory.Delete(directory, true);
        }

        // The directory is created in both cases, because later writes assume it exists.
        Directory.CreateDirectory(directory);
        return forceRefresh;
    }

    private async Task WriteProfileCacheFilesAsync(CharacterProfile profile, CancellationToken cancellationToken)
    {
        // Re-created here in case the directory was removed after the stale check.
        Directory.CreateDirectory(profile.DirectoryPath);
        // Writes the prompt under the same file name recorded in the profile.
        await File.WriteAllTextAsync(Path.Combine(profile.DirectoryPath, "prompt.txt"), profile.PromptText, cancellationToken).ConfigureAwait(false);
        await using (var stream = File.Create(Path.Combine(profile.DirectoryPath, "motions.json")))
        {
            await JsonSerializer.SerializeAsync(stream, profile.MotionMap, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        await using (var stream = File.Create(Path.Combine(profile.DirectoryPath, "expressions.json")))
        {
            await JsonSerializer.SerializeAsync(stream, profile.ExpressionMap, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        // The full profile is serialized last, with the same JSON options as the other files.
        await using (var stream = File.Create(Path.Combine(profile.DirectoryPath, "character.json")))
        {
            await JsonSerializer.SerializeAsync(stream, profile, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SaveCacheMetadataAsync(
        string directory,
        Taldevan.Shared.BackendDesktop.Characters.CharacterResponse response,
        CancellationToken cancellationToken)
    {
        // Only UpdatedAt is compared on later loads; the other ids are recorded alongside it.
        var metadata = new CharacterCacheMetadata(response.Id, response.UpdatedAt, response.PreviewAssetId, response.VrmAssetId, response.OfficialVrmModelId, response.MarketplaceVrm, response.MarketplaceVoice);
        await using var stream = File.Create(GetCacheMetadataPath(directory));
        await JsonSerializer.SerializeAsync(stream, metadata, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CharacterCacheMetadata?> LoadCacheMetadataAsync(string directory, CancellationToken cancellationToken)
    {
        var path = GetCacheMetadataPath(directory);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            // Any read or parse failure, including a corrupt file, is treated as missing metadata,
            // which forces a refresh.
            return await JsonSerializer.DeserializeAsync<CharacterCacheMetadata>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private async Task<Taldevan.Shared.BackendDesktop.Characters.CharacterResponse> GetCharacterAsync(
        string accessToken,
        string characterId,
        CancellationToken cancellationToken)
    {
        // A non-UUID id throws before any backend call.
        if (!Guid.TryParse(characterId, out var id))
        {
            throw new DesktopCharacterException("Backend character id must be a UUID.");
        }

        return await _client.GetAsync(accessToken, id, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> RequireAccessTokenAsync(CancellationToken cancellationToken)
    {
        var token = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            // A blank token stops the operation with a user-facing login message before any
            // backend request.
            throw new DesktopCharacterException("ログインしてからキャラクター操作を行ってください。");
        }

        return token;
    }

    private string GetCharacterDirectory(Guid characterId)
    {
        // Uses the hyphenated form of the id, the same form profile ids use.
        return Path.Combine(_cacheRoot, "characters", characterId.ToString("D"));
    }

    private void DeleteCharacterCache(Guid characterId)
    {
        var directory = GetCharacterDirectory(characterId);
        // Deleting a directory that isn't there is skipped instead of throwing.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Requires at least one profile, because the fallback indexes the first entry.
    /// </summary>
    private static CharacterProfile ResolveSelectedCharacter(string? preferredSelectedCharacterId, IReadOnlyList<CharacterProfile> profiles)
    {
        if (!string.IsNullOrWhiteSpace(preferredSelectedCharacterId))
        {
            // Case-insensitive, so an id that differs only in letter case still matches.
            var preferred = profiles.FirstOrDefault(profile => string.Equals(profile.Id, preferredSelectedCharacterId, StringComparison.OrdinalIgnoreCase));
            if (preferred is not null)
            {
                return preferred;
            }
        }

        return profiles[0];
    }

    /// <summary>
    /// Built fresh with the current time on each call, with no preview, no VRM and empty motion and
    /// expression maps; it is never saved to the backend.
    /// </summary>
    private static CharacterProfile CreateEmptyServerPlaceholder()
    {
        var now = DateTimeOffset.UtcNow;
        return new CharacterProfile(
            7,
            "default",
            "Daldalix",
            "落ち着いた会話で作業を支える標準キャラクター",
            null,
            null,
            "prompt.txt",
            CharacterLlmSettings.Default,
            now,
            now,
            CharacterPurpose.ConversationOnly)
        {
            PromptText = LocalAgentDefaults.CharacterSystemPrompt,
            MotionMap = CharacterMotionMap.Empty,
            ExpressionMap = CharacterExpressionMap.Empty
        };
    }

    private async Task DownloadAsync(string url, string destinationPath, bool forceRefresh, CancellationToken cancellationToken)
    {
        // Skipping here is what lets unchanged previews survive between loads.
        if (!forceRefresh && HasUsableFile(destinationPath))
        {
            return;
        }

        // A path with no directory part falls back to the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
        using var response = await _downloadClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // Non-success HTTP statuses throw, and callers turn the exception into a warning.
        response.EnsureSuccessStatusCode();
        // The body is written to a side file first, so the destination is replaced only after the
        // whole download has been copied.
        var temporaryPath = destinationPath + ".tmp";
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(temporaryPath))
        {
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        // File.Move fails when the destination exists, so the old file is removed first.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(temporaryPath, destinationPath);
    }

    /// <summary>
    /// Same side-file replacement as DownloadAsync, for a local source.
    /// </summary>
    private static async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
        var temporaryPath = destinationPath + ".tmp";
        await using (var source = File.OpenRead(sourcePath))
        await using (var target = File.Create(temporaryPath))
        {
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(temporaryPath, destinationPath);
    }

    private static bool HasUsableFile(string path)
    {
        // Zero-length files count as missing, so an empty leftover is downloaded again.
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }

    private static string BuildPreviewCachePath(string directory, Guid assetId, string? publicUrl)
    {
        // Only a known image extension from the URL path is kept, and the match is case-sensitive:
        // ".../a.webp" gives ".webp", while ".../a.JPG" or a URL with no extension gives ".png".
        var extension = ".png";
        if (Uri.TryCreate(publicUrl, UriKind.Absolute, out var uri))
        {
            var candidate = Path.GetExtension(uri.AbsolutePath);
            if (candidate is ".png" or ".jpg" or ".jpeg" or ".webp")
            {
                extension = candidate;
            }
        }

        return Path.Combine(directory, "preview", $"{assetId:N}{extension}");
    }

    /// <summary>
    /// Rooted paths are normalized as they are; relative paths need the existing character
    /// directory and are resolved against it.
    /// </summary>
    private static string ResolveMotionUploadPath(string? path, string? currentDirectory)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new DesktopCharacterException("Motion asset path is required.");
        }

        if (Path.IsPathRooted(path))
        {
            return Path.GetFullPath(path);
        }

        if (string.IsNullOrWhiteSpace(currentDirectory))
        {
            throw new DesktopCharacterException("Motion asset path must be absolute for new backend characters.");
        }

        return Path.GetFullPath(Path.Combine(currentDirectory, path));
    }

    private static bool IsSameKnownAssetSource(string sourcePath, string? publicUrl, string? cachedPath)
    {
        // Raw ordinal comparison with the public URL comes first.
        if (!string.IsNullOrWhiteSpace(publicUrl) && string.Equals(sourcePath, publicUrl, StringComparison.Ordinal))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(cachedPath))
        {
            return false;
        }

        try
        {
            // Both paths are made absolute and compared case-insensitively, so "preview\x.png" run
            // from the cache directory matches the cached full path.
            return string.Equals(
                Path.GetFullPath(sourcePath),
                Path.GetFullPath(cachedPath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // If either path cannot be normalized, the raw strings are compared instead of
            // throwing.
            return string.Equals(sourcePath, cachedPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static T DeserializeJsonOrDefault<T>(JsonElement element, T fallback, List<string> warnings, string label)
    {
        try
        {
            // A JSON null deserializes to null and returns the fallback with no warning; only
            // exceptions add a warning with the label.
            return JsonSerializer.Deserialize<T>(element, JsonOptions) ?? fallback;
        }
        catch (Exception ex)
        {
            warnings.Add(label + " parse failed: " + ex.Message);
            return fallback;
        }
    }

    private static (CameraFramingSettings Camera, CharacterLightingSettings Lighting, CharacterPettingSettings Petting) DeserializeScene(JsonElement scene, List<string> warnings)
    {
        var camera = CameraFramingSettings.Default;
        var lighting = CharacterLightingSettings.Inherit;
        var petting = CharacterPettingSettings.Default;
        // A scene that is not an object, such as null or undefined, gives all defaults with no
        // warning.
        if (scene.ValueKind != JsonValueKind.Object)
        {
            return (camera, lighting, petting);
        }

        // Each section is parsed on its own, so a bad camera block keeps the default camera while
        // lighting and petting still load.
        if (scene.TryGetProperty("camera", out var cameraElement))
        {
            try
            {
                camera = JsonSerializer.Deserialize<CameraFramingSettings>(cameraElement, JsonOptions) ?? CameraFramingSettings.Default;
            }
            catch (Exception ex)
            {
                warnings.Add("scene.camera parse failed: " + ex.Message);
            }
        }

        if (scene.TryGetProperty("lighting", out var lightingElement))
        {
            try
            {
                // Lighting with a "mode" property is read as mode-aware settings; without one the
                // element is read as raw lighting values and wrapped in "custom" mode.
                lighting = lightingElement.TryGetProperty("mode", out _)
                    ? JsonSerializer.Deserialize<CharacterLightingSettings>(lightingElement, JsonOptions) ?? CharacterLightingSettings.Inherit
                    : new CharacterLightingSettings("custom", JsonSerializer.Deserialize<LightingSettings>(lightingElement, JsonOptions) ?? LightingSettings.Default);
            }
            catch (Exception ex)
            {
                warnings.Add("scene.lighting parse failed: " + ex.Message);
            }
        }

        if (scene.TryGetProperty("petting", out var pettingElement))
        {
            try
            {
                petting = JsonSerializer.Deserialize<CharacterPettingSettings>(pettingElement, JsonOptions) ?? CharacterPettingSettings.Default;
            }
            catch (Exception ex)
            {
                warnings.Add("scene.petting parse failed: " + ex.Message);
            }
        }

        // Normalized here, and normalized again by ToProfileAsync.
        return (camera.Normalize(), lighting.Normalize(), petting.Normalize());
    }

    private static CharacterLlmSettings ToDesktopLlm(Taldevan.Shared.BackendDesktop.Characters.CharacterLlmSettingsDto character)
    {
        // Google and Codex, including any unrecognized provider string, become Cerebras; Cerebras
        // and OpenAI stay as they are.
        var provider = NormalizeDesktopCharacterProvider(ToDesktopProvider(character.Provider));
        return new CharacterLlmSettings(
            NormalizeDesktopCharacterModel(
                new WorkModelSettings(character.Model, character.Effort, character.ServiceTier),
                ToDesktopProvider(character.Provider),
                provider),
            provider);
    }

    private static Taldevan.Shared.BackendDesktop.Characters.CharacterLlmSettingsDto ToDto(
        CharacterLlmProviderKind provider,
        WorkModelSettings settings)
    {
        // The OpenAI service tier is overwritten with "auto" whatever the caller set.
        if (provider == CharacterLlmProviderKind.OpenAI)
        {
            settings = settings with { ServiceTier = OpenAiAutoServiceTier };
        }

        return new Taldevan.Shared.BackendDesktop.Characters.CharacterLlmSettingsDto(
            ToBackendProvider(provider),
            settings.Model,
            settings.Effort,
            settings.ServiceTier);
    }

    private static void EnsureCharacterLlmWasSaved(
        Taldevan.Shared.BackendDesktop.Characters.CharacterLlmSettingsDto saved,
        Taldevan.Shared.BackendDesktop.Characters.CharacterLlmSettingsDto? requested)
    {
        // Only OpenAI requests are checked; provider, model and effort must match
        // case-insensitively, and the service tier is not compared.
        if (requested is null
            || !string.Equals(requested.Provider, "openai", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(saved.Provider, requested.Provider, StringComparison.OrdinalIgnoreCase)
                && string.Equals(saved.Model, requested.Model, StringComparison.OrdinalIgnoreCase)
                && string.Equals(saved.Effort, requested.Effort, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        throw new DesktopCharacterException("会話用LLM設定がバックエンドに保存されませんでした。接続先がOpenAI GPT-5.6 Luna対応版か確認してください。");
    }

    /// <summary>
    /// Keeps at most the first five examples and trims both texts, turning null into an empty
    /// string.
    /// </summary>
    private static IReadOnlyList<Taldevan.Shared.BackendDesktop.Characters.CharacterFewShotExampleDto> ToDto(IReadOnlyList<CharacterFewShotExample> examples)
    {
        return examples is null || examples.Count == 0
            ? Array.Empty<Taldevan.Shared.BackendDesktop.Characters.CharacterFewShotExampleDto>()
            : examples.Take(5).Select(example => new Taldevan.Shared.BackendDesktop.Characters.CharacterFewShotExampleDto(
                example.UserText?.Trim() ?? string.Empty,
                example.AssistantText?.Trim() ?? string.Empty)).ToArray();
    }

    /// <summary>
    /// Applies the same five-example limit and trimming when reading, so both directions store the
    /// same shape.
    /// </summary>
    private static IReadOnlyList<CharacterFewShotExample> ToDesktopFewShotExamples(IReadOnlyList<Taldevan.Shared.BackendDesktop.Characters.CharacterFewShotExampleDto>? examples)
    {
        return examples is null || examples.Count == 0
            ? Array.Empty<CharacterFewShotExample>()
            : examples.Take(5).Select(example => new CharacterFewShotExample(
                example.UserText?.Trim() ?? string.Empty,
                example.AssistantText?.Trim() ?? string.Empty)).ToArray();
    }

    private static CharacterLlmProviderKind ToDesktopProvider(string provider)
    {
        // Matches after trimming and lowercasing, so " OpenAI " maps to OpenAI; anything unmatched
        // maps to Codex.
        return provider.Trim().ToLowerInvariant() switch
        {
            "cerebras" => CharacterLlmProviderKind.Cerebras,
            "openai" => CharacterLlmProviderKind.OpenAI,
            "google" => CharacterLlmProviderKind.Google,
            _ => CharacterLlmProviderKind.Codex
        };
    }

    private static CharacterLlmProviderKind NormalizeDesktopCharacterProvider(CharacterLlmProviderKind provider)
    {
        // The IsDefined check also sends an out-of-range enum value to Cerebras.
        return provider is not CharacterLlmProviderKind.Google
            and not CharacterLlmProviderKind.Codex
            && Enum.IsDefined(provider)
                ? provider
                : CharacterLlmProviderKind.Cerebras;
    }

    private static WorkModelSettings NormalizeDesktopCharacterModel(
        WorkModelSettings settings,
        CharacterLlmProviderKind originalProvider,
        CharacterLlmProviderKind normalizedProvider)
    {
        // A Google setting is replaced entirely with the default character model.
        if (originalProvider == CharacterLlmProviderKind.Google)
        {
            return CharacterLlmSettings.Default.Character;
        }

        // Gemma-family selections are rewritten to their stored id, get their effort normalized
        // against the latest Cerebras model and are set to the "fast" tier.
        if (normalizedProvider == CharacterLlmProviderKind.Cerebras
            && CerebrasCharacterModelCatalog.IsGemmaFamilySelection(settings.Model))
        {
            return settings with
            {
                Model = CerebrasCharacterModelCatalog.NormalizeStoredSelectionId(settings.Model),
                Effort = CerebrasCharacterModelCatalog.NormalizeStoredEffort(
                    "cerebras-latest-model",
                    settings.Effort),
                ServiceTier = "fast"
            };
        }

        // Any other Cerebras model the catalog does not allow falls back to the default, e.g. a
        // Codex model name that arrived after the provider was remapped to Cerebras.
        if (normalizedProvider == CharacterLlmProviderKind.Cerebras
            && !IsSupportedCerebrasCharacterModel(settings.Model))
        {
            return CharacterLlmSettings.Default.Character;
        }

        if (normalizedProvider == CharacterLlmProviderKind.OpenAI)
        {
            return settings with { ServiceTier = OpenAiAutoServiceTier };
        }

        // Reached only by a selectable, non-Gemma Cerebras model, which is returned unchanged.
        return settings;
    }

    private static bool IsSupportedCerebrasCharacterModel(string? model)
        => CerebrasCharacterModelCatalog.IsSelectable(model)
           || CerebrasCharacterModelCatalog.IsGemmaFamilySelection(model);

    private static string ToBackendProvider(CharacterLlmProviderKind provider)
    {
        // Google is still written out when sent, though reading it back maps it to Cerebras.
        return provider switch
        {
            CharacterLlmProviderKind.Cerebras => "cerebras",
            CharacterLlmProviderKind.OpenAI => "openai",
            CharacterLlmProviderKind.Google => "google",
            _ => "codex"
        };
    }

    private static CharacterPurpose ToDesktopPurpose(string? purpose)
    {
        // Ordinal and case-sensitive: only the exact "workAssistant" string gives WorkAssistant,
        // and anything else, including null, means conversation only.
        return string.Equals(purpose, "workAssistant", StringComparison.Ordinal)
            ? CharacterPurpose.WorkAssistant
            : CharacterPurpose.ConversationOnly;
    }

    private static string ToBackendPurpose(CharacterPurpose purpose)
    {
        return purpose == CharacterPurpose.WorkAssistant
            ? "workAssistant"
            : "conversationOnly";
    }

    private static Guid? NormalizeGuid(Guid? value)
    {
        // Turns Guid.Empty into null, so "no id" has a single representation throughout.
        return value.HasValue && value.Value != Guid.Empty ? value.Value : null;
    }

    private static Guid? NormalizeCatalogMotionId(MotionAssetRef asset)
    {
        if (NormalizeGuid(asset.MotionId) is { } id)
        {
            return id;
        }

        // Tried only when MotionId is absent or empty; Id must parse as a non-empty Guid.
        if (Guid.TryParse(asset.Id, out id) && id != Guid.Empty)
        {
            return id;
        }

        // The last resort is a file name such as "<guid>.vrma".
        return !string.IsNullOrWhiteSpace(asset.Path)
            && Guid.TryParse(Path.GetFileNameWithoutExtension(asset.Path), out id)
            && id != Guid.Empty
                ? id
                : null;
    }

    private static string NormalizeMotionTargetFolder(string? target)
    {
        // Known targets use their catalog folder, so the cache layout follows the catalog.
        if (MotionStateCatalog.TryGet(new MotionStateKey(target), out var known))
        {
            return known.FolderPath;
        }

        var invalid = Path.GetInvalidFileNameChars();
        // Unknown targets replace invalid file name characters and dots with '-', then trim
        // dashes, dots and spaces: "my.pose/1" gives "my-pose-1", and "..." becomes empty, which
        // gives "custom".
        var normalized = new string((target ?? string.Empty)
            .Select(ch => invalid.Contains(ch) || ch == '.' ? '-' : ch)
            .ToArray()).Trim('-', '.', ' ');
        return string.IsNullOrWhiteSpace(normalized) ? "custom" : normalized;
    }

    private static string GetCacheMetadataPath(string directory)
    {
        return Path.Combine(directory, "character-cache.json");
    }

    /// <summary>
    /// Persisted as character-cache.json in each character directory; its UpdatedAt decides whether
    /// the cache is stale.
    /// </summary>
    private sealed record CharacterCacheMetadata(
        Guid CharacterId,
        DateTimeOffset UpdatedAt,
        Guid? PreviewAssetId,
        Guid? VrmAssetId,
        Guid? OfficialVrmModelId = null,
        MarketplaceCharacterAssetReferenceDto? MarketplaceVrm = null,
        MarketplaceCharacterVoiceReferenceDto? MarketplaceVoice = null);

    /// <summary>
    /// The JSON shape sent as the scene; the property names match those DeserializeScene reads
    /// back.
    /// </summary>
    private sealed record BackendScene(
        CameraFramingSettings? Camera,
        CharacterLightingSettings? Lighting,
        CharacterPettingSettings? Petting);

    /// <summary>
    /// Wire shape for the stored motion map; AppliedSet is left out when null.
    /// </summary>
    private sealed record BackendMotionMap(
        int SchemaVersion,
        BackendMotionAssignment[]? Assignments,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AppliedMotionSetMetadata? AppliedSet = null);

    private sealed record BackendMotionAssignment(
        string? Target,
        MotionPlaybackRequestKind Kind,
        BackendMotionAsset? Asset,
        MotionPlaybackPolicyOverride PolicyOverride);

    /// <summary>
    /// Null fields are left out of the JSON, so a bundled asset stores only its source, name and
    /// path, and a marketplace asset stores its source, name and three ids.
    /// </summary>
    private sealed record BackendMotionAsset(
        string? Source,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? AssetId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Id,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Path,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? MotionId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ProductId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ReleaseId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ItemId = null);
}
