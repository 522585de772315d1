// Stand-in backend: voicepackets. A voicepacket is made from the ZIP of recordings uploaded to its
// source target: its counts and duration are read from the ZIP's WAV entries. A creation job moves
// on one step per poll (QUEUED, PROCESSING, then SUCCEEDED with its voicepacket, or FAILED when the
// ZIP holds no readable WAV). TTS kinds and the public voicepackets are seeded.
using System.IO.Compression;
using System.Text.Json;

namespace Taldevan.Stubs.Backend;

public static class VoicepacketEndpoints
{
    private const string VoicepacketsFile = "voicepackets.json";
    private const string JobsFile = "voicepacket-jobs.json";

    public static void MapVoicepacketEndpoints(this WebApplication app)
    {
        app.MapGet("api/voice/voicepackets", (HttpContext context, StubStore store) =>
            ContentBlobs.OwnerOf(context) is { } owner ? Results.Ok(Visible(store, owner)) : Results.Unauthorized());

        app.MapGet("api/voice/tts-kinds", (HttpContext context, StubStore store) =>
            ContentBlobs.OwnerOf(context) is null
                ? Results.Unauthorized()
                : Results.Ok(store.Read("tts-kinds.json", () => new List<JsonElement>())));

        app.MapPost("api/voice/voicepacket-sources/upload-target", (UploadTargetRequest request, HttpContext context) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            if (!string.Equals(Path.GetExtension(request.FileName), ".zip", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { message = "ZIPファイルを指定してください。" });
            if (request.ContentLength is <= 0 or > ContentBlobs.MaxUploadBytes)
                return Results.BadRequest(new { message = "ZIPファイルのサイズが上限を超えています。" });
            var key = ContentBlobs.NewKey("voicepacket-sources", request.FileName);
            return Results.Ok(new
            {
                uploadUrl = ContentBlobs.Url(context.Request, key),
                objectKey = key,
                contentType = "application/zip",
                maxBytes = ContentBlobs.MaxUploadBytes,
                expiresAt = DateTimeOffset.UtcNow.AddMinutes(15)
            });
        });

        app.MapPost("api/voice/voicepackets", (CreateRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (Validate(store, request.Name, request.TtsKind, request.SourceObjectKey) is { } problem)
                return Results.BadRequest(new { message = problem });
            // A create repeated with the same request id gives back the voicepacket it made.
            var requests = store.Read("voicepacket-requests.json", () => new Dictionary<Guid, Guid>());
            if (request.RequestId is { } requestId && requests.TryGetValue(requestId, out var madeId)
                && Visible(store, owner).FirstOrDefault(item => item.Id == madeId) is { } made)
                return Results.Ok(made);
            if (Build(store, owner, request.Name, request.TtsKind, request.SourceObjectKey, request.EnableVad) is not { } voicepacket)
                return Results.BadRequest(new { message = "ZIPに読み取れるWAVファイルがありません。" });
            store.Update(VoicepacketsFile, () => new List<Voicepacket>(), list => { list.Add(voicepacket); return list.Count; });
            if (request.RequestId is { } newRequestId)
                store.Update("voicepacket-requests.json", () => new Dictionary<Guid, Guid>(), map => map[newRequestId] = voicepacket.Id);
            return Results.Ok(voicepacket);
        });

        app.MapDelete("api/voice/voicepackets/{id:guid}", (Guid id, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            var removed = store.Update(VoicepacketsFile, () => new List<Voicepacket>(), list =>
                list.RemoveAll(item => item.Id == id && item.UserId == owner && item.Scope == "PRIVATE"));
            return removed > 0 ? Results.NoContent() : Results.NotFound(new { message = "ボイスが見つかりません。" });
        });

        app.MapGet("api/voice/voicepackets/{id:guid}/sample-audio", async (Guid id, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (Visible(store, owner).FirstOrDefault(item => item.Id == id) is not { } voicepacket)
                return Results.NotFound(new { message = "ボイスが見つかりません。" });
            var sample = await SpeechEndpoints.SynthesizeAsync($"{voicepacket.Name}の声のサンプルです。", voicepacket.TtsKind + voicepacket.Name);
            return Results.File(sample, "audio/wav");
        });

        app.MapPost("api/voice/voicepacket-jobs", (CreateJobRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (Validate(store, request.Name, request.TtsKind, request.SourceObjectKey) is { } problem)
                return Results.BadRequest(new { message = problem });
            var now = DateTimeOffset.UtcNow;
            var job = new VoicepacketJob(
                Guid.NewGuid(), owner, request.TtsKind, request.Name.Trim(), "PRIVATE", request.SourceObjectKey,
                request.EnableSplitting, request.MinSec, request.MaxSec, request.MinSilenceDurMs, "QUEUED", string.Empty,
                null, null, now, null, null, now);
            store.Update(JobsFile, () => new List<VoicepacketJob>(), list => { list.Add(job); return list.Count; });
            return Results.Ok(job);
        });

        app.MapGet("api/voice/voicepacket-jobs", (HttpContext context, StubStore store) =>
            ContentBlobs.OwnerOf(context) is { } owner
                ? Results.Ok(Advance(store, owner, _ => true))
                : Results.Unauthorized());

        app.MapGet("api/voice/voicepacket-jobs/{id:guid}", (Guid id, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            return Advance(store, owner, job => job.Id == id).FirstOrDefault() is { } job
                ? Results.Ok(job)
                : Results.NotFound(new { message = "ジョブが見つかりません。" });
        });

        app.MapPost("api/voice/voicepacket-jobs/{id:guid}/retry", (Guid id, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            var retry = store.Update(JobsFile, () => new List<VoicepacketJob>(), list =>
            {
                var failed = list.FirstOrDefault(job => job.Id == id && job.UserId == owner);
                if (failed is null || failed.Status != "FAILED")
                    return (failed, (VoicepacketJob?)null);
                var job = failed with
                {
                    Id = Guid.NewGuid(), Status = "QUEUED", ErrorSummary = string.Empty, ErrorCode = null, ErrorMessage = null,
                    Retryable = false, FailureStage = null, CreatedAt = now, StartedAt = null, CompletedAt = null, UpdatedAt = now,
                    RetryOfJobId = failed.Id
                };
                list.Add(job);
                return (failed, job);
            });
            return retry switch
            {
                (null, _) => Results.NotFound(new { message = "ジョブが見つかりません。" }),
                (_, null) => Results.Conflict(new { message = "失敗したジョブだけを再試行できます。" }),
                (_, { } job) => Results.Ok(job)
            };
        });
    }

