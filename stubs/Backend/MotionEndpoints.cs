// Stand-in backend: the motion catalogue and motion sets. Official motions and sets are seeded
// (motions.json, motion-sets.json, blobs under motions/); a user's motions are VRMA files put to
// their upload target, checked to be binary glTF, with their length read from the file when the
// request gives none. This file also maps the content areas' plain blob addresses.
using System.Text;
using System.Text.Json;
using Taldevan.Shared.BackendDesktop.Motions;

namespace Taldevan.Stubs.Backend;

public static class MotionEndpoints
{
    private const string MotionsFile = "motions.json";
    private const string SetsFile = "motion-sets.json";
    private const long MaxVrmaBytes = 67_108_864;

    public static void MapMotionEndpoints(this WebApplication app)
    {
        app.MapGet("api/motions", (string? scope, string? motionKey, string? search, string? cursor, int? limit, HttpContext context, StubStore store) =>
        {
            var owner = ContentBlobs.OwnerOf(context);
            if (scope == MotionSetListScopeValues.Mine && owner is null)
                return Results.Unauthorized();
            if (scope is not (null or MotionSetListScopeValues.Official or MotionSetListScopeValues.Mine))
                return Results.BadRequest(new { error = "invalid_scope", message = "scope must be official or mine" });
            var offset = int.TryParse(cursor, out var at) && at > 0 ? at : 0;
            var size = Math.Clamp(limit ?? 50, 1, 100);
            var matches = Motions(store)
                .Where(motion => scope == MotionSetListScopeValues.Mine ? motion.OwnerUserId == owner : motion.OwnerUserId is null)
                .Where(motion => string.IsNullOrWhiteSpace(motionKey) || motion.MotionKey == motionKey)
                .Where(motion => string.IsNullOrWhiteSpace(search)
                    || motion.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || (motion.Description ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase))
                .OrderBy(motion => motion.CreatedAt).ThenBy(motion => motion.Id)
                .ToList();
            return Results.Ok(new
            {
                items = matches.Skip(offset).Take(size).Select(motion => Response(store, motion)),
                nextCursor = offset + size < matches.Count ? (offset + size).ToString() : null
            });
        });

        app.MapPost("api/motions/upload-target", (UploadTargetRequest request, HttpContext context) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            if (!string.Equals(Path.GetExtension(request.FileName), ".vrma", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = "invalid_file", message = "VRMAファイルを指定してください。" });
            if (request.ContentLength is <= 0 or > MaxVrmaBytes)
                return Results.BadRequest(new { error = "file_too_large", message = "VRMAファイルのサイズが上限を超えています。" });
            var motionId = Guid.NewGuid();
            var key = $"motions/{motionId:N}.vrma";
            return Results.Ok(new
            {
                motionId,
                uploadUrl = ContentBlobs.Url(context.Request, key),
                objectKey = key,
                contentType = string.IsNullOrWhiteSpace(request.ContentType) ? "model/gltf-binary" : request.ContentType,
                maxBytes = MaxVrmaBytes,
                expiresAt = DateTimeOffset.UtcNow.AddMinutes(15)
            });
        });

        app.MapPost("api/motions", (CreateMotionRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(new { error = "validation_failed", message = "モーション名を入力してください。" });
            if (!string.IsNullOrWhiteSpace(request.MotionKey) && !AssignableMotionStateKeys.IsSupported(request.MotionKey))
                return Results.BadRequest(new { error = "validation_failed", message = $"モーションキー {request.MotionKey} は使えません。" });
            if (request.ObjectKey is null || !request.ObjectKey.StartsWith("motions/", StringComparison.Ordinal)
                || ContentBlobs.Find(store, request.ObjectKey) is not { } path)
                return Results.BadRequest(new { error = "upload_missing", message = "VRMAファイルがアップロードされていません。" });
            if (ReadAnimationSeconds(path) is not { } seconds)
                return Results.UnprocessableEntity(new { error = "invalid_vrma", message = "VRMAファイル(glTFバイナリ)として読み取れません。" });
            var now = DateTimeOffset.UtcNow;
            var id = Guid.TryParseExact(Path.GetFileNameWithoutExtension(request.ObjectKey), "N", out var keyId) ? keyId : Guid.NewGuid();
            var motion = new Motion(
                id, owner, MotionSetOriginValues.Mine, request.Name.Trim(), request.Description,
                string.IsNullOrWhiteSpace(request.MotionKey) ? string.Empty : request.MotionKey, "model/gltf-binary",
                request.ObjectKey, request.DurationSeconds ?? seconds, "active", now, now, null);
            var added = store.Update(MotionsFile, () => new List<Motion>(), list =>
            {
                if (list.Any(item => item.Id == motion.Id))
                    return false;
                list.Add(motion);
                return true;
            });
            return added
                ? Results.Ok(Response(store, motion))
                : Results.Conflict(new { error = "motion_exists", message = "このモーションは登録済みです。" });
        });

