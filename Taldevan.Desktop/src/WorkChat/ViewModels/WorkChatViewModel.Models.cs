/*
 * View models for a work chat sidebar and transcript: project sections with active and archived
 * conversation lists, chat messages carrying submission and retry state, image attachments that
 * receive bitmaps after construction, worker run summaries, and worker panel messages that can be
 * updated in place. Both message types wrap each image attachment in an attachment view and
 * dispose those views with themselves, releasing any bitmap handed to TrySetImageSource. Both
 * message types also cut an appended image summary from their text when attachments exist.
 * Generated observable properties notify their computed dependents so bindings refresh together.
 */
using System.ComponentModel;
using Taldevan.Desktop.Features.CodexAgent.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatProjectSectionView(
    CharacterChatProject project,
    IReadOnlyList<WorkChatConversationItemView> conversations,
    bool isSelected,
    bool isCollapsed,
    IReadOnlyList<WorkChatConversationItemView>? archivedConversations = null,
    bool isArchivedCollapsed = true) : ObservableObject
{
    public string Id { get; } = project.Id;

    public string DisplayName { get; } = project.DisplayName;

    public string WorkspacePath { get; } = project.WorkspacePath;

    public IReadOnlyList<WorkChatConversationItemView> Conversations { get; } = conversations;
    /// <summary>
    /// A null archived list becomes an empty array, so the count-based properties below never need
    /// a null check.
    /// </summary>
    public IReadOnlyList<WorkChatConversationItemView> ArchivedConversations { get; } = archivedConversations ?? [];

    public bool HasConversations => Conversations.Count > 0;
    public bool HasArchivedConversations => ArchivedConversations.Count > 0;
    public bool IsExpanded => !IsCollapsed;
    public bool IsArchivedExpanded => !IsArchivedCollapsed;

    /// <summary>
    /// The text is the count followed by a fixed suffix; a count of 3 yields "3件".
    /// </summary>
    public string ConversationCountText => Conversations.Count == 1 ? "1件" : $"{Conversations.Count}件";
    public string ArchivedConversationCountText => ArchivedConversations.Count == 1 ? "1件" : $"{ArchivedConversations.Count}件";

    /// <summary>
    /// Collapsed sections show a right chevron and expanded ones a down chevron.
    /// </summary>
    public Symbol CollapseSymbol => IsCollapsed ? Symbol.ChevronRight : Symbol.ChevronDown;
    public Symbol ArchivedCollapseSymbol => IsArchivedCollapsed ? Symbol.ChevronRight : Symbol.ChevronDown;

    /// <summary>
    /// The accent is shown or hidden through opacity, 1 when selected and 0 otherwise.
    /// </summary>
    public double SelectionAccentOpacity => IsSelected ? 1 : 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionAccentOpacity))]
    private bool _isSelected = isSelected;

    /// <summary>
    /// IsCollapsed is the stored state; IsExpanded and CollapseSymbol are derived from it and are
    /// notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpanded))]
    [NotifyPropertyChangedFor(nameof(CollapseSymbol))]
    private bool _isCollapsed = isCollapsed;

    /// <summary>
    /// The archived list defaults to collapsed because the constructor argument defaults to true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsArchivedExpanded))]
    [NotifyPropertyChangedFor(nameof(ArchivedCollapseSymbol))]
    private bool _isArchivedCollapsed = isArchivedCollapsed;
}

