/*
 * Derives loudness statistics and quality checks from float audio samples, and separately counts
 * moras in a kana reading. AnalyzeLevels and ResolveEdgeTrimAnalysis both cut the samples into
 * fixed windows, compute each window's RMS, sort the levels and read values from them through
 * Percentile. HasSuspiciousTrailingShortSound first calls ResolveEdgeTrimAnalysis with 20 ms
 * windows, then uses its weak threshold to group active windows into regions separated by long
 * enough gaps. All members are static and keep no state between calls.
 */
namespace Taldevan.Desktop.Features.Voice.Services;

internal static class VoiceRecordingAudioAnalysis
{
    private const double MinimumAdaptiveThreshold = 0.002;
    private const double DynamicRangeRatio = 1.25;
    private const double SpeechThresholdPosition = 0.25;
    private const double FlatTopMinimumLevel = 0.85;
    private const double FlatTopDelta = 6.103701895199438E-05;
    private const int FlatTopMinimumRunSamples = 16;
    private const double MaximumFlatTopRatio = 0.005;
    private const int EdgeNoiseSampleDurationMs = 300;
    private const double EdgeTrimMinimumThreshold = 0.003;
    private const double EdgeTrimMaximumThreshold = 0.08;
    private const double EdgeTrimMinimumSpeechToNoiseRatio = 1.6;
    private const double EdgeTrimThresholdPosition = 0.35;
    private const double EdgeTrimWeakNoiseMultiplier = 1.25;
    private const int TrailingSoundWindowMs = 20;
    private const int TrailingSoundMinimumBodyDurationMs = 800;
    private const int TrailingSoundMinimumGapMs = 200;
    private const int TrailingSoundMaximumDurationMs = 800;

    public static VoiceRecordingAudioLevelAnalysis AnalyzeLevels(
        IReadOnlyList<float> samples,
        int sampleRate,
        int windowMs,
        double maximumThreshold
    )
    {
        if (samples.Count == 0 || sampleRate <= 0 || windowMs <= 0)
        {
            return new VoiceRecordingAudioLevelAnalysis(0, 0, 0, 0);
        }

        // At 16000 Hz and 20 ms this gives 320 samples; Math.Max keeps it at least 1 when the
        // product rounds down to 0.
        var windowSize = Math.Max(1, sampleRate * windowMs / 1000);
        // Capacity is the ceiling of Count / windowSize, because the final window may be shorter
        // than windowSize.
        var windowLevels = new List<double>((samples.Count + windowSize - 1) / windowSize);
        var windowSampleCounts = new List<int>(windowLevels.Capacity);
        for (var offset = 0; offset < samples.Count; offset += windowSize)
        {
            var end = Math.Min(samples.Count, offset + windowSize);
            var sum = 0d;
            for (var index = offset; index < end; index += 1)
            {
                sum += samples[index] * samples[index];
            }

            windowLevels.Add(Math.Sqrt(sum / Math.Max(1, end - offset)));
            // The real length of each window is kept so a short final window adds only its own
            // samples to the speech duration.
            windowSampleCounts.Add(end - offset);
        }

        var sortedLevels = new List<double>(windowLevels);
        sortedLevels.Sort();
        var noiseFloor = Percentile(sortedLevels, 0.10);
        var speechFrame = Percentile(sortedLevels, 0.80);
        // With little dynamic range (speech within 1.25x the noise floor) the threshold is half
        // the speech level; otherwise it sits 25% of the way from noise to speech, e.g. noise 0.01
        // and speech 0.05 give 0.02, while noise 0.01 and speech 0.012 give 0.006.
        var threshold = speechFrame <= noiseFloor * DynamicRangeRatio
            ? speechFrame * 0.5
            : noiseFloor + (speechFrame - noiseFloor) * SpeechThresholdPosition;
        // maximumThreshold must be at least 0.002, or Math.Clamp throws because its minimum
        // exceeds its maximum.
        threshold = Math.Clamp(threshold, MinimumAdaptiveThreshold, maximumThreshold);

        var speechSampleCount = 0;
        for (var index = 0; index < windowLevels.Count; index += 1)
        {
            if (windowLevels[index] >= threshold)
            {
                speechSampleCount += windowSampleCounts[index];
            }
        }

        // Duration counts whole windows at or above the threshold, e.g. 8 windows of 320 samples
        // at 16000 Hz give 160 ms.
        var speechDurationMs = (int)Math.Round(speechSampleCount * 1000d / sampleRate);
        return new VoiceRecordingAudioLevelAnalysis(
            noiseFloor,
            speechFrame,
            threshold,
            speechDurationMs
        );
    }

