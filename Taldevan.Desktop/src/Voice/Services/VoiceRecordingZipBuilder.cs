using System.IO.Compression;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Packs the recorded sentences of a session into a ZIP of WAV files, the upload format the voice
/// creation accepts.
/// </summary>
internal sealed class VoiceRecordingZipBuilder
{
    /// <summary>
    /// Writes the ZIP to a new file in the temp folder and returns its path; the caller deletes it
    /// after the upload. Throws when no sentence is recorded or a recorded file is missing.
    /// </summary>
    public async Task<string> BuildAsync(
        VoiceRecordingSessionState session,
        VoiceRecordingSessionStore store,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(store);
        var recorded = session.Sentences
            .Where(sentence => sentence.IsRecorded)
            .OrderBy(sentence => sentence.Number)
            .ToArray();
        if (recorded.Length == 0)
            throw new InvalidOperationException("録音済みのフレーズがありません。");

        var sessionDirectory = store.GetSessionDirectory(session.SessionId);
        var zipPath = Path.Combine(Path.GetTempPath(), $"voice-recording-{session.SessionId:N}-{Guid.NewGuid():N}.zip");
        try
        {
            await using (var stream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var sentence in recorded)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // When the stored path no longer exists, the file the store writes for this
                    // sentence is used instead.
                    var source = File.Exists(sentence.WavPath)
                        ? sentence.WavPath
                        : Path.Combine(sessionDirectory, $"sentence-{sentence.Number:00}.wav");
                    if (!File.Exists(source))
                        throw new FileNotFoundException($"文 {sentence.Number} の録音ファイルが見つかりません。", source);

                    var entry = archive.CreateEntry($"sentence-{sentence.Number:00}.wav", CompressionLevel.Optimal);
                    await using var entryStream = entry.Open();
                    await using var input = File.OpenRead(source);
                    await input.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
                }
            }

            return zipPath;
        }
        catch
        {
            if (File.Exists(zipPath))
                File.Delete(zipPath);
            throw;
        }
    }
}
