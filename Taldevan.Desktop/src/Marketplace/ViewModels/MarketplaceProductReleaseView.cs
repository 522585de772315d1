/*
 * Wraps one marketplace release for display, pairing its fixed release data with a changeable
 * download state and an optional local install record. The owning code drives a download by
 * calling BeginDownload, then ReportDownloadProgress as updates arrive, and finally
 * CompleteDownload or FailDownload; ClearInstalledRelease recomputes the state once the install
 * record is dropped. Derived display properties such as button text, status text and progress
 * visibility are re-raised through NotifyPropertyChangedFor or explicit OnPropertyChanged calls.
 */
using System;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

public sealed partial class MarketplaceProductReleaseView : ObservableObject
{
    private readonly MarketplaceDesktopReleaseSummaryResponse _release;
    /// <summary>
    /// Plain field, not observable, so every change to it must be followed by manual notifications
    /// for IsInstalled and ShowsDownloadAction.
    /// </summary>
    private MarketplaceInstalledRelease? _installedRelease;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Central state: changing it re-raises every derived property that switches on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDownloading), nameof(IsUnavailable), nameof(CanStartDownload),
        nameof(ShowsDownloadProgress), nameof(DownloadButtonText), nameof(DownloadStateText))]
    private MarketplaceProductDownloadState _downloadState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadButtonText))]
    private int _downloadProgressPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressText))]
    private long _downloadDownloadedBytes;

    /// <summary>
    /// While this stays 0, ShowsDownloadProgress is false and DownloadProgressText is empty, so a
    /// download of unknown size shows no byte progress.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressText), nameof(ShowsDownloadProgress))]
    private long _downloadTotalBytes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDownloadFailure))]
    private string _downloadFailureText = string.Empty;

    internal MarketplaceProductReleaseView(
        MarketplaceDesktopReleaseSummaryResponse release,
        MarketplaceInstalledRelease? installedRelease,
        bool isLatestAvailable)
    {
        _release = release ?? throw new ArgumentNullException(nameof(release));
        _installedRelease = installedRelease;
        IsLatestAvailable = isLatestAvailable;
        // Sets the starting state: an install record wins as Downloaded even when CanDownload is
        // false.
        ResolveDownloadState();
    }

    public Guid Id => _release.Id;
    public long VersionNumber => _release.VersionNumber;
    public string VersionLabel => _release.VersionLabel;
    public string ReleaseNotes => _release.ReleaseNotes ?? string.Empty;
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);
    public string Status => _release.Status;
    public string DistributionStatus => _release.DistributionStatus;
    public bool CanDownload => _release.CanDownload;
    public DateTimeOffset PublishedAt => _release.PublishedAt;
    public bool IsLatestAvailable { get; }
    public bool IsHistorical => !IsLatestAvailable;
    public string SelectionLabel => IsLatestAvailable ? VersionLabel + "（最新）" : VersionLabel;
    public bool IsInstalled => _installedRelease is not null;
    public bool IsDownloading => DownloadState == MarketplaceProductDownloadState.Downloading;
    public bool IsUnavailable => DownloadState == MarketplaceProductDownloadState.Unavailable;
    public bool HasDownloadFailure => !string.IsNullOrWhiteSpace(DownloadFailureText);
    /// <summary>
    /// The pattern binds as CanDownload and (Available or Failed), so a retry after failure is
    /// allowed but Downloading, Downloaded and Unavailable are not.
    /// </summary>
    public bool CanStartDownload => CanDownload && DownloadState is MarketplaceProductDownloadState.Available
        or MarketplaceProductDownloadState.Failed;
    /// <summary>
    /// An installed release keeps its action visible even when the release no longer allows
    /// downloading.
    /// </summary>
    public bool ShowsDownloadAction => CanDownload || IsInstalled;
    public bool ShowsDownloadProgress => IsDownloading && DownloadTotalBytes > 0;
    public string DownloadButtonText => DownloadState switch
    {
        MarketplaceProductDownloadState.Downloading => $"ダウンロード中 {DownloadProgressPercent}%",
        MarketplaceProductDownloadState.Downloaded => "ダウンロード済み",
        MarketplaceProductDownloadState.Failed => "もう一度試す",
        MarketplaceProductDownloadState.Unavailable => "ダウンロードできません",
        _ => "ダウンロード"
    };
    public string DownloadStateText => DownloadState switch
    {
        MarketplaceProductDownloadState.Downloading => "ダウンロード中",
        MarketplaceProductDownloadState.Downloaded => "ダウンロード済み",
        MarketplaceProductDownloadState.Failed => "ダウンロード失敗",
        MarketplaceProductDownloadState.Unavailable => "現在ダウンロードできません",
        _ => IsLatestAvailable ? "最新バージョン" : "以前のバージョン"
    };

    /// <summary>
    /// Shows downloaded and total bytes through the shared formatter joined by " / ", for example
    /// 512 and 2048 bytes, and stays empty until a total is known.
    /// </summary>
    public string DownloadProgressText => DownloadTotalBytes > 0
        ? MarketplaceViewModelFormatting.FormatBytes(DownloadDownloadedBytes)
          + " / " + MarketplaceViewModelFormatting.FormatBytes(DownloadTotalBytes)
        : string.Empty;
    internal MarketplaceDesktopReleaseSummaryResponse Release => _release;
    internal MarketplaceInstalledRelease? InstalledRelease => _installedRelease;

    /// <summary>
    /// Clears counters and any earlier failure text before entering Downloading, which is the only
    /// state in which ReportDownloadProgress accepts updates.
    /// </summary>
    internal void BeginDownload()
    {
        DownloadProgressPercent = 0;
        DownloadDownloadedBytes = 0;
        DownloadTotalBytes = 0;
        DownloadFailureText = string.Empty;
        DownloadState = MarketplaceProductDownloadState.Downloading;
    }

    internal void ReportDownloadProgress(MarketplaceDownloadProgress progress)
    {
        // Drops reports for other releases and any report arriving after the download has
        // completed or failed.
        if (progress.ReleaseId != Id || !IsDownloading)
        {
            return;
        }

        DownloadDownloadedBytes = Math.Max(0, progress.DownloadedBytes);
        DownloadTotalBytes = Math.Max(0, progress.TotalBytes);
        // Negative byte counts become 0 and the percentage is clamped, so a reported 130 shows as
        // 100.
        DownloadProgressPercent = Math.Clamp(progress.Percentage, 0, 100);
    }

    internal void CompleteDownload(MarketplaceInstalledRelease installedRelease)
    {
        ArgumentNullException.ThrowIfNull(installedRelease);
        // Keeps the install record matching Id, so a result saved for another release cannot mark
        // this one as downloaded.
        if (installedRelease.ReleaseId != Id)
        {
            throw new ArgumentException("別のバージョンの保存結果を適用できません。", nameof(installedRelease));
        }

        _installedRelease = installedRelease;
        // Both counters take the stored size, so the progress text reads as complete.
        DownloadDownloadedBytes = installedRelease.TotalSizeBytes;
        DownloadTotalBytes = installedRelease.TotalSizeBytes;
        DownloadProgressPercent = 100;
        DownloadFailureText = string.Empty;
        DownloadState = MarketplaceProductDownloadState.Downloaded;
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(ShowsDownloadAction));
    }

    internal void ClearInstalledRelease()
    {
        _installedRelease = null;
        // With no install record, the state falls back to Available or Unavailable from
        // CanDownload, with progress zeroed.
        ResolveDownloadState();
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(ShowsDownloadAction));
    }

    internal void FailDownload(string message, bool unavailable)
    {
        // A blank message gets the default retry prompt; any other message is trimmed.
        DownloadFailureText = string.IsNullOrWhiteSpace(message)
            ? "ダウンロードに失敗しました。もう一度お試しください。"
            : message.Trim();
        // Unavailable makes CanStartDownload false, while Failed keeps a retry possible when
        // CanDownload is true.
        DownloadState = unavailable
            ? MarketplaceProductDownloadState.Unavailable
            : MarketplaceProductDownloadState.Failed;
    }

    private void ResolveDownloadState()
    {
        DownloadFailureText = string.Empty;
        DownloadProgressPercent = 0;
        DownloadDownloadedBytes = 0;
        DownloadTotalBytes = 0;
        DownloadState = _installedRelease is not null
            ? MarketplaceProductDownloadState.Downloaded
            : CanDownload ? MarketplaceProductDownloadState.Available
            : MarketplaceProductDownloadState.Unavailable;
    }
}
