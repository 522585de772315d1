/*
 * Builds the detail view of one acquired marketplace product: a release list filtered and ranked
 * from the release history, and a contents list for whichever release is selected. The constructor
 * ranks releases, matches each with its most recent install record and picks an initial selection.
 * SelectRelease then calls ApplySelectedReleaseContent, which rebuilds Contents, ItemCount and
 * TotalSizeBytes from a cached manifest when there is one, or otherwise from the matching
 * presentation. Callers report a manifest fetch through BeginSelectedReleaseLoad, ApplyManifest,
 * FailSelectedReleaseLoad and CompleteSelectedReleaseLoad, and the begin, fail and complete steps
 * ignore a release that is no longer selected. Install and download changes raise the dependent
 * notifications by hand.
 */
using System.Collections.ObjectModel;
using Taldevan.Desktop.Collections;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

public sealed partial class MarketplaceProductDetailsViewModel : ObservableObject
{
    private readonly ObservableCollection<MarketplaceProductContentItemView> _contents = [];
    private readonly ObservableCollection<MarketplaceProductReleaseView> _releases = [];
    /// <summary>
    /// Manifests keyed by release id. Entries are never removed, so reselecting a release reuses
    /// its manifest without another fetch.
    /// </summary>
    private readonly Dictionary<Guid, MarketplaceDesktopReleaseManifestResponse> _manifests = [];

