using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Characters.Services;

/// <summary>
/// The library on this machine: one folder per character holding its manifest, prompt, motion map
/// and expression map, and character-library.json with the selection and the order. The default
/// character is written again whenever the library would otherwise be empty.
/// </summary>
public sealed class CharacterLibraryStore : ICharacterLibraryStore
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them camelCase. Enums are
    /// stored as camelCase strings, so renaming a member breaks files that are already stored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    private readonly string _root;
    private readonly CharacterAssetImporter _assets = new();
    /// <summary>
    /// A single permit: every public operation goes through RunAsync, so within this instance no
    /// read or write of the library overlaps another.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Raised once per returned snapshot, so a later snapshot always carries a larger revision.
    /// </summary>
    private long _revision;

    public CharacterLibraryStore(string? root = null) =>
        _root = root ?? DaldalixDesktopProduct.ResolveLocalAppDataPath("Characters");

    public Task<CharacterLibrarySnapshot> LoadAsync(CancellationToken cancellationToken) =>
        LoadAsync(null, cancellationToken);

    /// <summary>
    /// A preferred id wins over the stored selection. If it names no readable character, RunAsync
    /// falls back to the stored selection.
    /// </summary>
    public Task<CharacterLibrarySnapshot> LoadAsync(string? preferredSelectedCharacterId, CancellationToken cancellationToken) =>
        RunAsync(state => Task.FromResult(preferredSelectedCharacterId ?? state.SelectedCharacterId), cancellationToken);

    /// <summary>
    /// An id missing from the order throws before anything is written.
    /// </summary>
    public Task<CharacterLibrarySnapshot> SetSelectedCharacterAsync(string characterId, CancellationToken cancellationToken) =>
        RunAsync(state => Task.FromResult(RequireCharacter(state, characterId)), cancellationToken);

    /// <summary>
    /// A null prompt is stored as an empty prompt file.
    /// </summary>
    public Task<CharacterLibrarySnapshot> SavePromptAsync(string characterId, string prompt, CancellationToken cancellationToken) =>
        UpdateProfileAsync(characterId, profile => profile with { PromptText = prompt ?? string.Empty }, cancellationToken);

    public Task<CharacterLibrarySnapshot> SetCharacterVoicepacketAsync(
        string characterId,
        Guid? voicepacketId,
        CancellationToken cancellationToken) =>
        UpdateProfileAsync(characterId, profile => profile with { VoicepacketId = voicepacketId }, cancellationToken);

    public Task<CharacterLibrarySnapshot> CreateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken) =>
        RunAsync(async state =>
        {
            var now = DateTimeOffset.UtcNow;
            // A "D"-format GUID has no separators or invalid file name characters, so it passes
            // IsFolderName and can name the folder.
            var id = Guid.NewGuid().ToString("D");
            var profile = await ApplyRequestAsync(
                NewProfile(id, request.DisplayName, now) with { Description = request.Description },
                request,
                cancellationToken).ConfigureAwait(false);
            // The profile is written before the order lists it. If the state write fails, a folder
            // is left unlisted instead of an id that has no manifest.
            await WriteProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            await WriteStateAsync(state with { SelectedCharacterId = id, Order = [.. state.Order, id] }, cancellationToken)
                .ConfigureAwait(false);
            return id;
        }, cancellationToken);

    public Task<CharacterLibrarySnapshot> UpdateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken) =>
        UpdateProfileAsync(
            request.CharacterId,
            profile => profile with { DisplayName = request.DisplayName, Description = request.Description },
            cancellationToken,
            request);

    /// <summary>
    /// The selection moves to the first remaining character when the selected one is deleted.
    /// </summary>
    public Task<CharacterLibrarySnapshot> DeleteCharacterAsync(string characterId, CancellationToken cancellationToken) =>
        RunAsync(async state =>
        {
            RequireCharacter(state, characterId);
            // This is recursive. The folder goes before the order is rewritten, so a failed state
            // write leaves an id that ReadProfile then warns about and skips.
            Directory.Delete(CharacterDirectory(characterId), true);
            var order = state.Order.Where(id => id != characterId).ToArray();
            // With nothing left this is empty, and RunAsync then writes the default character
            // again.
            var selected = state.SelectedCharacterId == characterId ? order.FirstOrDefault() ?? string.Empty : state.SelectedCharacterId;
            await WriteStateAsync(state with { SelectedCharacterId = selected, Order = order }, cancellationToken).ConfigureAwait(false);
            return selected;
        }, cancellationToken);

    private Task<CharacterLibrarySnapshot> UpdateProfileAsync(
        string characterId,
        Func<CharacterProfile, CharacterProfile> change,
        CancellationToken cancellationToken,
        CharacterProfileSaveRequest? request = null) =>
        RunAsync(async state =>
        {
            RequireCharacter(state, characterId);
            var warnings = new List<string>();
            var profile = ReadProfile(characterId, warnings)
                ?? throw new DesktopCharacterException("キャラクター設定を読み込めません: " + string.Join(" ", warnings));
            // The timestamp is stamped after the change, so the change cannot set UpdatedAt
            // itself.
            profile = change(profile) with { UpdatedAt = DateTimeOffset.UtcNow };
            if (request is not null)
            {
                // The request is applied after the change, so its fields override any the change
                // also set.
                profile = await ApplyRequestAsync(profile, request, cancellationToken).ConfigureAwait(false);
            }

            await WriteProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            return state.SelectedCharacterId;
        }, cancellationToken);

    /// <summary>
    /// Runs one change under the library lock and returns the library as it is afterwards, with the
    /// character id the change names selected when it exists.
    /// </summary>
    private async Task<CharacterLibrarySnapshot> RunAsync(
        Func<CharacterLibraryState, Task<string>> change,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var warnings = new List<string>();
            // An empty library is seeded first, so the change always sees at least the default
            // character.
            var state = await EnsureLibraryAsync(warnings, cancellationToken).ConfigureAwait(false);
            var selectedId = await change(state).ConfigureAwait(false);
            // This is read again because the change may have rewritten the file, which leaves the
            // state passed to it stale.
            state = ReadState(warnings);
            var profiles = new List<CharacterProfile>();
            foreach (var id in state.Order)
            {
                if (ReadProfile(id, warnings) is { } profile)
                {
                    profiles.Add(profile);
                }
            }

            // When no listed profile can be read, the order is replaced by the default state.
            // Folders that exist but failed to read drop out of the order.
            if (profiles.Count == 0)
            {
                state = await EnsureLibraryAsync(warnings, cancellationToken, forceDefault: true).ConfigureAwait(false);
                // The null-forgiving operator relies on the default profile written just above
                // reading back.
                profiles.Add(ReadProfile(CharacterDefaults.DefaultCharacterId, warnings)!);
            }

            // An id that no longer exists falls back to the stored selection, then to the first.
            var selected = profiles.FirstOrDefault(profile => profile.Id == selectedId)
                ?? profiles.FirstOrDefault(profile => profile.Id == state.SelectedCharacterId)
                ?? profiles[0];
            // The file is written only when the selection actually moved, so plain loads leave it
            // untouched.
            if (state.SelectedCharacterId != selected.Id)
            {
                state = state with { SelectedCharacterId = selected.Id };
                await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
            }

            return new CharacterLibrarySnapshot(state, profiles, selected, warnings, Interlocked.Increment(ref _revision));
        }
        finally
        {
            // This is released in finally, so a throwing change or file error does not keep the
            // lock.
            _gate.Release();
        }
    }

    private async Task<CharacterLibraryState> EnsureLibraryAsync(
        List<string> warnings,
        CancellationToken cancellationToken,
        bool forceDefault = false)
    {
        var state = ReadState(warnings);
        if (!forceDefault && state.Order.Length > 0)
        {
            return state;
        }

        var now = DateTimeOffset.UtcNow;
        // This path always overwrites the default character's manifest and prompt with the
        // built-in text.
        await WriteProfileAsync(NewProfile(CharacterDefaults.DefaultCharacterId, CharacterDefaults.DefaultDisplayName, now) with
        {
            Description = CharacterDefaults.DefaultDescription,
            PromptText = LocalAgentDefaults.CharacterSystemPrompt,
        }, cancellationToken).ConfigureAwait(false);
        state = CharacterLibraryState.Default;
        await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
        return state;
    }

    /// <summary>
    /// Chosen files outside the character folder are copied in; paths already inside it and
    /// catalog or marketplace motions are kept as they are.
    /// </summary>
    private async Task<CharacterProfile> ApplyRequestAsync(
        CharacterProfile profile,
        CharacterProfileSaveRequest request,
        CancellationToken cancellationToken)
    {
        // Fields using ?? keep the current value when the request leaves them null. Llm, Purpose,
        // FewShotExamples, VoicepacketId and the official and marketplace fields are always taken
        // from the request, so a null there clears them.
        profile = profile with
        {
            DirectoryPath = CharacterDirectory(profile.Id),
            PromptText = request.PromptText ?? profile.PromptText,
            Llm = request.Llm,
            Purpose = request.Purpose,
            FewShotExamples = request.FewShotExamples,
            VoicepacketId = request.VoicepacketId,
            OfficialVrmModelId = request.OfficialVrmModelId,
            MarketplaceVrm = request.MarketplaceVrm,
            MarketplaceVoice = request.MarketplaceVoice,
            Camera = request.Camera ?? profile.Camera,
            Lighting = request.Lighting ?? profile.Lighting,
            Petting = request.Petting ?? profile.Petting,
            ExpressionMap = CharacterExpressionMapStore.Normalize(request.ExpressionMap ?? profile.ExpressionMap),
        };
        // A preview is imported only when the chosen path is rooted, outside the character folder
        // and not the current preview file.
        if (IsOutside(profile, request.PreviewImageSourcePath, profile.ResolvePreviewImagePath()))
        {
            profile = profile with
            {
                PreviewImage = await _assets.ImportPreviewImageAsync(profile, request.PreviewImageSourcePath!, cancellationToken)
                    .ConfigureAwait(false),
            };
        }

        if (IsOutside(profile, request.VrmSourcePath, profile.ResolveVrmPath()))
        {
            profile = profile with
            {
                Vrm = await _assets.ImportVrmAsync(profile, request.VrmSourcePath!, cancellationToken).ConfigureAwait(false),
            };
        }

        var assignments = new List<MotionAssignmentSpec>();
        foreach (var assignment in request.MotionAssignments)
        {
            var path = assignment.Asset.Path;
            // Only motions whose source is "character", matched case-insensitively, are copied.
            // Catalog and marketplace paths pass through.
            var isLocal = string.Equals(assignment.Asset.Source, "character", StringComparison.OrdinalIgnoreCase);
            assignments.Add(isLocal && IsOutside(profile, path, null)
                ? assignment with
                {
                    Asset = assignment.Asset with
                    {
                        Path = await _assets.ImportMotionAsync(profile, assignment.Target, path!, cancellationToken).ConfigureAwait(false),
                    },
                }
                : assignment);
        }

        // The motion map is rebuilt from the request with the current schema version. Assignments
        // the request omits are dropped.
        return profile with
        {
            MotionMap = new CharacterMotionMap(CharacterMotionMap.CurrentSchemaVersion, [.. assignments], request.AppliedSet),
        };
    }

    private static bool IsOutside(CharacterProfile profile, string? sourcePath, string? currentPath)
    {
        // A blank or relative path counts as not outside, so nothing is imported for it.
        if (string.IsNullOrWhiteSpace(sourcePath) || !Path.IsPathRooted(sourcePath))
        {
            return false;
        }

        var full = Path.GetFullPath(sourcePath);
        // The trailing separator keeps sibling folders apart. For example, C:\Chars\Ann2\a.vrm
        // does not start with C:\Chars\Ann\.
        var root = Path.GetFullPath(profile.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return !full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, currentPath, StringComparison.OrdinalIgnoreCase);
    }

    private CharacterProfile? ReadProfile(string id, List<string> warnings)
    {
        var directory = CharacterDirectory(id);
        var manifestPath = Path.Combine(directory, CharacterDefaults.DefaultManifestFileName);
        // Only I/O, JSON and access errors turn into a warning and a skipped profile. A bad motion
        // or expression map JSON also skips the whole profile.
        try
        {
            var profile = JsonSerializer.Deserialize<CharacterProfile>(File.ReadAllText(manifestPath), JsonOptions)
                ?? throw new JsonException("empty manifest");
            // GetFileName drops any folders in the stored Prompt value, so the prompt is always
            // read from the character folder.
            var promptPath = Path.Combine(directory, Path.GetFileName(profile.Prompt));
            var motionPath = Path.Combine(directory, CharacterDefaults.DefaultMotionMapFileName);
            // Id and DirectoryPath come from the folder, not the manifest. A literal null motion
            // map reads as Empty.
            return profile with
            {
                Id = id,
                DirectoryPath = directory,
                PromptText = File.Exists(promptPath) ? File.ReadAllText(promptPath) : string.Empty,
                MotionMap = File.Exists(motionPath)
                    ? JsonSerializer.Deserialize<CharacterMotionMap>(File.ReadAllText(motionPath), JsonOptions) ?? CharacterMotionMap.Empty
                    : CharacterMotionMap.Empty,
                ExpressionMap = CharacterExpressionMapStore.Load(directory, JsonOptions, warnings),
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            warnings.Add($"{CharacterDefaults.DefaultManifestFileName} を読み込めません: {manifestPath}: {ex.Message}");
            return null;
        }
    }

    private async Task WriteProfileAsync(CharacterProfile profile, CancellationToken cancellationToken)
    {
        var directory = CharacterDirectory(profile.Id);
        Directory.CreateDirectory(directory);
        // Prompt is always stored as the default file name, matching the file written next.
        var stored = profile with { SchemaVersion = CharacterProfile.CurrentSchemaVersion, Prompt = CharacterDefaults.DefaultPromptFileName };
        await File.WriteAllTextAsync(Path.Combine(directory, CharacterDefaults.DefaultManifestFileName), JsonSerializer.Serialize(stored, JsonOptions), cancellationToken)
            .ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(directory, CharacterDefaults.DefaultPromptFileName), profile.PromptText, cancellationToken)
            .ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(directory, CharacterDefaults.DefaultMotionMapFileName), JsonSerializer.Serialize(profile.MotionMap, JsonOptions), cancellationToken)
            .ConfigureAwait(false);
        await CharacterExpressionMapStore.SaveAsync(directory, profile.ExpressionMap, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing or unreadable file is an empty library; ids that are not plain folder names are
    /// dropped so none can point outside the library.
    /// </summary>
    private CharacterLibraryState ReadState(List<string> warnings)
    {
        var path = Path.Combine(_root, CharacterDefaults.LibraryFileName);
        if (!File.Exists(path))
        {
            // A missing file yields an empty order, which EnsureLibraryAsync treats as needing the
            // default character.
            return CharacterLibraryState.Default with { Order = [] };
        }

        try
        {
            var state = JsonSerializer.Deserialize<CharacterLibraryState>(File.ReadAllText(path), JsonOptions)
                ?? throw new JsonException("empty library");
            // Duplicates collapse to their first occurrence, compared ordinally.
            var order = (state.Order ?? []).Where(IsFolderName).Distinct(StringComparer.Ordinal).ToArray();
            return state with { SelectedCharacterId = state.SelectedCharacterId ?? string.Empty, Order = order };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            warnings.Add($"{CharacterDefaults.LibraryFileName} を読み込めません: {ex.Message}");
            return CharacterLibraryState.Default with { Order = [] };
        }
    }

    private async Task WriteStateAsync(CharacterLibraryState state, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, CharacterDefaults.LibraryFileName);
        // The state is written to a .tmp file and moved over the target, so the library file is
        // never left half-written.
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(state, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// The match is ordinal, so ids that differ only in case are different characters.
    /// </summary>
    private static string RequireCharacter(CharacterLibraryState state, string characterId) =>
        state.Order.Contains(characterId, StringComparer.Ordinal)
            ? characterId
            : throw new DesktopCharacterException("キャラクターが見つかりません: " + characterId);

    /// <summary>
    /// Invalid file name characters include the directory separator, so an id cannot name a nested
    /// or outside path.
    /// </summary>
    private static bool IsFolderName(string? id) =>
        !string.IsNullOrWhiteSpace(id)
        && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && id is not "." and not "..";

    private string CharacterDirectory(string id) => Path.Combine(_root, id);

    private CharacterProfile NewProfile(string id, string displayName, DateTimeOffset now) =>
        new(
            CharacterProfile.CurrentSchemaVersion,
            id,
            displayName,
            null,
            null,
            null,
            CharacterDefaults.DefaultPromptFileName,
            CharacterLlmSettings.Default,
            now,
            now)
        {
            DirectoryPath = CharacterDirectory(id),
        };

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        return options;
    }
}