    /// <summary>The public voicepackets and the user's own.</summary>
    public static List<Voicepacket> Visible(StubStore store, Guid owner) =>
        store.Read(VoicepacketsFile, () => new List<Voicepacket>())
            .Where(item => item.Scope == "PUBLIC" || item.UserId == owner)
            .OrderBy(item => item.CreatedAt)
            .ToList();

    /// <summary>Moves each matching job of the user one step on and gives them back.</summary>
    private static List<VoicepacketJob> Advance(StubStore store, Guid owner, Func<VoicepacketJob, bool> match)
    {
        var made = new List<Voicepacket>();
        var jobs = store.Update(JobsFile, () => new List<VoicepacketJob>(), list =>
        {
            var now = DateTimeOffset.UtcNow;
            for (var i = 0; i < list.Count; i++)
            {
                var job = list[i];
                if (job.UserId != owner || !match(job))
                    continue;
                if (job.Status == "QUEUED")
                {
                    list[i] = job with { Status = "PROCESSING", StartedAt = now, UpdatedAt = now };
                }
                else if (job.Status == "PROCESSING")
                {
                    var voicepacket = Build(store, owner, job.Name, job.TtsKind, job.SourceObjectKey, job.EnableSplitting);
                    if (voicepacket is not null)
                        made.Add(voicepacket);
                    list[i] = voicepacket is null
                        ? job with
                        {
                            Status = "FAILED", ErrorSummary = "ZIPに読み取れるWAVファイルがありません。", ErrorCode = "invalid_source",
                            ErrorMessage = "ZIPに読み取れるWAVファイルがありません。", FailureStage = "preprocess", Retryable = true,
                            CompletedAt = now, UpdatedAt = now
                        }
                        : job with { Status = "SUCCEEDED", VoicepacketId = voicepacket.Id, CompletedAt = now, UpdatedAt = now };
                }
            }

            return list.Where(job => job.UserId == owner && match(job)).OrderByDescending(job => job.CreatedAt).ToList();
        });
        if (made.Count > 0)
            store.Update(VoicepacketsFile, () => new List<Voicepacket>(), list => { list.AddRange(made); return list.Count; });
        return jobs;
    }