        app.MapPatch("api/motions/{id:guid}", (Guid id, UpdateMotionRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (request.Name is not null && string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(new { error = "validation_failed", message = "モーション名を入力してください。" });
            if (!string.IsNullOrWhiteSpace(request.MotionKey) && !AssignableMotionStateKeys.IsSupported(request.MotionKey))
                return Results.BadRequest(new { error = "validation_failed", message = $"モーションキー {request.MotionKey} は使えません。" });
            var updated = store.Update(MotionsFile, () => new List<Motion>(), list =>
            {
                var index = list.FindIndex(item => item.Id == id);
                if (index < 0 || list[index].OwnerUserId != owner)
                    return null;
                list[index] = list[index] with
                {
                    Name = request.Name?.Trim() ?? list[index].Name,
                    MotionKey = request.MotionKey ?? list[index].MotionKey,
                    Description = request.Description ?? list[index].Description,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                return list[index];
            });
            return updated is null ? MotionNotFound() : Results.Ok(Response(store, updated));
        });

        app.MapDelete("api/motions/{id:guid}", (Guid id, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            var removed = store.Update(MotionsFile, () => new List<Motion>(), list =>
                list.RemoveAll(item => item.Id == id && item.OwnerUserId == owner));
            return removed > 0 ? Results.NoContent() : MotionNotFound();
        });

        app.MapGet("api/motions/{id:guid}/read-url", (Guid id, HttpContext context, StubStore store) =>
        {
            var owner = ContentBlobs.OwnerOf(context);
            var motion = Motions(store).FirstOrDefault(item => item.Id == id && (item.OwnerUserId is null || item.OwnerUserId == owner));
            return motion is null
                ? MotionNotFound()
                : Results.Ok(new { motionId = motion.Id, url = ContentBlobs.Url(context.Request, motion.ObjectKey), expiresAt = DateTimeOffset.UtcNow.AddMinutes(15) });
        });

        app.MapGet("api/motion-sets", (string? scope, HttpContext context, StubStore store) =>
        {
            var owner = ContentBlobs.OwnerOf(context);
            if (scope == MotionSetListScopeValues.Mine && owner is null)
                return Results.Unauthorized();
            var motions = Motions(store);
            return Results.Ok(Sets(store)
                .Where(set => scope == MotionSetListScopeValues.Mine ? set.OwnerUserId == owner : set.OwnerUserId is null)
                .OrderBy(set => set.SortOrder).ThenBy(set => set.CreatedAt)
                .Select(set =>
                {
                    var details = Details(store, set, motions, owner);
                    return new MotionSetSummaryResponse(
                        details.Id, details.OwnerUserId, details.Visibility, details.Name, details.Description, details.ThumbnailUrl,
                        details.Status, details.SortOrder, details.CreatedAt, details.UpdatedAt, details.Origin, details.Revision,
                        details.ItemCount, details.CoveredStateCount, details.UnavailableItemCount);
                }));
        });

        app.MapGet("api/motion-sets/{id:guid}", (Guid id, HttpContext context, StubStore store) =>
        {
            var owner = ContentBlobs.OwnerOf(context);
            var set = Sets(store).FirstOrDefault(item => item.Id == id && (item.OwnerUserId is null || item.OwnerUserId == owner));
            return set is null ? SetNotFound() : Results.Ok(Details(store, set, Motions(store), owner));
        });

        app.MapPost("api/motion-sets", (CreateMotionSetRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (ValidateSet(store, owner, request.Name, request.Items) is { } invalid)
                return invalid;
            var now = DateTimeOffset.UtcNow;
            var set = new MotionSet(Guid.NewGuid(), owner, MotionSetVisibilityValues.Private, request.Name.Trim(),
                request.Description ?? string.Empty, MotionSetStatusValues.Active, 0, Items(request.Items), now, now, 1);
            store.Update(SetsFile, () => new List<MotionSet>(), list => { list.Add(set); return list.Count; });
            return Results.Ok(Details(store, set, Motions(store), owner));
        });

        app.MapPut("api/motion-sets/{id:guid}", (Guid id, UpdateMotionSetRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (ValidateSet(store, owner, request.Name, request.Items) is { } invalid)
                return invalid;
            var (found, updated) = store.Update(SetsFile, () => new List<MotionSet>(), list =>
            {
                var index = list.FindIndex(item => item.Id == id && item.OwnerUserId == owner);
                if (index < 0)
                    return (false, (MotionSet?)null);
                if (list[index].Revision != request.ExpectedRevision)
                    return (true, null);
                list[index] = list[index] with
                {
                    Name = request.Name.Trim(), Description = request.Description ?? string.Empty, Items = Items(request.Items),
                    UpdatedAt = DateTimeOffset.UtcNow, Revision = list[index].Revision + 1
                };
                return (true, list[index]);
            });
            return !found ? SetNotFound()
                : updated is null ? RevisionConflict()
                : Results.Ok(Details(store, updated, Motions(store), owner));
        });

        app.MapDelete("api/motion-sets/{id:guid}", (Guid id, long? expectedRevision, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            var outcome = store.Update(SetsFile, () => new List<MotionSet>(), list =>
            {
                var index = list.FindIndex(item => item.Id == id && item.OwnerUserId == owner);
                if (index < 0)
                    return 404;
                if (expectedRevision is { } revision && list[index].Revision != revision)
                    return 409;
                list.RemoveAt(index);
                return 204;
            });
            return outcome switch { 404 => SetNotFound(), 409 => RevisionConflict(), _ => Results.NoContent() };
        });
    }

    private static List<Motion> Motions(StubStore store) => store.Read(MotionsFile, () => new List<Motion>());

    private static List<MotionSet> Sets(StubStore store) => store.Read(SetsFile, () => new List<MotionSet>());

    private static object Response(StubStore store, Motion motion) => new
    {
        motion.Id, motion.OwnerUserId, motion.Scope, motion.Name, motion.Description, motion.MotionKey, motion.ContentType,
        SizeBytes = ContentBlobs.SizeOf(store, motion.ObjectKey), motion.DurationSeconds, motion.Status, motion.CreatedAt,
        motion.UpdatedAt, motion.GroundingOffsetMeters
    };

    private static MotionSetDetailsResponse Details(StubStore store, MotionSet set, List<Motion> motions, Guid? owner)
    {
        var items = set.Items.OrderBy(item => item.SortOrder).Select(item =>
        {
            var motion = motions.FirstOrDefault(entry => entry.Id == item.MotionId);
            var accessible = motion is not null && (motion.OwnerUserId is null || motion.OwnerUserId == owner);
            var reason = !accessible ? MotionSetUnavailableReasonValues.Inaccessible
                : motion!.Status != "active" ? MotionSetUnavailableReasonValues.Inactive
                : null;
            return new MotionSetItemResponse(
                item.Id, set.Id, item.MotionId, item.TargetMotionKey, item.FadeSeconds, item.SortOrder,
                accessible
                    ? new MotionSetMotionResponse(motion!.Id, motion.OwnerUserId, motion.Scope, motion.Name, motion.Description,
                        motion.MotionKey, motion.ContentType, ContentBlobs.SizeOf(store, motion.ObjectKey), motion.DurationSeconds,
                        motion.Status, motion.CreatedAt, motion.UpdatedAt, motion.GroundingOffsetMeters)
                    : null!,
                reason is null, reason);
        }).ToList();
        return new MotionSetDetailsResponse(
            set.Id, set.OwnerUserId, set.Visibility, set.Name, set.Description, string.Empty, set.Status, set.SortOrder, items,
            set.CreatedAt, set.UpdatedAt, MotionSetOriginValues.FromOwnerUserId(set.OwnerUserId), set.Revision, items.Count,
            items.Where(item => item.IsAvailable && AssignableMotionStateKeys.IsSupported(item.TargetMotionKey))
                .Select(item => item.TargetMotionKey).Distinct().Count(),
            items.Count(item => !item.IsAvailable));
    }

    private static IResult? ValidateSet(StubStore store, Guid owner, string? name, IReadOnlyList<MotionSetItemRequest>? items)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Results.BadRequest(new { error = "validation_failed", message = "モーションセット名を入力してください。" });
        var motions = Motions(store);
        foreach (var item in items ?? [])
        {
            if (!AssignableMotionStateKeys.IsSupported(item.TargetMotionKey))
                return Results.BadRequest(new { error = "validation_failed", message = $"割り当て先 {item.TargetMotionKey} は使えません。" });
            if (!motions.Any(motion => motion.Id == item.MotionId && (motion.OwnerUserId is null || motion.OwnerUserId == owner)))
                return Results.BadRequest(new { error = "validation_failed", message = $"モーション {item.MotionId} が見つかりません。" });
        }

        return null;
    }

