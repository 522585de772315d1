/*
 * Builds the display cards for a voice list from three sources: saved voicepackets, generation
 * jobs and local recording sessions. Each source has a static From* factory, and all three go
 * through one private constructor. Only the status text can change after construction, and
 * changing it raises change notifications for the status properties derived from it. Kind decides
 * which derived flags hold. For failed jobs, error details are merged into the shown status line.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCardView : ObservableObject
{
    /// <summary>
    /// Only FromJob passes the job and error arguments, so voicepacket and session cards keep the
    /// null and false defaults for them.
    /// </summary>
    private VoicepacketCardView(
        Guid id,
        Guid? userId,
        string name,
        string scope,
        string ttsKind,
        string statusText,
        VoicepacketCardKind kind,
        bool canPreview,
        DateTimeOffset sortTimestamp,
        bool isOfficial = false,
        bool canDelete = false,
        string? jobStatus = null,
        string? errorSummary = null,
        string? errorCode = null,
        string? errorMessage = null,
        bool retryable = false,
        DateTimeOffset? retryAfter = null,
        string? failureStage = null,
        Guid? retryOfJobId = null)
    {
        Id = id;
        UserId = userId;
        Name = name;
        Scope = scope;
        TtsKind = ttsKind;
        // Sets the StatusText property the toolkit generates from _statusText; no handler can be
        // attached to PropertyChanged yet.
        StatusText = statusText;
        Kind = kind;
        CanPreview = canPreview;
        SortTimestamp = sortTimestamp;
        IsOfficial = isOfficial;
        CanDelete = canDelete;
        JobStatus = jobStatus;
        ErrorSummary = errorSummary;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        Retryable = retryable;
        RetryAfter = retryAfter;
        FailureStage = failureStage;
        RetryOfJobId = retryOfJobId;
    }

    public Guid Id { get; }

    public Guid? UserId { get; }

    public string Name { get; }

    public string Scope { get; }

    public string TtsKind { get; }

    public VoicepacketCardKind Kind { get; }

    public string? JobStatus { get; }

    public string? ErrorSummary { get; }

    public string? ErrorCode { get; }

    public string? ErrorMessage { get; }

    public bool Retryable { get; }

    public DateTimeOffset? RetryAfter { get; }

    public string? FailureStage { get; }

    public Guid? RetryOfJobId { get; }

    public bool IsOfficial { get; }

    public bool CanDelete { get; }

    public bool CanPreview { get; }

    public string PreviewActionDescription => $"{Name}のサンプル音声を再生";

    public string DeleteActionDescription => IsRecordingSessionCard
        ? "収録途中のボイスを削除"
        : "ボイスを削除";

    public DateTimeOffset SortTimestamp { get; }

    public bool IsVoiceCard => Kind == VoicepacketCardKind.Voicepacket;

    public bool IsJobCard => Kind == VoicepacketCardKind.Job;

    public bool IsRecordingSessionCard => Kind == VoicepacketCardKind.RecordingSession;

    /// <summary>
    /// A null JobStatus cannot reach IsFailed here, because non-job cards stop at IsJobCard.
    /// </summary>
    public bool IsFailedJob =>
        IsJobCard && DesktopVoicepacketJobStatuses.IsFailed(JobStatus);

    /// <summary>
    /// True for any job card that is not failed, so a completed job, which FormatJobStatus labels
    /// 作成完了, also counts.
    /// </summary>
    public bool IsActiveJob => IsJobCard && !IsFailedJob;

    /// <summary>
    /// The clock is checked at each read and no change is notified. A failed retryable job whose
    /// RetryAfter is five minutes ahead reports true only when read after that time, while a null
    /// RetryAfter allows a retry at once.
    /// </summary>
    public bool CanRetry => IsFailedJob && Retryable &&
        (RetryAfter is null || RetryAfter <= DateTimeOffset.UtcNow);

    public string TtsKindBadge => FormatTtsKindBadge(TtsKind);

    /// <summary>
    /// The error text is added only while StatusText is still the exact failure label from
    /// FormatJobStatus. ErrorMessage comes first, then ErrorSummary, then a generic hint. For
    /// example, a blank message with summary "X" gives "作成失敗: X".
    /// </summary>
    public string DisplayStatusText =>
        IsFailedJob && string.Equals(StatusText, "作成失敗", StringComparison.Ordinal)
            ? "作成失敗: " + (string.IsNullOrWhiteSpace(ErrorMessage)
                ? !string.IsNullOrWhiteSpace(ErrorSummary)
                    ? ErrorSummary
                    : "原因を確認できませんでした。時間をおいてもう一度お試しください。"
                : ErrorMessage)
            : StatusText;

    public bool HasDisplayStatusText => !string.IsNullOrWhiteSpace(DisplayStatusText);

    /// <summary>
    /// Voicepacket cards start with an empty status, so this stays false for them until StatusText
    /// is set.
    /// </summary>
    public bool ShowsTransientStatus =>
        HasDisplayStatusText && !IsFailedJob && !IsRecordingSessionCard;

    public bool ShowsStandardCardFooter => !IsFailedJob && !IsRecordingSessionCard;

    /// <summary>
    /// This is the only mutable state. ShowsStandardCardFooter does not read it, so it raises no
    /// notification for that property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayStatusText))]
    [NotifyPropertyChangedFor(nameof(HasDisplayStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowsTransientStatus))]
    private string _statusText;

    /// <summary>
    /// A public voice of another user is official and cannot be deleted. A non-default voice is
    /// deletable only when its UserId equals currentUserId, so a null user makes CanDelete false.
    /// Preview follows HasSampleAudio, and cards sort by UpdatedAt.
    /// </summary>
    public static VoicepacketCardView FromVoicepacket(
        Taldevan.Desktop.Features.Voice.Models.DesktopVoicepacket voicepacket,
        Guid? currentUserId = null)
    {
        var isDefault = VoicepacketCatalogClassifier.IsDefaultVoicepacket(
            voicepacket,
            currentUserId);

        return new VoicepacketCardView(
            voicepacket.Id,
            voicepacket.UserId,
            voicepacket.Name,
            voicepacket.Scope,
            voicepacket.TtsKind,
            string.Empty,
            VoicepacketCardKind.Voicepacket,
            voicepacket.HasSampleAudio,
            voicepacket.UpdatedAt,
            isDefault,
            !isDefault && currentUserId is Guid currentUser && voicepacket.UserId == currentUser);
    }

    /// <summary>
    /// The raw status is kept in JobStatus for the failure checks, while StatusText holds its
    /// label. Preview and delete stay off, and cards sort by CreatedAt.
    /// </summary>
    public static VoicepacketCardView FromJob(Taldevan.Desktop.Features.Voice.Models.DesktopVoicepacketJob job)
    {
        return new VoicepacketCardView(
            job.Id,
            job.UserId,
            job.Name,
            job.Scope,
            job.TtsKind,
            FormatJobStatus(job.Status),
            VoicepacketCardKind.Job,
            false,
            job.CreatedAt,
            isOfficial: false,
            jobStatus: job.Status,
            errorSummary: job.ErrorSummary,
            errorCode: job.ErrorCode,
            errorMessage: job.ErrorMessage,
            retryable: job.Retryable,
            retryAfter: job.RetryAfter,
            failureStage: job.FailureStage,
            retryOfJobId: job.RetryOfJobId);
    }

    /// <summary>
    /// Session cards have no owner and use a fixed LOCAL scope. They show the progress label as
    /// status and are always deletable.
    /// </summary>
    public static VoicepacketCardView FromRecordingSession(VoiceRecordingSessionSummary session)
    {
        return new VoicepacketCardView(
            session.SessionId,
            null,
            session.DisplayName,
            "LOCAL",
            session.TtsKind,
            session.ProgressLabel,
            VoicepacketCardKind.RecordingSession,
            false,
            session.UpdatedAt,
            canDelete: true);
    }

    /// <summary>
    /// The livetoon check runs first. Every other kind is shown lowercased with the invariant
    /// culture.
    /// </summary>
    private static string FormatTtsKindBadge(string ttsKind)
    {
        if (DesktopVoiceTtsKinds.IsLivetoon(ttsKind))
        {
            return "🌻 himawari (livetoon)";
        }

        return string.Equals(ttsKind, "mio", StringComparison.OrdinalIgnoreCase)
            ? "mio"
            : ttsKind.ToLowerInvariant();
    }

    /// <summary>
    /// Matching ignores case. Any status that is not queued, processing or failed, including an
    /// unknown one, is shown as complete.
    /// </summary>
    private static string FormatJobStatus(string status)
    {
        if (string.Equals(status, "QUEUED", StringComparison.OrdinalIgnoreCase))
        {
            return "作成待ち";
        }

        if (string.Equals(status, "PROCESSING", StringComparison.OrdinalIgnoreCase))
        {
            return "作成中";
        }

        if (DesktopVoicepacketJobStatuses.IsFailed(status))
        {
            return "作成失敗";
        }

        return "作成完了";
    }
}