    private static string? Validate(StubStore store, string? name, string? ttsKind, string? sourceObjectKey)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "ボイス名を入力してください。";
        var kinds = store.Read("tts-kinds.json", () => new List<JsonElement>());
        if (!kinds.Any(kind => kind.GetProperty("kind").GetString() == ttsKind))
            return $"TTS種別 {ttsKind} はありません。";
        if (string.IsNullOrWhiteSpace(sourceObjectKey) || !sourceObjectKey.StartsWith("voicepacket-sources/", StringComparison.Ordinal)
            || ContentBlobs.Find(store, sourceObjectKey) is null)
            return "ZIPファイルがアップロードされていません。";
        return null;
    }

    /// <summary>A voicepacket whose figures are read from the uploaded ZIP's WAV entries; null when none is readable.</summary>
    private static Voicepacket? Build(StubStore store, Guid owner, string name, string ttsKind, string sourceObjectKey, bool vad)
    {
        if (ContentBlobs.Find(store, sourceObjectKey) is not { } path)
            return null;
        int count = 0;
        double seconds = 0;
        var skipped = new List<string>();
        try
        {
            using var zip = ZipFile.OpenRead(path);
            foreach (var entry in zip.Entries.Where(entry => entry.Length > 0))
            {
                using var stream = entry.Open();
                var header = new byte[44];
                var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
                var byteRate = BitConverter.ToInt32(header, 28);
                if (!entry.Name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || read < header.Length
                    || header[0] != 'R' || header[8] != 'W' || byteRate <= 0)
                {
                    skipped.Add(entry.FullName);
                    continue;
                }

                count++;
                seconds += (entry.Length - 44) / (double)byteRate;
            }
        }
        catch (InvalidDataException)
        {
            return null;
        }

        if (count == 0)
            return null;
        var now = DateTimeOffset.UtcNow;
        return new Voicepacket(
            Guid.NewGuid(), owner, "PRIVATE", name.Trim(), ttsKind, new FileInfo(path).Length, $"[{count},256]", "float32",
            count + skipped.Count, count, count, Math.Round(seconds, 3), vad, true, string.Join(",", skipped), now, now, true);
    }

    public sealed record Voicepacket(
        Guid Id, Guid? UserId, string Scope, string Name, string TtsKind, long VoicepacketSizeBytes, string EmbeddingShape,
        string Dtype, int? OriginalAudioCount, int? ProcessedSegments, int? EncodedSegments, double? TotalDuration,
        bool? VadEnabled, bool? VadAvailable, string SkippedFiles, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
        bool HasSampleAudio);

    public sealed record VoicepacketJob(
        Guid Id, Guid UserId, string TtsKind, string Name, string Scope, string SourceObjectKey, bool EnableSplitting,
        float MinSec, float MaxSec, int MinSilenceDurMs, string Status, string ErrorSummary, int? UpstreamStatusCode,
        Guid? VoicepacketId, DateTimeOffset CreatedAt, DateTimeOffset? StartedAt, DateTimeOffset? CompletedAt,
        DateTimeOffset UpdatedAt, string? ErrorCode = null, string? ErrorMessage = null, bool Retryable = false,
        DateTimeOffset? RetryAfter = null, string? FailureStage = null, Guid? RetryOfJobId = null);

    public sealed record UploadTargetRequest(string? FileName, string? ContentType, long ContentLength, string? ChecksumSha256);

    public sealed record CreateRequest(
        string Name, string Scope, string TtsKind, string SourceObjectKey, bool EnableVad, float MinSec, float MaxSec,
        int MinSilenceDurMs, int SpeechPadMs, Guid? RequestId);

    public sealed record CreateJobRequest(
        string Name, string Scope, string TtsKind, string SourceObjectKey, bool EnableSplitting, float MinSec, float MaxSec,
        int MinSilenceDurMs);
}