    /// <summary>
    /// Counts every remaining character as one mora, so "きょう" gives 2; only the hiragana listed in
    /// IsNonMoraCharacter and Unicode mark categories are skipped, and null or whitespace input
    /// gives 0.
    /// </summary>
    public static int CountJapaneseMora(string normalizedReading)
    {
        if (string.IsNullOrWhiteSpace(normalizedReading))
        {
            return 0;
        }

        // Small kana and combining marks are not standalone moras.
        var count = 0;
        foreach (var character in normalizedReading)
        {
            if (IsNonMoraCharacter(character) || IsCombiningMark(character))
            {
                continue;
            }

            count += 1;
        }

        return count;
    }

    /// <summary>
    /// Returns null on empty or invalid input, or when the loudest windows do not stand out enough
    /// from the edges to trim safely.
    /// </summary>
    public static VoiceRecordingEdgeTrimAnalysis? ResolveEdgeTrimAnalysis(
        IReadOnlyList<float> samples,
        int sampleRate,
        int windowMs
    )
    {
        if (samples.Count == 0 || sampleRate <= 0 || windowMs <= 0) return null;

        var windowSize = Math.Max(1, sampleRate * windowMs / 1000);
        var windowLevels = new List<double>((samples.Count + windowSize - 1) / windowSize);
        for (var offset = 0; offset < samples.Count; offset += windowSize)
        {
            var end = Math.Min(samples.Count, offset + windowSize);
            var sum = 0d;
            for (var index = offset; index < end; index += 1) sum += samples[index] * samples[index];
            windowLevels.Add(Math.Sqrt(sum / Math.Max(1, end - offset)));
        }
        if (windowLevels.Count == 0) return null;

        // Estimate noise from both edge windows and speech from the global
        // distribution of all windows.
        var edgeWindowCount = Math.Min(windowLevels.Count, Math.Max(1, (int)Math.Ceiling(EdgeNoiseSampleDurationMs / (double)windowMs)));
        // With 20 ms windows, 15 windows are taken from each end; in a recording shorter than
        // twice that span, the same windows enter the list twice.
        var edgeLevels = new List<double>(edgeWindowCount * 2);
        for (var index = 0; index < edgeWindowCount; index += 1)
        {
            edgeLevels.Add(windowLevels[index]);
            edgeLevels.Add(windowLevels[windowLevels.Count - 1 - index]);
        }
        edgeLevels.Sort();
        var sortedLevels = new List<double>(windowLevels);
        sortedLevels.Sort();
        // Noise is the median of the edge windows, and speech is the 90th percentile of all
        // windows.
        var noiseEstimate = Percentile(edgeLevels, 0.5);
        var speechEstimate = Percentile(sortedLevels, 0.9);
        // Rejects recordings whose speech level is below 0.0045 or less than 1.6x the edge noise.
        if (speechEstimate < EdgeTrimMinimumThreshold * 1.5
            || speechEstimate < noiseEstimate * EdgeTrimMinimumSpeechToNoiseRatio)
        {
            return null;
        }

        // Example: noise 0.01 and speech 0.05 give 0.01 + 0.04 * 0.35 = 0.024, inside the 0.003 to
        // 0.08 range.
        var threshold = Math.Clamp(
            noiseEstimate + (speechEstimate - noiseEstimate) * EdgeTrimThresholdPosition,
            EdgeTrimMinimumThreshold,
            EdgeTrimMaximumThreshold
        );
        // The weak threshold is 1.25x the noise (at least 0.003) but never above the main
        // threshold, e.g. noise 0.01 gives 0.0125.
        var weakThreshold = Math.Min(
            threshold,
            Math.Max(EdgeTrimMinimumThreshold, noiseEstimate * EdgeTrimWeakNoiseMultiplier)
        );
        return new VoiceRecordingEdgeTrimAnalysis(noiseEstimate, threshold, weakThreshold);
    }

