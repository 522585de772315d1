/*
 * An immutable record that groups three integer counts returned together as one result.
 */
namespace Taldevan.Desktop.Features.Voice.Services;

internal sealed record VoiceRecordingRecoveryResult(
    int RestoredCount,
    int PreservedCommittedCount,
    int RecoveredMissingMainCount);
