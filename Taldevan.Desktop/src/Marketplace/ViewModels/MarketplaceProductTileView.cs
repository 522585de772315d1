/*
 * Tracks the download-button state of one marketplace product tile by combining three inputs: the
 * server's product record, the locally installed release, and any download that is in progress.
 * The constructor and Apply take a product response and an optional installed release, and
 * recompute DownloadState through ResolveDownloadState. BeginDownload, ReportDownloadProgress, and
 * CompleteDownload or FailDownload then move a single download from start to finish. Many
 * read-only properties are derived from the shared fields, so each mutator raises change
 * notifications for them by hand.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Taldevan.Desktop.Features.Marketplace.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Models = Taldevan.Desktop.Features.Marketplace.Models;

namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

/// <summary>商品ごとのダウンロードボタン状態を保持する一覧行。</summary>
public sealed partial class MarketplaceProductTileView : ObservableObject
{
    /// <summary>
    /// Apply replaces this, but only with a response for the same ProductId.
    /// </summary>
    private Models.MarketplaceDesktopLibraryProductResponse _product;
    private MarketplaceInstalledRelease? _installedRelease;
    /// <summary>
    /// The manifest figures take priority over the installed release's asset count and size. They
    /// are reset whenever the target release changes or the installed release is cleared.
    /// </summary>
    private int? _manifestItemCount;
    private long? _manifestTotalSizeBytes;

    internal MarketplaceProductTileView(
        Models.MarketplaceDesktopLibraryProductResponse product,
        MarketplaceInstalledRelease? installedRelease)
    {
        _product = product ?? throw new ArgumentNullException(nameof(product));
        _installedRelease = installedRelease;
        // The initial state is derived at once, so a new tile already shows NotDownloaded,
        // Downloaded, UpdateAvailable or Unavailable.
        ResolveDownloadState();
    }

    public Guid ProductId => _product.ProductId;
    public string Category => _product.Category;
    public string CategoryLabel => MarketplaceViewModelFormatting.CategoryLabel(Category);
    public string Title => _product.Title;
    public string? CoverImageUrl => _product.CoverImageUrl;
    public bool HasCoverImage => !string.IsNullOrWhiteSpace(CoverImageUrl);
    public string AccessStatus => _product.AccessStatus;
    public bool HasUpdate => _product.HasUpdate;
    public Guid AcquiredReleaseId => _product.AcquiredReleaseId;
    public Guid? InstalledReleaseId => _installedRelease?.ReleaseId;
    public bool HasInstalledRelease => _installedRelease is not null;
    public string InstalledVersionLabel => _installedRelease?.VersionLabel ?? string.Empty;
    public Guid? TargetReleaseId => TargetRelease?.Id;
    public string TargetVersionLabel => DisplayRelease?.VersionLabel ?? string.Empty;
    /// <summary>
    /// Example: with an update available, installed "1.0" and target "1.2", this gives "1.0 → 1.2".
    /// With only an installed label it gives "1.0". Otherwise it gives the target label, or an
    /// empty string if no release exists.
    /// </summary>
    public string VersionText =>
        DownloadState == MarketplaceProductDownloadState.UpdateAvailable
        && !string.IsNullOrWhiteSpace(InstalledVersionLabel)
        && !string.IsNullOrWhiteSpace(TargetVersionLabel)
            ? InstalledVersionLabel + " → " + TargetVersionLabel
            : HasInstalledRelease && !string.IsNullOrWhiteSpace(InstalledVersionLabel)
                ? InstalledVersionLabel
                : TargetVersionLabel;

    /// <summary>
    /// The count falls back in order: manifest count, then installed asset count, then 0.
    /// </summary>
    public int ContentItemCount => _manifestItemCount ?? _installedRelease?.Assets.Count ?? 0;
    public long? ContentTotalSizeBytes => _manifestTotalSizeBytes ?? _installedRelease?.TotalSizeBytes;
    public string ContentSummaryText =>
        MarketplaceViewModelFormatting.FormatItemSummary(ContentItemCount, ContentTotalSizeBytes);

    /// <summary>
    /// Every view flag and text that depends on the state is listed here, so setting DownloadState
    /// refreshes them all in one step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadButtonText))]
    [NotifyPropertyChangedFor(nameof(DownloadStateText))]
    [NotifyPropertyChangedFor(nameof(CanStartDownload))]
    [NotifyPropertyChangedFor(nameof(IsDownloading))]
    [NotifyPropertyChangedFor(nameof(IsDownloaded))]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsUnavailable))]
    [NotifyPropertyChangedFor(nameof(ShowsDownloadProgress))]
    [NotifyPropertyChangedFor(nameof(VersionText))]
    private MarketplaceProductDownloadState _downloadState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadButtonText))]
    private int _downloadProgressPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressText))]
    private long _downloadDownloadedBytes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressText))]
    [NotifyPropertyChangedFor(nameof(ShowsDownloadProgress))]
    private long _downloadTotalBytes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDownloadFailure))]
    private string _downloadFailureText = string.Empty;

    /// <summary>
    /// This is the first release whose CanDownload is true, checked in the order latest available,
    /// current, latest approved. It is null when none of them is downloadable.
    /// </summary>
    internal Models.MarketplaceDesktopReleaseSummaryResponse? TargetRelease => FirstDownloadable(
        _product.LatestAvailableRelease,
        _product.CurrentRelease,
        _product.LatestApprovedRelease);
    /// <summary>
    /// Unlike TargetRelease, this also accepts releases that cannot be downloaded, so a version
    /// label can still appear when TargetRelease is null.
    /// </summary>
    private Models.MarketplaceDesktopReleaseSummaryResponse? DisplayRelease => TargetRelease ?? _product.LatestAvailableRelease ?? _product.CurrentRelease ?? _product.LatestApprovedRelease;
    internal MarketplaceInstalledRelease? InstalledRelease => _installedRelease;

    internal void Apply(
        Models.MarketplaceDesktopLibraryProductResponse product,
        MarketplaceInstalledRelease? installedRelease)
    {
        ArgumentNullException.ThrowIfNull(product);
        if (product.ProductId != ProductId)
        {
            throw new ArgumentException("別の商品を同じカードへ適用できません。", nameof(product));
        }

        // Both values are captured before _product is overwritten, because TargetReleaseId is
        // computed from _product.
        var wasDownloading = DownloadState == MarketplaceProductDownloadState.Downloading;
        var targetBefore = TargetReleaseId;
        _product = product;
        // A null incoming release keeps the current one, so Apply never forgets an installed copy.
        // Only ClearInstalledRelease does that.
        _installedRelease = ChooseLatestInstalledRelease(_installedRelease, installedRelease);
        // A different target release makes the cached manifest summary stale, so the summary falls
        // back to the installed release until a new manifest arrives.
        if (targetBefore != TargetReleaseId)
        {
            _manifestItemCount = null;
            _manifestTotalSizeBytes = null;
        }

        RaiseProductMetadataChanged();
        RaiseInstalledMetadataChanged();
        // During a download the state is left alone, so ResolveDownloadState does not wipe the
        // progress counters or end the Downloading state.
        if (!wasDownloading)
        {
            ResolveDownloadState();
        }
    }

    internal void ApplyManifestSummary(Models.MarketplaceDesktopReleaseManifestResponse manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A manifest for another product is ignored silently, whereas Apply and CompleteDownload
        // throw in the same case.
        if (manifest.ProductId != ProductId)
        {
            return;
        }

        _manifestItemCount = manifest.Items.Count;
        // An empty item list gives a count of 0 and a size of 0, not null, so the
        // installed-release fallback no longer applies.
        _manifestTotalSizeBytes = manifest.Items.Sum(static item => item.SizeBytes);
        OnPropertyChanged(nameof(ContentItemCount));
        OnPropertyChanged(nameof(ContentTotalSizeBytes));
        OnPropertyChanged(nameof(ContentSummaryText));
    }

    internal void BeginDownload()
    {
        // The counters and failure text are reset before the state changes, so the first progress
        // report starts from zero.
        DownloadProgressPercent = 0;
        DownloadDownloadedBytes = 0;
        DownloadTotalBytes = 0;
        DownloadFailureText = string.Empty;
        DownloadState = MarketplaceProductDownloadState.Downloading;
    }

    internal void ReportDownloadProgress(MarketplaceDownloadProgress progress)
    {
        // Reports for other products, or any report arriving when no download is running, are
        // dropped.
        if (progress.ProductId != ProductId || DownloadState != MarketplaceProductDownloadState.Downloading)
        {
            return;
        }

        // Negative byte counts become 0, and a percentage such as 130 becomes 100.
        DownloadDownloadedBytes = Math.Max(0, progress.DownloadedBytes);
        DownloadTotalBytes = Math.Max(0, progress.TotalBytes);
        DownloadProgressPercent = Math.Clamp(progress.Percentage, 0, 100);
    }

    internal void CompleteDownload(MarketplaceInstalledRelease installedRelease)
    {
        ArgumentNullException.ThrowIfNull(installedRelease);
        if (installedRelease.ProductId != ProductId)
        {
            throw new ArgumentException("別商品の保存結果を適用できません。", nameof(installedRelease));
        }

        // The new release is assigned directly rather than through ChooseLatestInstalledRelease,
        // so whatever was just saved becomes the installed release, even an older version.
        _installedRelease = installedRelease;
        _manifestItemCount = installedRelease.Assets.Count;
        _manifestTotalSizeBytes = installedRelease.TotalSizeBytes;
        DownloadDownloadedBytes = installedRelease.TotalSizeBytes;
        DownloadTotalBytes = installedRelease.TotalSizeBytes;
        DownloadProgressPercent = 100;
        DownloadFailureText = string.Empty;
        // If a newer downloadable release exists than the one just saved, the tile goes straight
        // to UpdateAvailable.
        DownloadState = HasRemoteUpdate(installedRelease)
            ? MarketplaceProductDownloadState.UpdateAvailable
            : MarketplaceProductDownloadState.Downloaded;
        RaiseInstalledMetadataChanged();
    }

    internal void ReconcileInstalledRelease(MarketplaceInstalledRelease? installedRelease)
    {
        _installedRelease = ChooseLatestInstalledRelease(_installedRelease, installedRelease);
        ResolveDownloadState();
        RaiseInstalledMetadataChanged();
    }

    internal void ClearInstalledRelease()
    {
        _installedRelease = null;
        _manifestItemCount = null;
        _manifestTotalSizeBytes = null;
        ResolveDownloadState();
        RaiseInstalledMetadataChanged();
    }

    internal void FailDownload(string message, bool unavailable)
    {
        // A blank message is replaced by the default retry text. Any other message is trimmed.
        DownloadFailureText = string.IsNullOrWhiteSpace(message) ? "ダウンロードに失敗しました。もう一度お試しください。" : message.Trim();
        // When the product is unavailable but a copy is already installed, the tile returns to
        // Downloaded instead of Unavailable.
        if (unavailable && _installedRelease is not null)
        {
            DownloadState = MarketplaceProductDownloadState.Downloaded;
            return;
        }

        DownloadState = unavailable ? MarketplaceProductDownloadState.Unavailable : MarketplaceProductDownloadState.Failed;
    }

    public string DownloadButtonText =>
        DownloadState switch
        {
            MarketplaceProductDownloadState.NotDownloaded => "ダウンロード",
            MarketplaceProductDownloadState.Downloading => $"ダウンロード中 {DownloadProgressPercent}%",
            MarketplaceProductDownloadState.Downloaded => "ダウンロード済み",
            MarketplaceProductDownloadState.UpdateAvailable => "更新",
            MarketplaceProductDownloadState.Failed => "もう一度試す",
            MarketplaceProductDownloadState.Unavailable => "ダウンロードできません",
            _ => string.Empty,
        };

    public string DownloadStateText =>
        DownloadState switch
        {
            MarketplaceProductDownloadState.NotDownloaded => "未ダウンロード",
            MarketplaceProductDownloadState.Downloading => "ダウンロード中",
            MarketplaceProductDownloadState.Downloaded => "ダウンロード済み",
            MarketplaceProductDownloadState.UpdateAvailable => "更新あり",
            MarketplaceProductDownloadState.Failed => "ダウンロード失敗",
            MarketplaceProductDownloadState.Unavailable => "現在ダウンロードできません",
            _ => string.Empty,
        };

    /// <summary>
    /// Downloaded, Downloading and Unavailable block a new download. A failure or an available
    /// update permits one.
    /// </summary>
    public bool CanStartDownload => DownloadState is MarketplaceProductDownloadState.NotDownloaded
        or MarketplaceProductDownloadState.UpdateAvailable
        or MarketplaceProductDownloadState.Failed;

    public bool IsDownloading => DownloadState == MarketplaceProductDownloadState.Downloading;
    public bool IsDownloaded => DownloadState == MarketplaceProductDownloadState.Downloaded;
    public bool IsUpdateAvailable => DownloadState == MarketplaceProductDownloadState.UpdateAvailable;
    public bool IsUnavailable => DownloadState == MarketplaceProductDownloadState.Unavailable;
    public bool HasDownloadFailure => !string.IsNullOrWhiteSpace(DownloadFailureText);
    /// <summary>
    /// The byte progress appears only once a positive total is known.
    /// </summary>
    public bool ShowsDownloadProgress => IsDownloading && DownloadTotalBytes > 0;

    public string DownloadProgressText => DownloadTotalBytes > 0
        ? MarketplaceViewModelFormatting.FormatBytes(DownloadDownloadedBytes) + " / " + MarketplaceViewModelFormatting.FormatBytes(DownloadTotalBytes)
        : string.Empty;
    /// <summary>
    /// This clears any failure text and progress, then chooses the state from the installed release
    /// if there is one. Otherwise it checks whether the remote product can be downloaded.
    /// </summary>
    private void ResolveDownloadState()
    {
        DownloadFailureText = string.Empty;
        DownloadProgressPercent = 0;
        DownloadDownloadedBytes = 0;
        DownloadTotalBytes = 0;
        if (_installedRelease is not null)
        {
            DownloadState = HasRemoteUpdate(_installedRelease)
                ? MarketplaceProductDownloadState.UpdateAvailable
                : MarketplaceProductDownloadState.Downloaded;
            return;
        }

        DownloadState = IsRemoteDownloadAvailable()
            ? MarketplaceProductDownloadState.NotDownloaded
            : MarketplaceProductDownloadState.Unavailable;
    }

    /// <summary>
    /// "available" is compared ordinally and is case-sensitive, so "Available" counts as
    /// unavailable.
    /// </summary>
    private bool IsRemoteDownloadAvailable() =>
        string.Equals(_product.AccessStatus, "available", StringComparison.Ordinal)
        && TargetRelease is not null;

    /// <summary>
    /// Example: installed VersionNumber 3 and target 4 means an update is available. At 3 against
    /// 3, or when access is not "available", there is none.
    /// </summary>
    private bool HasRemoteUpdate(MarketplaceInstalledRelease installedRelease) =>
        IsRemoteDownloadAvailable()
        && TargetRelease is { } release
        && release.VersionNumber > installedRelease.VersionNumber;

    private static Models.MarketplaceDesktopReleaseSummaryResponse? FirstDownloadable(
        params Models.MarketplaceDesktopReleaseSummaryResponse?[] releases)
    {
        foreach (var release in releases)
        {
            // Comparing with true skips both null releases and releases that cannot be downloaded.
            if (release?.CanDownload == true)
            {
                return release;
            }
        }

        return null;
    }

    private static MarketplaceInstalledRelease? ChooseLatestInstalledRelease(
        MarketplaceInstalledRelease? current,
        MarketplaceInstalledRelease? incoming)
    {
        if (current is null)
        {
            return incoming;
        }

        // Example: a current v2 and an incoming v1 keep v2. With equal versions, the later
        // InstalledAt wins, and a tie keeps the current release.
        if (incoming is null || incoming.VersionNumber < current.VersionNumber)
        {
            return current;
        }

        if (incoming.VersionNumber > current.VersionNumber)
        {
            return incoming;
        }

        return incoming.InstalledAt > current.InstalledAt ? incoming : current;
    }

    /// <summary>
    /// ProductId is not raised, because Apply rejects any product with a different id.
    /// </summary>
    private void RaiseProductMetadataChanged()
    {
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CoverImageUrl));
        OnPropertyChanged(nameof(HasCoverImage));
        OnPropertyChanged(nameof(AccessStatus));
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(AcquiredReleaseId));
        OnPropertyChanged(nameof(TargetReleaseId));
        OnPropertyChanged(nameof(TargetVersionLabel));
        OnPropertyChanged(nameof(VersionText));
    }

    /// <summary>
    /// The content figures and VersionText are raised as well, because they fall back to the
    /// installed release.
    /// </summary>
    private void RaiseInstalledMetadataChanged()
    {
        OnPropertyChanged(nameof(InstalledReleaseId));
        OnPropertyChanged(nameof(HasInstalledRelease));
        OnPropertyChanged(nameof(InstalledVersionLabel));
        OnPropertyChanged(nameof(ContentItemCount));
        OnPropertyChanged(nameof(ContentTotalSizeBytes));
        OnPropertyChanged(nameof(ContentSummaryText));
        OnPropertyChanged(nameof(VersionText));
    }
}
