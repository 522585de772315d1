/*
 * Saves voice segments and audio derived from them as WAV files, each with a JSON metadata
 * sidecar, in a local debug directory. Both public save methods go through SaveCoreAsync. It names
 * the pair by UTC timestamp and sanitised segment id, writes the WAV and then the metadata, and
 * then trims old captures. Failed deletions are ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record SpeechPlaybackTiming(
    TimeSpan StartDelay,
    TimeSpan TailDelay);

public sealed class VoiceDebugStore
{
    /// <summary>
    /// Counts WAV files only, and each trimmed WAV takes its same-named JSON sidecar with it.
    /// </summary>
    private const int RetainedFilePairs = 40;
    /// <summary>
    /// Web defaults give camelCase property names in the metadata.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _directory;

    public VoiceDebugStore()
        : this(ResolveDefaultDirectory())
    {
    }

    public VoiceDebugStore(string directory)
    {
        _directory = directory;
    }

    public async Task<VoiceDebugCapture> SaveAsync(
        DesktopVoiceSegment segment,
        CancellationToken cancellationToken)
    {
        return await SaveCoreAsync(
            segment.SegmentId,
            segment.DeviceId,
            segment.SampleRate,
            segment.DurationMs,
            (float)segment.PeakLevel,
            segment.WavBytes,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<VoiceDebugCapture> SaveDerivedAsync(
        VoiceDebugCapture source,
        string suffix,
        byte[] wavBytes,
        int sampleRate,
        CancellationToken cancellationToken)
    {
        // The derived id is the source id, a dash and the suffix, and zero is passed for duration
        // and peak level.
        return await SaveCoreAsync(
            source.SegmentId + "-" + suffix,
            source.DeviceId,
            sampleRate,
            0,
            0f,
            wavBytes,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<VoiceDebugCapture> SaveCoreAsync(
        string segmentId,
        string deviceId,
        int sampleRate,
        int durationMs,
        float peakLevel,
        byte[] wavBytes,
        CancellationToken cancellationToken)
    {
        // Runs on every save, so the first save works even when the directory does not exist yet.
        Directory.CreateDirectory(_directory);

        var stats = VoiceAudioStats.FromWav(wavBytes, sampleRate, durationMs, peakLevel);
        var createdAt = DateTimeOffset.UtcNow;
        // A blank id is replaced by a new GUID for the file name only. The capture record keeps
        // the original segmentId.
        var safeSegmentId = SanitizeFileName(string.IsNullOrWhiteSpace(segmentId)
            ? Guid.NewGuid().ToString("N")
            : segmentId);
        // The timestamp has millisecond precision, and the .wav and .json share this base name so
        // trimming can pair them.
        var baseName = $"{createdAt:yyyyMMdd-HHmmss-fff}_{safeSegmentId}";
        var wavPath = Path.Combine(_directory, baseName + ".wav");
        var metadataPath = Path.Combine(_directory, baseName + ".json");
        var capture = new VoiceDebugCapture(createdAt, segmentId, deviceId, wavPath, metadataPath, stats);

        await File.WriteAllBytesAsync(wavPath, wavBytes, cancellationToken).ConfigureAwait(false);
        await using (var stream = File.Create(metadataPath))
        {
            await JsonSerializer.SerializeAsync(stream, capture, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs after writing, so the new capture counts among the retained forty.
        TrimOldCaptures();
        return capture;
    }

    private void TrimOldCaptures()
    {
        // Orders by file creation time rather than the timestamp in the name, and deletes
        // everything past the newest forty.
        var files = new DirectoryInfo(_directory)
            .EnumerateFiles("*.wav")
            .OrderByDescending(static file => file.CreationTimeUtc)
            .Skip(RetainedFilePairs)
            .ToArray();

        foreach (var file in files)
        {
            TryDelete(file.FullName);
            TryDelete(Path.ChangeExtension(file.FullName, ".json"));
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Debug captures are opportunistic. Cleanup failure must not affect voice I/O.
        }
    }

    private static string ResolveDefaultDirectory()
    {
        return DaldalixDesktopProduct.ResolveLocalAppDataPath("VoiceDebug");
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_', so "a/b" becomes "a_b".
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}