public sealed partial class WorkChatMessageView(
    CharacterChatMessage message,
    WorkChatSubmission? submission = null,
    bool isPersisted = true,
    bool isRetrying = false,
    bool isReadOnly = false,
    bool isPending = false) : ObservableObject, IDisposable
{
    public CharacterChatMessage Message { get; } = message;

    public WorkChatSubmission? Submission { get; } = submission;

    /// <summary>
    /// These flags are fixed at construction; IsRetrying is the only state of this view that
    /// changes afterwards.
    /// </summary>
    public bool IsPersisted { get; } = isPersisted;

    public bool IsReadOnly { get; } = isReadOnly;

    public bool IsPending { get; } = isPending;

    /// <summary>
    /// The image summary is hidden only when attachments exist, since the attachment views show the
    /// images themselves.
    /// </summary>
    public string Text => HasImageAttachments ? StripImageSummary(Message.Text) : Message.Text;

    /// <summary>
    /// A null attachment list becomes empty; each attachment is wrapped once here, and this message
    /// owns the wrappers and disposes them.
    /// </summary>
    public IReadOnlyList<WorkChatMessageImageAttachmentView> ImageAttachments { get; } = (message.ImageAttachments ?? [])
        .Select(attachment => new WorkChatMessageImageAttachmentView(attachment))
        .ToArray();

    public bool HasImageAttachments => ImageAttachments.Count > 0;

    public bool IsUser => Message.Role == TranscriptRole.User;
    public bool IsAssistant => Message.Role == TranscriptRole.Assistant;
    public bool IsError => Message.Role == TranscriptRole.Error;
    /// <summary>
    /// Sending covers both the Sending state and any retry in progress, whatever the failure state.
    /// </summary>
    public bool IsSending => Submission?.State == WorkChatSubmissionState.Sending || IsRetrying;
    public bool IsNotAccepted => Submission?.State == WorkChatSubmissionState.NotAccepted;
    public bool IsProcessingFailed => Submission?.State == WorkChatSubmissionState.ProcessingFailed;
    /// <summary>
    /// A failure is not reported while its retry is running.
    /// </summary>
    public bool HasSubmissionFailure => (IsNotAccepted || IsProcessingFailed) && !IsRetrying;
    public bool ShowRetrySubmission => IsNotAccepted && !IsReadOnly;
    public bool ShowRetryResponse => IsProcessingFailed && !IsReadOnly;
    /// <summary>
    /// Show and Can differ only by IsRetrying: for NotAccepted, not read-only and retrying, the
    /// retry button stays visible but disabled, so a second retry cannot start until IsRetrying
    /// resets.
    /// </summary>
    public bool CanRetrySubmission => ShowRetrySubmission && !IsRetrying && !IsReadOnly;
    public bool CanRetryResponse => ShowRetryResponse && !IsRetrying && !IsReadOnly;

    /// <summary>
    /// A null submission or any other state gives an empty string; the two failure states switch to
    /// retry-in-progress text while IsRetrying is true.
    /// </summary>
    public string SubmissionStatusText => Submission?.State switch
    {
        WorkChatSubmissionState.Sending => "送信中…",
        WorkChatSubmissionState.NotAccepted => IsRetrying ? "再送しています…" : "送信できませんでした",
        WorkChatSubmissionState.ProcessingFailed => IsRetrying ? "応答を再試行しています…" : "応答生成に失敗しました",
        _ => string.Empty
    };

    public string SubmissionErrorText => Submission?.ErrorMessage ?? string.Empty;
    /// <summary>
    /// An error message that is only whitespace counts as no error.
    /// </summary>
    public bool HasSubmissionError => !string.IsNullOrWhiteSpace(SubmissionErrorText);

    /// <summary>
    /// Every computed property that reads IsRetrying is listed here so the UI re-evaluates them
    /// when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRetrySubmission))]
    [NotifyPropertyChangedFor(nameof(CanRetryResponse))]
    [NotifyPropertyChangedFor(nameof(IsSending))]
    [NotifyPropertyChangedFor(nameof(HasSubmissionFailure))]
    [NotifyPropertyChangedFor(nameof(SubmissionStatusText))]
    private bool _isRetrying = isRetrying;

    public void Dispose()
    {
        foreach (var attachment in ImageAttachments)
            attachment.Dispose();
    }

    /// <summary>
    /// Cuts at the first blank line followed by the bracketed marker and trims trailing whitespace:
    /// "Hello \n\n[添付画像: a.png]" becomes "Hello". Text without the marker is returned unchanged.
    /// </summary>
    private static string StripImageSummary(string text)
    {
        const string marker = "\n\n[添付画像:";
        var index = text.IndexOf(marker, StringComparison.Ordinal);
        return index < 0 ? text : text[..index].TrimEnd();
    }
}

public sealed partial class WorkChatMessageImageAttachmentView : ObservableObject, IDisposable
{
    /// <summary>
    /// Once set, this flag makes TrySetImageSource refuse bitmaps and makes the Mark methods do
    /// nothing.
    /// </summary>
    private bool _disposed;

    public WorkChatMessageImageAttachmentView(AgentImageAttachment attachment)
    {
        Attachment = attachment;
        FileName = attachment.FileName;
        SizeText = FormatBytes(attachment.ByteCount);
        IsPurged = attachment.IsPurged;
        // Purged attachments keep this placeholder for good, because the Mark methods and
        // ClearImageSource skip purged items; others start with the loading text.
        PlaceholderText = IsPurged ? "アーカイブ時に削除済み" : "画像を読み込み中…";
    }