    private static List<MotionSetItem> Items(IReadOnlyList<MotionSetItemRequest>? items) =>
        (items ?? []).Select((item, index) => new MotionSetItem(Guid.NewGuid(), item.MotionId, item.TargetMotionKey, item.FadeSeconds, index)).ToList();

    /// <summary>The longest animation input of a binary glTF's JSON chunk (0 when it has none), or null when the file is not one.</summary>
    internal static double? ReadAnimationSeconds(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67 || BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A)
            return null;
        var length = (int)BitConverter.ToUInt32(bytes, 12);
        if (20 + length > bytes.Length)
            return null;
        try
        {
            using var json = JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 20, length));
            var root = json.RootElement;
            if (!root.TryGetProperty("animations", out var animations) || !root.TryGetProperty("accessors", out var accessors))
                return 0;
            var seconds = 0.0;
            foreach (var sampler in animations.EnumerateArray().SelectMany(animation => animation.GetProperty("samplers").EnumerateArray()))
            {
                var accessor = accessors[sampler.GetProperty("input").GetInt32()];
                if (accessor.TryGetProperty("max", out var max))
                    seconds = Math.Max(seconds, max[0].GetDouble());
            }

            return seconds;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static IResult MotionNotFound() => Results.NotFound(new { error = "motion_not_found", message = "モーションが見つかりません。" });

    private static IResult SetNotFound() => Results.NotFound(new { error = "motion_set_not_found", message = "モーションセットが見つかりません。" });

    private static IResult RevisionConflict() =>
        Results.Conflict(new { error = "motion_set_revision_conflict", message = "モーションセットが他で更新されています。" });

    public sealed record Motion(
        Guid Id, Guid? OwnerUserId, string Scope, string Name, string? Description, string MotionKey, string ContentType,
        string ObjectKey, double? DurationSeconds, string Status, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
        double? GroundingOffsetMeters);

    public sealed record MotionSet(
        Guid Id, Guid? OwnerUserId, string Visibility, string Name, string Description, string Status, int SortOrder,
        List<MotionSetItem> Items, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, long Revision);

    public sealed record MotionSetItem(Guid Id, Guid MotionId, string TargetMotionKey, double? FadeSeconds, int SortOrder);

    public sealed record UploadTargetRequest(string? FileName, string? ContentType, long ContentLength, string? ChecksumSha256);

    public sealed record CreateMotionRequest(string? Name, string? MotionKey, string? Description, string? ObjectKey, double? DurationSeconds);

    public sealed record UpdateMotionRequest(string? Name, string? MotionKey, string? Description);
}
