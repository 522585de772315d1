/*
 * Computes a SHA-256 fingerprint, as a lowercase hex string, over the creation options and the
 * file entries of a ZIP archive, so identical inputs always give the same string. The version tag
 * and options are hashed first, then the entry count, then each entry's path, length and raw
 * content in ordinal path order. Strings carry a length prefix and integers are written
 * little-endian, so adjacent values cannot run together into the same byte stream.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Taldevan.Desktop.Features.Voice.Services;

internal sealed record MioVoicepacketCreationFingerprintOptions(
    string Name,
    string TtsKind,
    bool EnableVad,
    float MinSec,
    float MaxSec,
    int MinSilenceDurMs,
    int SpeechPadMs);

internal static class MioVoicepacketCreationFingerprint
{
    /// <summary>
    /// Hashed before anything else, so changing this tag changes every fingerprint.
    /// </summary>
    internal const string CurrentVersion = "mio-creation-v1";

    internal static async Task<string> ComputeAsync(
        string zipPath,
        MioVoicepacketCreationFingerprintOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        ArgumentNullException.ThrowIfNull(options);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendString(hash, CurrentVersion);
        // Name is trimmed but keeps its case, while TtsKind is also lowercased, so " Piper" and
        // "piper" hash alike.
        AppendString(hash, options.Name.Trim());
        AppendString(hash, options.TtsKind.Trim().ToLowerInvariant());
        AppendInt32(hash, options.EnableVad ? 1 : 0);
        // Floats are hashed by their raw bit pattern, so 0.0 and -0.0 produce different
        // fingerprints.
        AppendInt32(hash, BitConverter.SingleToInt32Bits(options.MinSec));
        AppendInt32(hash, BitConverter.SingleToInt32Bits(options.MaxSec));
        AppendInt32(hash, options.MinSilenceDurMs);
        AppendInt32(hash, options.SpeechPadMs);

        using var archive = ZipFile.OpenRead(zipPath);
        // Entries with an empty Name are directory entries and are dropped; the ordinal sort makes
        // the result independent of the order of entries in the archive.
        var entries = archive.Entries
            .Where(entry => !string.IsNullOrEmpty(entry.Name))
            .OrderBy(entry => entry.FullName, StringComparer.Ordinal)
            .ToArray();
        // A ZIP holding only directories has no entries left, so it is rejected here.
        if (entries.Length == 0)
        {
            throw new InvalidDataException("収録ZIPに音声ファイルが含まれていません。");
        }

        AppendInt32(hash, entries.Length);
        // The pool may hand back a larger array, and the whole array is used as the read buffer;
        // the finally returns it even when reading throws or is cancelled.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                AppendString(hash, entry.FullName);
                // Length is the uncompressed size, hashed ahead of the content bytes.
                AppendInt64(hash, entry.Length);
                await using var source = entry.Open();
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, bytesRead);
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static void AppendString(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        AppendInt32(hash, bytes.Length);
        hash.AppendData(bytes);
    }

    private static void AppendInt32(IncrementalHash hash, int value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }

    private static void AppendInt64(IncrementalHash hash, long value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }
}