    public AgentImageAttachment Attachment { get; }
    public string FileName { get; }
    public string SizeText { get; }
    public bool IsPurged { get; }
    public bool HasImageSource => ImageSource is not null;
    public bool ShowsPlaceholder => ImageSource is null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImageSource))]
    [NotifyPropertyChangedFor(nameof(ShowsPlaceholder))]
    private Avalonia.Media.Imaging.Bitmap? _imageSource;

    [ObservableProperty]
    private string _placeholderText;

    /// <summary>
    /// Returns false after disposal, so the caller still owns the bitmap it passed; otherwise the
    /// previous bitmap is disposed before the new one replaces it.
    /// </summary>
    public bool TrySetImageSource(Avalonia.Media.Imaging.Bitmap? imageSource)
    {
        if (_disposed)
            return false;

        ImageSource?.Dispose();
        ImageSource = imageSource;
        return true;
    }

    public void MarkUnavailable()
    {
        if (!_disposed && !IsPurged)
            PlaceholderText = "画像を表示できません";
    }

    public void MarkArchiving()
    {
        if (!_disposed && !IsPurged)
            PlaceholderText = "画像削除を再試行中";
    }

    /// <summary>
    /// The property is cleared before the old bitmap is disposed, so bindings stop referencing it
    /// first; non-purged items fall back to the loading text.
    /// </summary>
    public void ClearImageSource()
    {
        var existing = ImageSource;
        ImageSource = null;
        existing?.Dispose();
        if (!IsPurged)
            PlaceholderText = "画像を読み込み中…";
    }

    /// <summary>
    /// Repeated calls return early; after the first, TrySetImageSource rejects every bitmap.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        var existing = ImageSource;
        ImageSource = null;
        existing?.Dispose();
    }

    /// <summary>
    /// A base64 data URI is tried first, then an existing local file; any exception while decoding
    /// or loading, such as invalid base64 or unreadable image data, yields null. The caller owns
    /// the returned bitmap.
    /// </summary>
    internal static Avalonia.Media.Imaging.Bitmap? CreateBitmap(AgentImageAttachment attachment)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(attachment.DataUri) &&
                TryDecodeDataUri(attachment.DataUri, out var bytes))
            {
                using var stream = new MemoryStream(bytes);
                return new Avalonia.Media.Imaging.Bitmap(stream);
            }

            return !string.IsNullOrWhiteSpace(attachment.LocalPath) && File.Exists(attachment.LocalPath)
                ? new Avalonia.Media.Imaging.Bitmap(attachment.LocalPath)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only a "data:image/" prefix whose header before the first comma contains ";base64":
    /// "data:image/png;base64,AAAA" decodes the text after the comma. Malformed base64 throws here
    /// and is caught in CreateBitmap.
    /// </summary>
    private static bool TryDecodeDataUri(string dataUri, out byte[] bytes)
    {
        bytes = [];
        if (!dataUri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            return false;

        var separator = dataUri.IndexOf(',');
        if (separator < 0)
            return false;

        var header = dataUri[..separator];
        if (!header.Contains(";base64", StringComparison.OrdinalIgnoreCase))
            return false;

        bytes = Convert.FromBase64String(dataUri[(separator + 1)..]);
        return true;
    }

    /// <summary>
    /// 512 gives "512 B", 1536 gives "1.5 KB", and 3145728 gives "3 MB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes < 1024 ? $"{bytes} B" :
        bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB" :
        $"{bytes / 1024.0 / 1024.0:0.##} MB";
}

public sealed record WorkChatWorkerRunView(
    WorkerRunRecord Run,
    string? WorkerProviderDisplayName = null)
{
    public string Title => Run.Title;
    public string Status => Run.Status;
    /// <summary>
    /// Combines the local update time, an optional provider segment, and the turn id, falling back
    /// to the thread id and then to fixed text. A blank WorkerProvider omits the provider segment;
    /// otherwise the trimmed display name is preferred over the normalized id.
    /// </summary>
    public string Detail
    {
        get
        {
            var workerProviderId = ResolveWorkerProviderId(Run);
            var provider = workerProviderId is null
                ? string.Empty
                : " / " + (string.IsNullOrWhiteSpace(WorkerProviderDisplayName)
                    ? workerProviderId
                    : WorkerProviderDisplayName.Trim());
            return $"{Run.UpdatedAt.ToLocalTime():MM/dd HH:mm}{provider} / {Run.WorkerTurnId ?? Run.WorkerThreadId ?? "未確定"}";
        }
    }

    /// <summary>
    /// Blank providers give null so Detail can drop its segment; other values pass through
    /// WorkerAgentProviderIds.Normalize.
    /// </summary>
    internal static string? ResolveWorkerProviderId(WorkerRunRecord run) =>
        !string.IsNullOrWhiteSpace(run.WorkerProvider)
            ? WorkerAgentProviderIds.Normalize(run.WorkerProvider)
            : null;
}