    /// <summary>
    /// Setting this only raises change notifications for the listed computed properties and does
    /// not rebuild contents; SelectRelease calls ApplySelectedReleaseContent after assigning it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(VersionLabel),
        nameof(ReleaseNotes),
        nameof(HasReleaseNotes),
        nameof(CanDownloadSelectedRelease))]
    private MarketplaceProductReleaseView? _selectedRelease;

    /// <summary>
    /// Set by BeginSelectedReleaseLoad and cleared when the selected release's load ends in any
    /// way, or when the selection changes; while set it blocks CanDownloadSelectedRelease.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDownloadSelectedRelease))]
    private bool _isSelectedReleaseLoading;

    /// <summary>
    /// Empty means no error; HasSelectedReleaseLoadError also treats whitespace as no error.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedReleaseLoadError))]
    private string _selectedReleaseLoadErrorText = string.Empty;

    internal MarketplaceProductDetailsViewModel(
        MarketplaceProductTileView product,
        MarketplaceLibraryDetailsResponse details,
        MarketplaceDesktopProductReleasesResponse releaseHistory,
        IReadOnlyList<MarketplaceInstalledRelease> installedReleases,
        MarketplaceDesktopReleaseManifestResponse? initialManifest,
        Uri? webProductUri)
    {
        Product = product ?? throw new ArgumentNullException(nameof(product));
        Details = details ?? throw new ArgumentNullException(nameof(details));
        ArgumentNullException.ThrowIfNull(releaseHistory);
        ArgumentNullException.ThrowIfNull(installedReleases);
        WebProductUri = webProductUri;

        // Header fields come from the presentation at acquisition, so they stay the same whichever
        // release is selected later.
        MarketplaceLibraryPresentationResponse presentation = details.PresentationAtAcquisition;
        Title = presentation.Title;
        SellerDisplayName = presentation.Seller.DisplayName;
        ShortDescription = presentation.ShortDescription;
        Description = presentation.Description.Body;
        // Among cover media, the lowest SortOrder (then Id) wins, preferring Url over
        // ThumbnailUrl; a cover whose urls are both blank is skipped in favour of the next cover,
        // and the result is null when none has a usable url.
        CoverImageUrl = presentation.Media
            .Where(item => item.IsCover)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Id)
            .Select(item => item.Url ?? item.ThumbnailUrl)
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .FirstOrDefault();
        CategoryLabel = MarketplaceViewModelFormatting.CategoryLabel(details.Product.Category);

        // Keeps only this product's records; when one release has several records, the one with
        // the latest InstalledAt is kept.
        var installedByRelease = installedReleases
            .Where(value => value.ProductId == product.ProductId)
            .GroupBy(value => value.ReleaseId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(value => value.InstalledAt).First());

        // The server's LatestAvailableReleaseId wins; otherwise the highest VersionNumber among
        // downloadable releases, or null when none is downloadable. This fallback looks at all
        // releases, including those the status filter below removes.
        var latestAvailableId = releaseHistory.LatestAvailableReleaseId
            ?? releaseHistory.Releases
                .Where(value => value.CanDownload)
                .OrderByDescending(value => value.VersionNumber)
                .Select(value => (Guid?)value.Id)
                .FirstOrDefault();
        // Only published or superseded releases are listed, newest version first, with ties broken
        // by later PublishedAt and then Id so the order is stable. For example versions 3 (draft),
        // 2 (published) and 1 (superseded) list as 2, 1.
        var releaseItems = releaseHistory.Releases
            .Where(value => value.Status is "published" or "superseded")
            .OrderByDescending(value => value.VersionNumber)
            .ThenByDescending(value => value.PublishedAt)
            .ThenBy(value => value.Id)
            .Select(value => new MarketplaceProductReleaseView(
                value,
                installedByRelease.GetValueOrDefault(value.Id),
                value.Id == latestAvailableId))
            .ToArray();

        // _releases is empty at this point, so this fills it; the read-only wrappers then expose
        // the same live collections.
        IncrementalCollectionSync.Apply(_releases, releaseItems);
        Releases = new ReadOnlyObservableCollection<MarketplaceProductReleaseView>(_releases);
        Contents = new ReadOnlyObservableCollection<MarketplaceProductContentItemView>(_contents);

        // The manifest is stored before SelectRelease below so the first content build already
        // uses it.
        if (initialManifest is not null)
        {
            _manifests[initialManifest.Release.Id] = initialManifest;
        }

        // Preference order is the tile's target release, then the latest available, the current
        // release and the acquired release. If that id is not in the filtered list, the first
        // listed (highest version) release is used; with no listed releases nothing is selected
        // and Contents stays empty.
        var initialReleaseId = product.TargetReleaseId
            ?? latestAvailableId
            ?? details.CurrentRelease?.Id
            ?? details.AcquiredRelease.Id;
        var selectedRelease = _releases.FirstOrDefault(value => value.Id == initialReleaseId)
            ?? _releases.FirstOrDefault();
        if (selectedRelease is not null)
        {
            SelectRelease(selectedRelease);
        }
    }

    public MarketplaceProductTileView Product { get; }
    internal MarketplaceLibraryDetailsResponse Details { get; }
    public string Title { get; }
    public string SellerDisplayName { get; }
    public string ShortDescription { get; }
    public string Description { get; }
    public string? CoverImageUrl { get; }
    public bool HasCoverImage => !string.IsNullOrWhiteSpace(CoverImageUrl);
    public string CategoryLabel { get; }
    public string VersionLabel => SelectedRelease?.VersionLabel ?? string.Empty;
    public string ReleaseNotes => SelectedRelease?.ReleaseNotes ?? string.Empty;
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);
    public ReadOnlyObservableCollection<MarketplaceProductContentItemView> Contents { get; }
    public ReadOnlyObservableCollection<MarketplaceProductReleaseView> Releases { get; }
    public bool HasReleases => Releases.Count > 0;
    /// <summary>
    /// Computed on each read with no automatic notification, so the install methods below raise its
    /// change themselves.
    /// </summary>
    public bool HasAnyInstalledRelease => _releases.Any(value => value.IsInstalled);
    public int ItemCount { get; private set; }
    public long? TotalSizeBytes { get; private set; }
    public string ContentSummaryText => MarketplaceViewModelFormatting.FormatItemSummary(ItemCount, TotalSizeBytes);
    public Uri? WebProductUri { get; }
    public bool CanOpenOnWeb => WebProductUri is not null;
    public bool CanDownloadSelectedRelease => !IsSelectedReleaseLoading && SelectedRelease?.CanStartDownload == true;
    public bool HasSelectedReleaseLoadError => !string.IsNullOrWhiteSpace(SelectedReleaseLoadErrorText);
    public bool IsAnyReleaseDownloading => _releases.Any(value => value.IsDownloading);

    internal bool ContainsRelease(MarketplaceProductReleaseView release) => _releases.Contains(release);

    /// <summary>
    /// Returns false for a release not in this list. Marks exactly one item as selected, clears the
    /// previous selection's error and loading state, and rebuilds contents from whatever is cached;
    /// a caller can check HasManifest to decide whether a fetch is needed.
    /// </summary>
    internal bool SelectRelease(MarketplaceProductReleaseView release)
    {
        ArgumentNullException.ThrowIfNull(release);
        if (!ContainsRelease(release))
        {
            return false;
        }

        foreach (var item in _releases)
        {
            item.IsSelected = item == release;
        }

        SelectedRelease = release;
        SelectedReleaseLoadErrorText = string.Empty;
        IsSelectedReleaseLoading = false;
        ApplySelectedReleaseContent();
        return true;
    }

    internal bool HasManifest(Guid releaseId) => _manifests.ContainsKey(releaseId);

    internal void BeginSelectedReleaseLoad(MarketplaceProductReleaseView release)
    {
        // The selection may have changed before the load started, in which case the stale release
        // must not show a loading state.
        if (!ReferenceEquals(SelectedRelease, release))
        {
            return;
        }

        SelectedReleaseLoadErrorText = string.Empty;
        IsSelectedReleaseLoading = true;
    }

    /// <summary>
    /// Manifests for another product or for an unlisted release are dropped. For a release that is
    /// not selected the manifest is only cached, so selecting it later needs no fetch.
    /// </summary>
    internal void ApplyManifest(MarketplaceDesktopReleaseManifestResponse manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.ProductId != Product.ProductId ||
            !_releases.Any(value => value.Id == manifest.Release.Id))
        {
            return;
        }

        _manifests[manifest.Release.Id] = manifest;
        if (SelectedRelease?.Id == manifest.Release.Id)
        {
            IsSelectedReleaseLoading = false;
            SelectedReleaseLoadErrorText = string.Empty;
            ApplySelectedReleaseContent();
        }
    }

    internal void FailSelectedReleaseLoad(MarketplaceProductReleaseView release)
    {
        // A late failure for a release that has since been deselected is ignored, so it cannot put
        // an error on the current selection.
        if (!ReferenceEquals(SelectedRelease, release))
        {
            return;
        }

        IsSelectedReleaseLoading = false;
        // Fixed message shown through HasSelectedReleaseLoadError.
        SelectedReleaseLoadErrorText = "このバージョンの収録内容を取得できませんでした。";
    }

    /// <summary>
    /// Clears only the loading flag and leaves the error and contents alone; covers loads that end
    /// without ApplyManifest or FailSelectedReleaseLoad.
    /// </summary>
    internal void CompleteSelectedReleaseLoad(MarketplaceProductReleaseView release)
    {
        if (ReferenceEquals(SelectedRelease, release))
        {
            IsSelectedReleaseLoading = false;
        }
    }

    /// <summary>
    /// Unknown release ids are ignored. The selected release's contents are rebuilt because,
    /// without a manifest, ItemCount and TotalSizeBytes fall back to its install record.
    /// </summary>
    internal void ApplyInstalledRelease(MarketplaceInstalledRelease installedRelease)
    {
        var release = _releases.FirstOrDefault(value => value.Id == installedRelease.ReleaseId);
        if (release is null)
        {
            return;
        }

        release.CompleteDownload(installedRelease);
        if (ReferenceEquals(SelectedRelease, release))
        {
            ApplySelectedReleaseContent();
        }

        OnPropertyChanged(nameof(IsAnyReleaseDownloading));
        OnPropertyChanged(nameof(HasAnyInstalledRelease));
        OnPropertyChanged(nameof(CanDownloadSelectedRelease));
    }

    internal void ClearInstalledReleases()
    {
        foreach (var release in _releases)
        {
            release.ClearInstalledRelease();
        }

        // Rebuilt unconditionally, since the selected release's fallback counts and size come from
        // the install record that was just cleared.
        ApplySelectedReleaseContent();
        OnPropertyChanged(nameof(IsAnyReleaseDownloading));
        OnPropertyChanged(nameof(HasAnyInstalledRelease));
        OnPropertyChanged(nameof(CanDownloadSelectedRelease));
    }

    internal void NotifyReleaseDownloadStateChanged()
    {
        OnPropertyChanged(nameof(IsAnyReleaseDownloading));
        OnPropertyChanged(nameof(CanDownloadSelectedRelease));
    }

    /// <summary>
    /// A cached manifest for the selected release wins and is merged with the presentation
    /// belonging to that release; without a manifest only the presentation contents are shown.
    /// </summary>
    private void ApplySelectedReleaseContent()
    {
        var release = SelectedRelease;
        var manifest = release is not null && _manifests.TryGetValue(release.Id, out var value)
            ? value
            : null;
        // When a release is selected but neither presentation belongs to it, presentation is null
        // and the list stays empty unless a manifest exists.
        var presentation = release is null
            ? Details.PresentationAtAcquisition
            : ResolveContentPresentation(Details, release.Id);
        var contents = manifest is null
            ? CreatePresentationContents(presentation?.Contents ?? [])
            : CreateContents(presentation, manifest);
        IncrementalCollectionSync.Apply(_contents, contents);
        // Manifest item count first, then a positive presentation content count, then the install
        // record's asset count, then 0. For example, no manifest, a presentation with 0 contents
        // and an install with 4 assets gives 4.
        ItemCount = manifest?.Items.Count
            ?? (presentation?.Contents.Count > 0 ? presentation.Contents.Count : release?.InstalledRelease?.Assets.Count ?? 0);
        // The size is known only from a manifest sum or an install record; otherwise it is null.
        TotalSizeBytes = manifest is null
            ? release?.InstalledRelease?.TotalSizeBytes
            : manifest.Items.Sum(item => item.SizeBytes);
        // These are plain properties, so their changes have to be raised here by hand.
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(TotalSizeBytes));
        OnPropertyChanged(nameof(ContentSummaryText));
        OnPropertyChanged(nameof(VersionLabel));
        OnPropertyChanged(nameof(ReleaseNotes));
        OnPropertyChanged(nameof(HasReleaseNotes));
    }

    /// <summary>
    /// Returns the acquisition presentation if it belongs to the release, else the current
    /// presentation if that one does, else null, so a presentation from another release never
    /// labels this release's items.
    /// </summary>
    private static MarketplaceLibraryPresentationResponse? ResolveContentPresentation(
        MarketplaceLibraryDetailsResponse details,
        Guid releaseId)
    {
        if (details.PresentationAtAcquisition.ReleaseId == releaseId)
        {
            return details.PresentationAtAcquisition;
        }

        return details.CurrentPresentation?.ReleaseId == releaseId
            ? details.CurrentPresentation
            : null;
    }

    private static IReadOnlyList<MarketplaceProductContentItemView> CreateContents(
        MarketplaceLibraryPresentationResponse? presentation,
        MarketplaceDesktopReleaseManifestResponse manifest)
    {
        // ToDictionary throws if the presentation lists the same content id twice.
        var presentationContents = presentation?.Contents.ToDictionary(item => item.Id)
            ?? new Dictionary<Guid, MarketplaceLibraryPresentationContentResponse>();
        var result = new List<MarketplaceProductContentItemView>();
        // Manifest order (SortOrder, then Id) decides the list order; presentation sort order
        // plays no part here.
        foreach (var item in manifest.Items.OrderBy(item => item.SortOrder).ThenBy(item => item.Id))
        {
            var kind = ResolveKind(item);
            presentationContents.TryGetValue(item.Id, out var presentationContent);
            // A presentation entry is used only when its kind matches exactly; for example an
            // entry with the same id but kind "motion" paired with a voice manifest item is
            // dropped, and the manifest name and detail are used.
            if (!string.Equals(presentationContent?.Kind, kind, StringComparison.Ordinal))
            {
                presentationContent = null;
            }

            result.Add(new MarketplaceProductContentItemView(
                item.Id,
                kind,
                MarketplaceViewModelFormatting.ItemKindLabel(kind),
                presentationContent?.DisplayName ?? item.DisplayName,
                presentationContent is null ? ResolveManifestDetail(item) : ResolvePresentationDetail(presentationContent),
                item.SizeBytes,
                MarketplaceViewModelFormatting.FormatBytes(item.SizeBytes)));
        }

        return result;
    }

    /// <summary>
    /// Without a manifest no size is known, so each item gets a null size and empty size text.
    /// </summary>
    private static IReadOnlyList<MarketplaceProductContentItemView> CreatePresentationContents(
        IReadOnlyList<MarketplaceLibraryPresentationContentResponse> contents)
    {
        var result = new List<MarketplaceProductContentItemView>(contents.Count);
        foreach (var item in contents.OrderBy(item => item.SortOrder).ThenBy(item => item.Id))
        {
            result.Add(new MarketplaceProductContentItemView(
                item.Id,
                item.Kind,
                MarketplaceViewModelFormatting.ItemKindLabel(item.Kind),
                item.DisplayName,
                ResolvePresentationDetail(item),
                null,
                string.Empty));
        }

        return result;
    }

    /// <summary>
    /// Detail text is the TTS name for voice packets and the group name for motions, or empty when
    /// that value is blank or the kind is anything else.
    /// </summary>
    private static string ResolvePresentationDetail(MarketplaceLibraryPresentationContentResponse content) => content.Kind switch
    {
        "voicepacket" when !string.IsNullOrWhiteSpace(content.TtsDisplayName) => content.TtsDisplayName,
        "motion" when !string.IsNullOrWhiteSpace(content.GroupName) => content.GroupName,
        _ => string.Empty
    };

    /// <summary>
    /// Maps manifest item subtypes to the same kind strings that presentation contents use, so the
    /// comparison in CreateContents can match them; any other subtype maps to an empty string.
    /// </summary>
    private static string ResolveKind(MarketplaceDesktopManifestItemResponse item) => item switch
    {
        MarketplaceDesktopVrmManifestItemResponse => "vrmModel",
        MarketplaceDesktopVoiceManifestItemResponse => "voicepacket",
        MarketplaceDesktopMotionManifestItemResponse => "motion",
        _ => string.Empty
    };

    /// <summary>
    /// Voice items return TtsDisplayName unchanged, and a motion with a null GroupName yields an
    /// empty string.
    /// </summary>
    private static string ResolveManifestDetail(MarketplaceDesktopManifestItemResponse item) => item switch
    {
        MarketplaceDesktopVoiceManifestItemResponse voice => voice.TtsDisplayName,
        MarketplaceDesktopMotionManifestItemResponse motion => motion.GroupName ?? string.Empty,
        _ => string.Empty
    };
}
