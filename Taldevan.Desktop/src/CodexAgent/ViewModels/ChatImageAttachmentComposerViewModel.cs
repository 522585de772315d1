/*
 * Manages a chat composer's image attachments: it admits PNG/JPEG files, clipboard bitmaps and
 * encoded PNG bytes under a five-image cap and a 10 MB total payload cap, and keeps the view
 * collection, previews and status text in step. File adds read bytes off the UI thread and add
 * each image through the dispatcher. Every new operation, capability change, removal or disposal
 * bumps a shared generation counter, so an older in-flight add sees the mismatch and stops.
 * Derived classes can detach attachments, capture the generation, and restore them only if nothing
 * has changed since.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Shared.BackendDesktop.Llm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.CodexAgent.ViewModels;

public abstract partial class ChatImageAttachmentComposerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The smaller of the payload sizes reported for a zero-byte PNG and a zero-byte JPEG. It is
    /// the least space any further image could take, which HasCapacityForAnotherChatImage relies
    /// on.
    /// </summary>
    private static readonly long MinimumChatImagePayloadBytes = Math.Min(
        LlmImageInputPolicy.GetCanonicalDataUriUtf8ByteCount(LlmImageInputPolicy.PngMediaType, 0),
        LlmImageInputPolicy.GetCanonicalDataUriUtf8ByteCount(LlmImageInputPolicy.JpegMediaType, 0));

    private const string DefaultAttachmentStatus = "現在のモデルでは画像添付できません。";
    private const int MaximumChatImageCount = 5;
    /// <summary>
    /// 10485760 is 10 × 1024 × 1024, which FormatChatImageBytes shows as "10 MB".
    /// </summary>
    private const long MaximumChatImagePayloadTotalBytes = 10485760L;
    private readonly IUiDispatcher _imageAttachmentDispatcher;
    private readonly CancellationToken _imageAttachmentShutdownToken;
    private readonly Func<string, Bitmap> _chatImagePreviewLoader;
    /// <summary>
    /// Raised with Interlocked.Increment and read with Volatile.Read, because the file-add loop
    /// checks it from thread-pool continuations after ConfigureAwait(false).
    /// </summary>
    private int _chatImageAttachmentOperationGeneration;
    /// <summary>
    /// Host-controlled gate, separate from CanAttachChatImages (model capability). Both must be
    /// true for any add.
    /// </summary>
    private bool _isImageAttachmentOperationAvailable = true;
    private string _imageAttachmentOperationUnavailableReason = string.Empty;

    public ObservableCollection<ChatImageAttachmentView> ChatImageAttachments { get; } = new();

    [ObservableProperty]
    private bool _canAttachChatImages;

    [ObservableProperty]
    private string _chatImageAttachmentStatus = "現在のモデルでは画像添付できません。";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChatImageAttachmentFeedback))]
    private string _chatImageAttachmentFeedbackText = string.Empty;

    protected ChatImageAttachmentComposerViewModel(
        IUiDispatcher dispatcher,
        CancellationToken shutdownToken,
        Func<string, Bitmap>? chatImagePreviewLoader = null)
    {
        _imageAttachmentDispatcher = dispatcher;
        _imageAttachmentShutdownToken = shutdownToken;
        // The default loader builds the preview Bitmap straight from the file path. File adds call
        // it inside the UI dispatch.
        _chatImagePreviewLoader = chatImagePreviewLoader ?? (path => new Bitmap(path));
        // Count-dependent properties are notified from this handler, so every Add, Insert or
        // Remove on the collection refreshes them.
        ChatImageAttachments.CollectionChanged += OnChatImageAttachmentsChanged;
    }

    protected bool IsDisposed { get; private set; }

    public bool HasChatImageAttachments => ChatImageAttachments.Count > 0;

    /// <summary>
    /// Recomputed on every read by summing each attachment's payload size. It is not cached.
    /// </summary>
    public long ChatImageAttachmentPayloadBytes => ChatImageAttachments.Sum(
        attachment => GetChatImageAttachmentPayloadByteCount(attachment.Attachment));

    public string ChatImageAttachmentSummaryText => CanAttachChatImages
        ? $"画像 {ChatImageAttachments.Count}/{MaximumChatImageCount}枚・送信容量 {FormatChatImagePayloadUsage(ChatImageAttachmentPayloadBytes)}（PNG/JPEG）"
        : ResolveChatImageAttachmentUnavailableReason();

    public string ChatImageAttachmentRouteText => CanAttachChatImages ? ChatImageAttachmentStatus : string.Empty;

    /// <summary>
    /// Requires room under both caps; HasCapacityForAnotherChatImage rejects a total too close to
    /// 10 MB for even an empty image.
    /// </summary>
    public bool CanAddChatImageAttachments =>
        _isImageAttachmentOperationAvailable &&
        CanAttachChatImages &&
        ChatImageAttachments.Count < MaximumChatImageCount &&
        HasCapacityForAnotherChatImage;

    /// <summary>
    /// Example: with M as the minimum payload, adding stays enabled while the total is at most
    /// 10485760 − M bytes.
    /// </summary>
    private bool HasCapacityForAnotherChatImage =>
        ChatImageAttachmentPayloadBytes <=
        MaximumChatImagePayloadTotalBytes - MinimumChatImagePayloadBytes;

    public string ChatImageAttachmentButtonToolTip
    {
        get
        {
            // Checks run from the host gate down to the payload caps, so the first blocking reason
            // wins. A full 10 MB gets its own message before the weaker remaining-space message.
            if (!_isImageAttachmentOperationAvailable)
            {
                return ResolveChatImageAttachmentOperationUnavailableReason();
            }

            if (!CanAttachChatImages)
            {
                return ResolveChatImageAttachmentUnavailableReason();
            }

            if (ChatImageAttachments.Count >= MaximumChatImageCount)
            {
                return $"最大{MaximumChatImageCount}枚に達したため、画像を追加できません。";
            }

            if (ChatImageAttachmentPayloadBytes >= MaximumChatImagePayloadTotalBytes)
            {
                return $"送信容量が{FormatChatImageBytes(MaximumChatImagePayloadTotalBytes)}に達したため、画像を追加できません。";
            }

            if (!HasCapacityForAnotherChatImage)
            {
                return "残りの送信容量が画像1件分未満のため、画像を追加できません。";
            }

            return $"画像を追加（PNG/JPEG、最大{MaximumChatImageCount}枚、送信容量合計{FormatChatImageBytes(MaximumChatImagePayloadTotalBytes)}）";
        }
    }

    public bool HasChatImageAttachmentFeedback => !string.IsNullOrWhiteSpace(ChatImageAttachmentFeedbackText);

    public void ApplyChatImageAttachmentCapability(bool canAttachImages, string? status)
    {
        // A blank or null status falls back to the default text. The status is set before the
        // capability, so the capability change handler's notifications already see the new status.
        ChatImageAttachmentStatus = string.IsNullOrWhiteSpace(status) ? DefaultAttachmentStatus : status;
        CanAttachChatImages = canAttachImages;
    }

    protected void SetChatImageAttachmentOperationAvailability(
        bool available,
        string? unavailableReason = null)
    {
        // The reason is kept only while unavailable and is trimmed. Available always stores an
        // empty reason.
        var normalizedUnavailableReason = available ? string.Empty : unavailableReason?.Trim() ?? string.Empty;
        // Repeating the same state is a no-op, so callers can reapply it without cancelling
        // in-flight adds or clearing attachments.
        if (_isImageAttachmentOperationAvailable == available &&
            string.Equals(
                _imageAttachmentOperationUnavailableReason,
                normalizedUnavailableReason,
                StringComparison.Ordinal))
        {
            return;
        }

        _isImageAttachmentOperationAvailable = available;
        _imageAttachmentOperationUnavailableReason = normalizedUnavailableReason;
        InvalidateChatImageAttachmentOperation();

        if (!available)
        {
            // Turning the gate off discards current attachments and disposes their previews.
            ClearChatImageAttachments();
        }

        NotifyChatImageAttachmentStateChanged();
    }

    public async Task AddChatImageAttachmentFromFileAsync(string path)
    {
        await AddChatImageAttachmentsFromFilesAsync([path]).ConfigureAwait(false);
    }

    public async Task AddChatImageAttachmentsFromFilesAsync(IReadOnlyList<string> paths)
    {
        // The generation is taken before the early returns, so even an empty or rejected call
        // cancels any older add and clears feedback.
        var attachmentOperationGeneration = BeginChatImageAttachmentOperation();
        if (paths.Count == 0 || IsDisposed)
        {
            return;
        }

        if (!_isImageAttachmentOperationAvailable || !CanAttachChatImages)
        {
            ChatImageAttachmentFeedbackText = ResolveChatImageAttachmentOperationUnavailableReason();
            return;
        }

        // Local projections of count and payload let later paths in the same batch be rejected
        // without touching the collection between awaits.
        var projectedCount = ChatImageAttachments.Count;
        var projectedPayloadBytes = ChatImageAttachmentPayloadBytes;
        var addedCount = 0;
        var unsupportedFormatCount = 0;
        var countLimitCount = 0;
        var payloadLimitCount = 0;
        var readFailureCount = 0;
        foreach (var path in paths)
        {
            // A newer operation or disposal ends the loop silently. The batch then leaves no
            // feedback.
            if (IsDisposed || attachmentOperationGeneration != Volatile.Read(ref _chatImageAttachmentOperationGeneration))
            {
                return;
            }

            var mediaType = ResolveImageMediaType(path);
            if (mediaType is null)
            {
                unsupportedFormatCount++;
                continue;
            }

            if (projectedCount >= MaximumChatImageCount)
            {
                countLimitCount++;
                continue;
            }

            try
            {
                // First payload check uses the file length on disk, so oversized files are skipped
                // before their bytes are read.
                var candidateFileInfo = new FileInfo(path);
                var candidatePayloadBytes =
                    LlmImageInputPolicy.GetCanonicalDataUriUtf8ByteCount(mediaType, candidateFileInfo.Length);
                if (projectedPayloadBytes + candidatePayloadBytes >
                    MaximumChatImagePayloadTotalBytes)
                {
                    payloadLimitCount++;
                    continue;
                }

                var bytes = await File.ReadAllBytesAsync(path, _imageAttachmentShutdownToken)
                    .ConfigureAwait(false);
                // Recomputed from the bytes actually read, since the file can change between the
                // length query and the read.
                candidatePayloadBytes =
                    LlmImageInputPolicy.GetCanonicalDataUriUtf8ByteCount(mediaType, bytes.LongLength);
                if (projectedPayloadBytes + candidatePayloadBytes >
                    MaximumChatImagePayloadTotalBytes)
                {
                    payloadLimitCount++;
                    continue;
                }

                // Stays SessionUnavailable if the dispatched callback bails out on disposal or a
                // stale generation, which ends the whole batch at the switch below.
                var addResult = ChatImageAttachmentAddResult.SessionUnavailable;
                await _imageAttachmentDispatcher.DispatchAsync(() =>
                {
                    if (IsDisposed ||
                        attachmentOperationGeneration != Volatile.Read(ref _chatImageAttachmentOperationGeneration))
                    {
                        return;
                    }

                    // TryAddChatImageAttachment re-checks count and payload against the real
                    // collection on the UI thread, since it may have changed while this loop
                    // awaited.
                    addResult = TryAddChatImageAttachment(
                        bytes,
                        Path.GetFileName(path),
                        mediaType,
                        path,
                        () => _chatImagePreviewLoader(path));
                }).ConfigureAwait(false);
                switch (addResult)
                {
                    case ChatImageAttachmentAddResult.Added:
                        projectedCount++;
                        projectedPayloadBytes += candidatePayloadBytes;
                        addedCount++;
                        break;
                    case ChatImageAttachmentAddResult.CountLimit:
                        countLimitCount++;
                        break;
                    case ChatImageAttachmentAddResult.PayloadLimit:
                        payloadLimitCount++;
                        break;
                    case ChatImageAttachmentAddResult.SessionUnavailable:
                        return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                readFailureCount++;
                continue;
            }
        }

        // A batch in which nothing was rejected gets no message at all.
        if (unsupportedFormatCount == 0 &&
            countLimitCount == 0 &&
            payloadLimitCount == 0 &&
            readFailureCount == 0)
        {
            return;
        }

        var feedback = BuildChatImageAttachmentAddFeedback(
            paths.Count,
            addedCount,
            unsupportedFormatCount,
            countLimitCount,
            payloadLimitCount,
            readFailureCount);
        // Feedback is posted through the dispatcher and only if this batch is still the latest
        // operation.
        await _imageAttachmentDispatcher.DispatchAsync(() =>
        {
            if (!IsDisposed &&
                attachmentOperationGeneration ==
                Volatile.Read(ref _chatImageAttachmentOperationGeneration))
            {
                ChatImageAttachmentFeedbackText = feedback;
            }
        }).ConfigureAwait(false);
    }

    public Task AddChatImageAttachmentFromBitmapAsync(Bitmap bitmap, string fileName)
    {
        // On every path the bitmap is either disposed here or passed on as the attachment's
        // preview, so the caller must not use it afterwards.
        BeginChatImageAttachmentOperation();
        if (!_isImageAttachmentOperationAvailable || !CanAttachChatImages)
        {
            ChatImageAttachmentFeedbackText = ResolveChatImageAttachmentOperationUnavailableReason();
            bitmap.Dispose();
            return Task.CompletedTask;
        }

        try
        {
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            // The bitmap is re-encoded with Save into the memory stream, and the result goes to
            // the PNG path with the same bitmap as preview. That call starts another generation of
            // its own.
            return AddChatImageAttachmentFromEncodedPngAsync(stream.ToArray(), fileName, bitmap);
        }
        catch (Exception exception)
        {
            bitmap.Dispose();
            ChatImageAttachmentFeedbackText = $"クリップボード画像の添付に失敗しました: {exception.Message}";
            return Task.CompletedTask;
        }
    }

    internal Task AddChatImageAttachmentFromEncodedPngAsync(
        byte[] encodedPngBytes,
        string fileName,
        Bitmap? bitmapPreview = null)
    {
        // Runs synchronously on the calling thread and returns a completed task; the preview is
        // disposed on every path that does not add it.
        BeginChatImageAttachmentOperation();
        try
        {
            if (!_isImageAttachmentOperationAvailable || !CanAttachChatImages)
            {
                ChatImageAttachmentFeedbackText = ResolveChatImageAttachmentOperationUnavailableReason();
                bitmapPreview?.Dispose();
                return Task.CompletedTask;
            }

            var addResult = TryAddChatImageAttachment(
                encodedPngBytes,
                fileName,
                LlmImageInputPolicy.PngMediaType,
                localPath: null,
                createPreview: () => bitmapPreview);
            if (addResult == ChatImageAttachmentAddResult.Added)
            {
                return Task.CompletedTask;
            }

            ChatImageAttachmentFeedbackText = ResolveChatImageAttachmentAddFailure(addResult);
            bitmapPreview?.Dispose();
        }
        catch (Exception exception)
        {
            bitmapPreview?.Dispose();
            ChatImageAttachmentFeedbackText = $"クリップボード画像の添付に失敗しました: {exception.Message}";
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RemoveChatImageAttachment(ChatImageAttachmentView? attachment)
    {
        if (attachment is null)
        {
            return;
        }

        // Removing an attachment by hand cancels any in-flight add as well.
        InvalidateChatImageAttachmentOperation();
        RemoveChatImageAttachments([attachment]);
    }

    internal bool CanAddChatImageAttachment() => CanAddChatImageAttachments;

    /// <summary>
    /// Checks the candidate alone against the cap first, so the subtraction that follows can never
    /// go negative. Example: current 9 MB and a 2 MB candidate gives 9 MB &gt; 8 MB, so false.
    /// </summary>
    internal bool CanFitChatImageAttachmentPayload(string mediaType, long rawByteCount)
    {
        var candidatePayloadBytes = LlmImageInputPolicy.GetCanonicalDataUriUtf8ByteCount(
            mediaType, rawByteCount);
        return candidatePayloadBytes <= MaximumChatImagePayloadTotalBytes &&
               ChatImageAttachmentPayloadBytes <=
               MaximumChatImagePayloadTotalBytes - candidatePayloadBytes;
    }

    protected void ResetChatImageAttachmentComposer()
    {
        // SetChatImageAttachmentOperationAvailability(true) may be a no-op here. Setting
        // CanAttachChatImages to false then fires its change handler only if it was true.
        InvalidateChatImageAttachmentOperation();
        ClearChatImageAttachments();
        SetChatImageAttachmentOperationAvailability(available: true);
        CanAttachChatImages = false;
        ChatImageAttachmentStatus = DefaultAttachmentStatus;
        ChatImageAttachmentFeedbackText = string.Empty;
    }

    protected void InvalidateChatImageAttachmentOperation() => BeginChatImageAttachmentOperation();

    /// <summary>
    /// Pair with TryRestoreChatImageAttachments: capture before detaching, then restore only if no
    /// operation started in between.
    /// </summary>
    protected int CaptureChatImageAttachmentOperationGeneration() =>
        Volatile.Read(ref _chatImageAttachmentOperationGeneration);

    /// <summary>
    /// Takes totals from the caller, so it can check a set about to be sent rather than the live
    /// collection. It sets feedback and returns false on the first limit exceeded.
    /// </summary>
    protected bool ValidateChatImageAttachmentLimits(int count, long totalBytes)
    {
        if (count > MaximumChatImageCount)
        {
            ChatImageAttachmentFeedbackText =
                $"画像添付は1回の送信につき最大{MaximumChatImageCount}枚までです。";
            return false;
        }

        if (totalBytes > MaximumChatImagePayloadTotalBytes)
        {
            ChatImageAttachmentFeedbackText =
                $"画像添付の送信容量は合計{FormatChatImageBytes(MaximumChatImagePayloadTotalBytes)}までです。";
            return false;
        }

        return true;
    }

    protected void ClearChatImageAttachments()
    {
        InvalidateChatImageAttachmentOperation();
        // The collection itself is passed in; DetachChatImageAttachments snapshots it before
        // removing.
        RemoveChatImageAttachments(ChatImageAttachments);
    }

    protected ChatImageAttachmentView[] DetachChatImageAttachments(
        IReadOnlyCollection<ChatImageAttachmentView> attachments)
    {
        var removedAttachments = new List<ChatImageAttachmentView>(attachments.Count);
        // ToArray gives a snapshot, because the argument may be ChatImageAttachments itself and
        // removing while enumerating it would throw.
        foreach (var attachment in attachments.ToArray())
        {
            // Only items actually removed are returned, so the caller disposes nothing the
            // collection did not own.
            if (ChatImageAttachments.Remove(attachment))
            {
                removedAttachments.Add(attachment);
            }
        }

        return removedAttachments.ToArray();
    }

    protected bool TryRestoreChatImageAttachments(
        IReadOnlyList<ChatImageAttachmentView> attachments,
        int expectedOperationGeneration)
    {
        // Restore is refused if the generation moved, the collection already holds items, or
        // attachments are disabled. An empty list needs only a matching generation and an empty
        // collection.
        if (IsDisposed ||
            expectedOperationGeneration !=
            Volatile.Read(ref _chatImageAttachmentOperationGeneration) ||
            ChatImageAttachments.Count > 0 ||
            (attachments.Count > 0 && (!CanAttachChatImages || !_isImageAttachmentOperationAvailable)))
        {
            return false;
        }

        for (var index = 0; index < attachments.Count; index++)
        {
            ChatImageAttachments.Insert(index, attachments[index]);
        }

        return true;
    }

    protected static long GetChatImageAttachmentPayloadByteCount(AgentImageAttachment attachment)
    {
        var dataUri = attachment.DataUri;
        // Uses the stored data URI's size when present. Otherwise it estimates from media type and
        // raw byte count.
        return string.IsNullOrWhiteSpace(dataUri)
            ? LlmImageInputPolicy.GetCanonicalDataUriUtf8ByteCount(attachment.MediaType, attachment.ByteCount)
            : LlmImageInputPolicy.GetDataUriUtf8ByteCount(dataUri);
    }

    protected static void DisposeChatImageAttachments(
        IEnumerable<ChatImageAttachmentView> attachments)
    {
        foreach (var attachment in attachments)
        {
            attachment.Dispose();
        }
    }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        // The flag is set before DisposeCore, so dispatched add callbacks that run later see
        // disposal and do nothing.
        IsDisposed = true;
        DisposeCore();
    }

    protected virtual void DisposeCore()
    {
        InvalidateChatImageAttachmentOperation();
        // The handler is removed before clearing, so the final removals raise no property
        // notifications.
        ChatImageAttachments.CollectionChanged -= OnChatImageAttachmentsChanged;
        ClearChatImageAttachments();
    }

    /// <summary>
    /// Hook run after CanAttachChatImages changes value. Any change cancels in-flight adds, and
    /// losing capability discards the attachments.
    /// </summary>
    partial void OnCanAttachChatImagesChanged(bool value)
    {
        InvalidateChatImageAttachmentOperation();
        if (!value)
        {
            ClearChatImageAttachments();
        }

        NotifyChatImageAttachmentStateChanged();
        OnPropertyChanged(nameof(ChatImageAttachmentRouteText));
    }

    partial void OnChatImageAttachmentStatusChanged(string value)
    {
        // A status change also cancels in-flight adds.
        InvalidateChatImageAttachmentOperation();
        OnPropertyChanged(nameof(ChatImageAttachmentSummaryText));
        OnPropertyChanged(nameof(ChatImageAttachmentRouteText));
        OnPropertyChanged(nameof(ChatImageAttachmentButtonToolTip));
    }

    private ChatImageAttachmentAddResult TryAddChatImageAttachment(
        byte[] bytes,
        string fileName,
        string mediaType,
        string? localPath,
        Func<Bitmap?>? createPreview)
    {
        // Callers on both add paths go through here, and it is the final check before the
        // collection is changed.
        if (!_isImageAttachmentOperationAvailable || !CanAttachChatImages || IsDisposed)
        {
            return ChatImageAttachmentAddResult.SessionUnavailable;
        }

        if (ChatImageAttachments.Count >= MaximumChatImageCount)
        {
            return ChatImageAttachmentAddResult.CountLimit;
        }

        if (!CanFitChatImageAttachmentPayload(mediaType, bytes.Length))
        {
            return ChatImageAttachmentAddResult.PayloadLimit;
        }

        // The data URI is the canonical prefix for the media type plus the Base64 of the raw
        // bytes.
        var dataUri = LlmImageInputPolicy.GetCanonicalDataUriPrefix(mediaType) + Convert.ToBase64String(bytes);
        Bitmap? preview = null;
        try
        {
            // Preview creation may throw, for example on a file the Bitmap cannot decode. The
            // exception leaves this method after finally runs.
            preview = createPreview?.Invoke();
            var attachment = new AgentImageAttachment(
                $"image_{Guid.NewGuid():N}",
                string.IsNullOrWhiteSpace(fileName) ? "image" : fileName,
                mediaType,
                dataUri,
                bytes.Length,
                LocalPath: localPath);
            ChatImageAttachments.Add(new ChatImageAttachmentView(attachment, preview));
            // Ownership passes to the view here. Clearing the local keeps finally from disposing a
            // preview that is in use.
            preview = null;
            return ChatImageAttachmentAddResult.Added;
        }
        finally
        {
            preview?.Dispose();
        }
    }

    private void RemoveChatImageAttachments(IReadOnlyCollection<ChatImageAttachmentView> attachments)
    {
        DisposeChatImageAttachments(DetachChatImageAttachments(attachments));
    }

    private void OnChatImageAttachmentsChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        NotifyChatImageAttachmentStateChanged();
    }

    private int BeginChatImageAttachmentOperation()
    {
        // Each call yields a new value, and any operation holding an older one treats itself as
        // superseded.
        var attachmentOperationGeneration = Interlocked.Increment(
            ref _chatImageAttachmentOperationGeneration);
        // Starting any operation wipes the previous feedback message.
        ChatImageAttachmentFeedbackText = string.Empty;
        return attachmentOperationGeneration;
    }

    private void NotifyChatImageAttachmentStateChanged()
    {
        OnPropertyChanged(nameof(HasChatImageAttachments));
        OnPropertyChanged(nameof(ChatImageAttachmentPayloadBytes));
        OnPropertyChanged(nameof(ChatImageAttachmentSummaryText));
        OnPropertyChanged(nameof(CanAddChatImageAttachments));
        OnPropertyChanged(nameof(ChatImageAttachmentButtonToolTip));
    }

    protected string ResolveChatImageAttachmentUnavailableReason()
    {
        return string.IsNullOrWhiteSpace(ChatImageAttachmentStatus)
            ? DefaultAttachmentStatus
            : ChatImageAttachmentStatus;
    }

    /// <summary>
    /// Prefers the host's reason while the gate is off and the reason is not blank. Otherwise it
    /// falls back to the status text.
    /// </summary>
    private string ResolveChatImageAttachmentOperationUnavailableReason()
    {
        return !_isImageAttachmentOperationAvailable &&
               !string.IsNullOrWhiteSpace(_imageAttachmentOperationUnavailableReason)
            ? _imageAttachmentOperationUnavailableReason
            : ResolveChatImageAttachmentUnavailableReason();
    }

    /// <summary>
    /// SessionUnavailable and any other result fall through to the unavailable reason.
    /// </summary>
    private string ResolveChatImageAttachmentAddFailure(ChatImageAttachmentAddResult result) => result switch
    {
        ChatImageAttachmentAddResult.CountLimit =>
            $"画像添付は1回の送信につき最大{MaximumChatImageCount}枚までです。",
        ChatImageAttachmentAddResult.PayloadLimit =>
            $"画像添付の送信容量は合計{FormatChatImageBytes(MaximumChatImagePayloadTotalBytes)}までです。",
        _ => ResolveChatImageAttachmentOperationUnavailableReason()
    };

    /// <summary>
    /// One sentence reporting selected versus added is followed by one sentence per nonzero
    /// rejection category, joined with no separator. Example: three paths with one unsupported file
    /// give the count sentence plus the format sentence.
    /// </summary>
    private static string BuildChatImageAttachmentAddFeedback(
        int selectedCount,
        int addedCount,
        int unsupportedFormatCount,
        int countLimitCount,
        int payloadLimitCount,
        int readFailureCount)
    {
        var messageParts = new List<string>
        {
            $"{selectedCount}件中{addedCount}件を追加しました。"
        };
        if (unsupportedFormatCount > 0)
        {
            messageParts.Add($"{unsupportedFormatCount}件はPNG/JPEG以外のため追加できません。");
        }

        if (countLimitCount > 0)
        {
            messageParts.Add($"{countLimitCount}件は最大{MaximumChatImageCount}枚を超えるため追加できません。");
        }

        if (payloadLimitCount > 0)
        {
            messageParts.Add($"{payloadLimitCount}件は送信容量{FormatChatImageBytes(MaximumChatImagePayloadTotalBytes)}を超えるため追加できません。");
        }

        if (readFailureCount > 0)
        {
            messageParts.Add($"{readFailureCount}件は読み込めなかったため追加できません。");
        }

        return string.Concat(messageParts);
    }

    private static string? ResolveImageMediaType(string path)
    {
        // Decided by extension alone, case-insensitive, so "photo.JPG" maps to JPEG. A path with
        // no extension maps to null.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => LlmImageInputPolicy.PngMediaType,
            ".jpg" or ".jpeg" => LlmImageInputPolicy.JpegMediaType,
            _ => null
        };
    }

    /// <summary>
    /// Example: 1536 gives "1.5 KB", and 10485760 gives "10 MB".
    /// </summary>
    private static string FormatChatImageBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes / 1024.0 / 1024.0:0.##} MB";
    }

    private static string FormatChatImagePayloadUsage(long bytes)
    {
        var usedMegabytes = bytes / 1024.0 / 1024.0;
        const double maximumMegabytes = 10;
        // Tiny totals show up to six decimals instead of rounding to 0. Example: 5000 bytes gives
        // "0.004768".
        var usedText = bytes == 0
            ? "0"
            : usedMegabytes < 0.01
                ? $"{usedMegabytes:0.######}"
            : bytes != MaximumChatImagePayloadTotalBytes &&
              Math.Round(usedMegabytes, 2, MidpointRounding.AwayFromZero) == maximumMegabytes
                ? $"{usedMegabytes:0.######}"
                : $"{usedMegabytes:0.##}";
        return $"{usedText}/{maximumMegabytes:0.##} MB";
    }

    /// <summary>
    /// The outcomes of one add attempt, which decide whether a file batch goes on, counts a
    /// rejection, or stops.
    /// </summary>
    private enum ChatImageAttachmentAddResult
    {
        Added,
        CountLimit,
        PayloadLimit,
        SessionUnavailable
    }
}
