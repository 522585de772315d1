/*
 * Checks that a ZIP holds only .wav files, after skipping directory entries and common
 * operating-system metadata files. On failure it returns false with the message for the first
 * problem found. Invalid-archive, I/O and access errors map to the unreadable message, and any
 * other exception propagates.
 */
using System.IO.Compression;

namespace Taldevan.Desktop.Features.Voice.Services;

internal static class VoicepacketZipContentValidator
{
    private const string UnreadableZipError = "ZIPファイルを読み取れませんでした。";
    private const string NonWavFileError = ".wavファイルのみのZIPを選択してください。";
    private const string MissingWavFileError = "ZIPに.wavファイルが見つかりません。";

    public static bool TryValidate(string zipPath, out string error)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var hasAudio = false;
            foreach (var entry in archive.Entries)
            {
                if (ShouldIgnore(entry))
                {
                    continue;
                }

                // The comparison ignores case, so "A.WAV" passes; the first entry that is neither
                // ignored nor .wav ends validation.
                if (!string.Equals(Path.GetExtension(entry.Name), ".wav", StringComparison.OrdinalIgnoreCase))
                {
                    error = NonWavFileError;
                    return false;
                }

                // Names starting with a dot, such as ".take.wav", pass the extension check but do
                // not count as audio, so a ZIP holding only such files fails with the missing-file
                // message.
                if (!entry.Name.StartsWith(".", StringComparison.Ordinal))
                {
                    hasAudio = true;
                }
            }

            if (!hasAudio)
            {
                error = MissingWavFileError;
                return false;
            }

            error = string.Empty;
            return true;
        }
        catch (InvalidDataException)
        {
            error = UnreadableZipError;
            return false;
        }
        catch (IOException)
        {
            error = UnreadableZipError;
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            error = UnreadableZipError;
            return false;
        }
    }

    private static bool ShouldIgnore(ZipArchiveEntry entry)
    {
        // Skips directory entries, anything under __MACOSX/, .DS_Store, names starting with "._",
        // and Thumbs.db in any letter case.
        return string.IsNullOrEmpty(entry.Name)
            || entry.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal)
            || string.Equals(entry.Name, ".DS_Store", StringComparison.Ordinal)
            || entry.Name.StartsWith("._", StringComparison.Ordinal)
            || string.Equals(entry.Name, "Thumbs.db", StringComparison.OrdinalIgnoreCase);
    }
}