    /// <summary>
    /// True only when there are at least two voiced regions, an earlier one has at least 800 ms of
    /// active windows, and the final one has at most 800 ms.
    /// </summary>
    public static bool HasSuspiciousTrailingShortSound(IReadOnlyList<float> samples, int sampleRate)
    {
        var analysis = ResolveEdgeTrimAnalysis(samples, sampleRate, TrailingSoundWindowMs);
        if (analysis is null) return false;
        var windowSize = Math.Max(1, sampleRate * TrailingSoundWindowMs / 1000);
        // 200 ms of silence at 20 ms per window means 10 consecutive quiet windows.
        var minimumGapWindowCount = Math.Max(1, (int)Math.Ceiling(TrailingSoundMinimumGapMs / (double)TrailingSoundWindowMs));
        List<VoicedRegion> regions = [];
        var firstActiveWindow = -1;
        var activeWindowCount = 0;
        var inactiveWindowCount = 0;
        var windowIndex = 0;
        for (var start = 0; start < samples.Count; start += windowSize)
        {
            var end = Math.Min(samples.Count, start + windowSize);
            var rms = CalculateRms(samples, start, end);
            if (rms >= analysis.WeakThreshold)
            {
                // A new region starts on the first active window or after a gap of at least 10
                // quiet windows; shorter gaps merge into the current region without adding to its
                // active count.
                if (firstActiveWindow < 0 || inactiveWindowCount >= minimumGapWindowCount)
                {
                    // Closes the previous region before the counter is reset for the new one.
                    if (firstActiveWindow >= 0) regions.Add(new VoicedRegion(activeWindowCount));
                    firstActiveWindow = windowIndex;
                    activeWindowCount = 0;
                }
                activeWindowCount += 1;
                inactiveWindowCount = 0;
            }
            else if (firstActiveWindow >= 0) inactiveWindowCount += 1;
            windowIndex += 1;
        }
        // Flushes the region still open when the samples end.
        if (firstActiveWindow >= 0) regions.Add(new VoicedRegion(activeWindowCount));
        if (regions.Count < 2) return false;
        var final = regions[^1];
        // Durations count active windows only, so gaps are excluded; e.g. a 45-window body (900
        // ms) followed by a 5-window tail (100 ms) returns true.
        return regions.Take(regions.Count - 1).Any(region =>
                   region.ActiveWindowCount * TrailingSoundWindowMs >= TrailingSoundMinimumBodyDurationMs)
               && final.ActiveWindowCount * TrailingSoundWindowMs <= TrailingSoundMaximumDurationMs;
    }

    /// <summary>
    /// Flags clipping when a run of near-equal, same-sign samples at magnitude 0.85 or more lasts
    /// 16 steps (17 samples), or when such steps exceed 0.5% of all samples, e.g. more than 240 in
    /// 48000.
    /// </summary>
    public static bool HasFlatTopClipping(IReadOnlyList<float> samples)
    {
        if (samples.Count < 2)
        {
            return false;
        }

        var flatRunSampleCount = 0;
        var currentFlatRunLength = 0;
        var longestFlatRunLength = 0;
        for (var index = 1; index < samples.Count; index += 1)
        {
            var previous = samples[index - 1];
            var current = samples[index];
            if (Math.Sign(previous) == Math.Sign(current)
                && Math.Abs(current) >= FlatTopMinimumLevel
                && Math.Abs(current - previous) <= FlatTopDelta)
            {
                currentFlatRunLength += 1;
                flatRunSampleCount += 1;
                longestFlatRunLength = Math.Max(longestFlatRunLength, currentFlatRunLength);
                continue;
            }

            // Any step that breaks the pattern ends the current run, but flatRunSampleCount keeps
            // its total.
            currentFlatRunLength = 0;
        }

        return longestFlatRunLength >= FlatTopMinimumRunSamples
               || (double)flatRunSampleCount / samples.Count > MaximumFlatTopRatio;
    }

    /// <summary>
    /// Picks the value at the rounded index (Count - 1) * percentile, e.g. 5 values at 0.8 give
    /// index round(3.2) = 3; midpoints round to even, and an empty list gives 0.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0) return 0;
        var index = (int)Math.Round((sortedValues.Count - 1) * percentile);
        return sortedValues[Math.Clamp(index, 0, sortedValues.Count - 1)];
    }

    /// <summary>
    /// Uses the same RMS formula as the inline window loops, so levels here match those used to
    /// build the thresholds; an empty range gives 0.
    /// </summary>
    private static double CalculateRms(IReadOnlyList<float> samples, int start, int endExclusive)
    {
        if (endExclusive <= start) return 0;
        var sum = 0d;
        for (var index = start; index < endExclusive; index += 1)
        {
            sum += samples[index] * samples[index];
        }
        return Math.Sqrt(sum / (endExclusive - start));
    }

    private static bool IsNonMoraCharacter(char value) =>
        value is 'ぁ' or 'ぃ' or 'ぅ' or 'ぇ' or 'ぉ' or 'ゃ' or 'ゅ' or 'ょ'
            or 'ゎ' or 'ゕ' or 'ゖ';

    /// <summary>
    /// A decomposed combining voicing mark such as U+3099 falls in NonSpacingMark, so the kana it
    /// follows is still counted only once.
    /// </summary>
    private static bool IsCombiningMark(char value)
    {
        var category = char.GetUnicodeCategory(value);
        return category is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark
            or System.Globalization.UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// A region stores only its count of active windows; gaps inside it are not recorded.
    /// </summary>
    private sealed record VoicedRegion(int ActiveWindowCount);
}