public sealed class WorkChatWorkerMessageView : ObservableObject, IDisposable
{
    /// <summary>
    /// Backing fields are written by hand so UpdateLiveMessage can change this message in place
    /// with change notifications.
    /// </summary>
    private string _role;

    private string _text;

    private DateTimeOffset _createdAt;

    private WorkerPanelMessageKind _kind;

    private bool _isPending;

    public WorkChatWorkerMessageView(
        string role,
        string text,
        DateTimeOffset createdAt,
        WorkerPanelMessageKind kind,
        IReadOnlyList<AgentImageAttachment>? imageAttachments = null,
        string workspaceRoot = "",
        bool isPending = false)
    {
        _role = role;
        // The summary is stripped only when at least one attachment is given; text passed to
        // UpdateLiveMessage is stored as given.
        _text = imageAttachments is { Count: > 0 } ? StripImageSummary(text) : text;
        _createdAt = createdAt;
        _kind = kind;
        _isPending = isPending;
        WorkspaceRoot = workspaceRoot;
        // Attachments are fixed at construction, and live updates do not change them.
        ImageAttachments = (imageAttachments ?? []).Select(attachment => new WorkChatMessageImageAttachmentView(attachment)).ToArray();
    }

    public string Role
    {
        get => _role;
        private set => SetProperty(ref _role, value);
    }

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    public DateTimeOffset CreatedAt
    {
        get => _createdAt;
        private set
        {
            // Detail is formatted from CreatedAt, so it is notified only when the time actually
            // changes.
            if (SetProperty(ref _createdAt, value))
                OnPropertyChanged(nameof(Detail));
        }
    }

    public WorkerPanelMessageKind Kind
    {
        get => _kind;
        private set
        {
            // An unchanged kind returns early; otherwise all four kind flags are notified.
            if (!SetProperty(ref _kind, value))
                return;

            OnPropertyChanged(nameof(IsUser));
            OnPropertyChanged(nameof(IsWorker));
            OnPropertyChanged(nameof(IsProgress));
            OnPropertyChanged(nameof(IsError));
        }
    }

    public bool IsPending
    {
        get => _isPending;
        private set => SetProperty(ref _isPending, value);
    }

    public IReadOnlyList<WorkChatMessageImageAttachmentView> ImageAttachments { get; }
    public string WorkspaceRoot { get; }
    public bool HasImageAttachments => ImageAttachments.Count > 0;
    /// <summary>
    /// The invariant culture keeps the month/day hour:minute format the same across locales.
    /// </summary>
    public string Detail => CreatedAt.ToLocalTime().ToString("MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public bool IsUser => Kind == WorkerPanelMessageKind.User;
    public bool IsWorker => Kind == WorkerPanelMessageKind.Worker;
    public bool IsProgress => Kind == WorkerPanelMessageKind.Progress;
    public bool IsError => Kind == WorkerPanelMessageKind.Error;

    /// <summary>
    /// Updates a streaming message in place; each setter raises PropertyChanged only if its value
    /// differs.
    /// </summary>
    internal void UpdateLiveMessage(
        string role,
        string text,
        DateTimeOffset createdAt,
        WorkerPanelMessageKind kind,
        bool isPending)
    {
        Role = role;
        Text = text;
        CreatedAt = createdAt;
        Kind = kind;
        IsPending = isPending;
    }

    public void Dispose()
    {
        foreach (var attachment in ImageAttachments)
            attachment.Dispose();
    }

    /// <summary>
    /// Applies the same marker cut as the chat message view: text before the first blank line plus
    /// bracketed marker, trimmed at the end.
    /// </summary>
    private static string StripImageSummary(string text)
    {
        const string marker = "\n\n[添付画像:";
        var index = text.IndexOf(marker, StringComparison.Ordinal);
        return index < 0 ? text : text[..index].TrimEnd();
    }
}
