/*
 * Checks already-deserialized marketplace API responses before the desktop app uses them, by
 * walking each response object and throwing MarketplaceDesktopContractException for the first
 * field that breaks the expected shape. The public Validate overloads are the entry points, one
 * per response type; they descend into private Validate overloads for nested products, releases,
 * presentations and manifest items. Those in turn rely on small Require helpers that all end in
 * Invalid, so checking stops at the first bad field and the exception message names its JSON-style
 * path. The only shared state is the read-only sets of allowed values and forbidden header names.
 */
using Taldevan.Desktop.Features.Marketplace.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Taldevan.Desktop.Features.Marketplace.Services;

internal static class MarketplaceDesktopContract
{
    /// <summary>
    /// Allowed values for the string enums below are compared ordinally, so matching is
    /// case-sensitive: "vrm" passes while "VRM" fails RequireKnown.
    /// </summary>
    private static readonly HashSet<string> Categories = new(StringComparer.Ordinal) { "vrm", "voice", "motion" };
    private static readonly HashSet<string> AccessStatuses = new(StringComparer.Ordinal) { "available", "revoked", "distributionBlocked", "globalDistributionBlocked" };
    private static readonly HashSet<string> ProductStates = new(StringComparer.Ordinal) { "onSale", "salesPaused", "retired", "adminHidden", "adminSuspended", "removed", "sellerUnavailable" };
    private static readonly HashSet<string> AcquisitionKinds = new(StringComparer.Ordinal) { "free", "stripePurchase", "adminGrant" };
    /// <summary>
    /// Header names are matched case-insensitively here, so "authorization" is caught as well as
    /// "Authorization".
    /// </summary>
    private static readonly HashSet<string> ForbiddenReadHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "Cookie", "Host", "Proxy-Authorization", "Connection", "Content-Length", "Transfer-Encoding",
        "Upgrade", "TE", "Trailer", "Forwarded", "Via", "Origin"
    };

    public static void Validate(MarketplaceDesktopLibraryProductListResponse value)
    {
        // Null-checking the list first matters because the Select on the next line would otherwise
        // throw a framework exception instead of a contract error.
        Require(value.Items, "items");
        // Uniqueness is checked across the whole list before any item is inspected, so a duplicate
        // or empty product id is reported ahead of any field error in the items.
        RequireUnique(value.Items.Select(item => item.ProductId), "productId");
        foreach (var item in value.Items)
        {
            RequireId(item.ProductId, "productId");
            RequireKnown(item.Category, Categories, "category");
            RequireText(item.Title, "title");
            ValidateOptionalHttpsUrl(item.CoverImageUrl, "coverImageUrl");
            RequireKnown(item.AccessStatus, AccessStatuses, "accessStatus");
            RequireId(item.AcquiredReleaseId, "acquiredReleaseId");
            ValidateOptional(item.CurrentRelease);
            ValidateOptional(item.LatestApprovedRelease);
            ValidateOptional(item.LatestAvailableRelease);
        }
    }

    public static void Validate(MarketplaceLibraryDetailsResponse value, Guid expectedProductId)
    {
        RequireId(value.AcquisitionId, "acquisitionId");
        RequireText(value.DisplayOrderId, "displayOrderId");
        Require(value.Product, "product");
        // The product must be the one the caller asked for; the id is compared before the nested
        // product is validated in depth.
        if (value.Product.Id != expectedProductId) Invalid("product.id");
        Validate(value.Product);
        RequireKnown(value.AcquisitionKind, AcquisitionKinds, "acquisitionKind");
        Validate(value.AcquiredRelease);
        ValidateOptional(value.CurrentRelease);
        ValidateOptional(value.LatestAvailableRelease);
        RequireKnown(value.ProductState, ProductStates, "productState");
        RequireKnown(value.AccessStatus, AccessStatuses, "accessStatus");
        RequireId(value.AcquiredListingRevisionId, "acquiredListingRevisionId");
        Validate(value.ListedPriceAtAcquisition);
        // Zero is allowed, so an acquisition with nothing charged passes; only negative amounts
        // fail.
        if (value.ChargedAmount < 0) Invalid("chargedAmount");
        Validate(value.PresentationAtAcquisition);
        // Unlike PresentationAtAcquisition, the current presentation may be absent and is only
        // validated when present.
        if (value.CurrentPresentation is not null) Validate(value.CurrentPresentation);
        Require(value.Releases, "releases");
        RequireUnique(value.Releases.Select(release => release.Id), "releases.id");
        foreach (var release in value.Releases) Validate(release);
        Require(value.Support, "support");
        RequireText(value.Support.ReferenceId, "support.referenceId");
    }

    public static void Validate(MarketplaceDesktopProductReleasesResponse value, Guid expectedProductId)
    {
        if (value.ProductId != expectedProductId) Invalid("productId");
        Require(value.Releases, "releases");
        RequireUnique(value.Releases.Select(release => release.Id), "releases.id");
        foreach (var release in value.Releases) Validate(release);
        // Each pointer to a "latest" release, when given, must name one of the releases in this
        // same response, so the UI can resolve it without a further request.
        RequireOptionalMember(value.LatestApprovedReleaseId, value.Releases, "latestApprovedReleaseId");
        RequireOptionalMember(value.LatestAvailableReleaseId, value.Releases, "latestAvailableReleaseId");
    }

    public static void Validate(
        MarketplaceDesktopReleaseManifestResponse value,
        Guid expectedProductId,
        Guid expectedReleaseId)
    {
        if (value.SchemaVersion < 1) Invalid("schemaVersion");
        if (value.ProductId != expectedProductId) Invalid("productId");
        Require(value.Release, "release");
        Validate(value.Release);
        // Beyond matching the requested id, the release must also report CanDownload, otherwise
        // the manifest is rejected as a whole.
        if (value.Release.Id != expectedReleaseId || !value.Release.CanDownload) Invalid("release");
        RequireSha256(value.ManifestSha256Hex, "manifestSha256Hex");
        Require(value.Items, "items");
        // A manifest must list at least one item; every other list in these responses may be
        // empty.
        if (value.Items.Count == 0) Invalid("items");
        RequireUnique(value.Items.Select(item => item.Id), "items.id");
        foreach (var item in value.Items) Validate(item);
    }

    public static void Validate(
        MarketplaceDesktopReadUrlResponse value,
        Guid expectedReleaseId,
        Guid expectedItemId,
        string expectedChecksum,
        DateTimeOffset currentUtc)
    {
        RequireId(value.ProductId, "productId");
        if (value.ReleaseId != expectedReleaseId) Invalid("releaseId");
        if (value.ItemId != expectedItemId) Invalid("itemId");
        // The method must be exactly "GET", uppercase, because the comparison is ordinal.
        if (!string.Equals(value.Method, "GET", StringComparison.Ordinal)) Invalid("method");
        // Signed read URLs usually carry their signature in the query string, so queries are
        // allowed here while user info and fragments are still rejected.
        ValidateHttpsUrl(value.Url, "url", allowQuery: true);
        Require(value.RequiredHeaders, "requiredHeaders");
        ValidateReadHeaders(value.RequiredHeaders);
        // Expiry is measured against the caller-supplied currentUtc rather than the system clock;
        // an expiry equal to currentUtc already counts as expired.
        if (value.ExpiresAt <= currentUtc) Invalid("expiresAt");
        RequireText(value.ContentType, "contentType");
        if (value.SizeBytes <= 0) Invalid("sizeBytes");
        RequireSha256(value.ChecksumSha256Hex, "checksumSha256Hex");
        // The returned checksum must equal the one the caller expects from the manifest; the
        // ordinal comparison means expectedChecksum must also be lowercase hex, since
        // RequireSha256 has already forced this value to lowercase.
        if (!string.Equals(value.ChecksumSha256Hex, expectedChecksum, StringComparison.Ordinal)) Invalid("checksumSha256Hex");
    }

    private static void Validate(MarketplaceDesktopManifestItemResponse value)
    {
        RequireId(value.Id, "items.id");
        RequireText(value.DisplayName, "items.displayName");
        RequireText(value.ContentType, "items.contentType");
        // SizeBytes must be at least 1, while SortOrder may be 0; both failures share the single
        // "items" name.
        if (value.SizeBytes <= 0 || value.SortOrder < 0) Invalid("items");
        RequireSha256(value.ChecksumSha256Hex, "items.checksumSha256Hex");
        // The concrete item subtype decides which extra fields are required; VRM items need
        // nothing beyond the common fields, and any other subtype fails as an unknown kind.
        switch (value)
        {
            case MarketplaceDesktopVrmManifestItemResponse:
                break;
            case MarketplaceDesktopVoiceManifestItemResponse voice:
                RequireText(voice.TtsKind, "items.ttsKind");
                RequireText(voice.TtsDisplayName, "items.ttsDisplayName");
                break;
            case MarketplaceDesktopMotionManifestItemResponse motion:
                // A motion must have a positive length, while its group name and motion key may be
                // null but not blank.
                if (motion.DurationMilliseconds <= 0) Invalid("items.durationMilliseconds");
                RequireOptionalText(motion.GroupName, "items.groupName");
                RequireOptionalText(motion.MotionKey, "items.motionKey");
                break;
            default:
                Invalid("items.kind");
                break;
        }
    }

    private static void Validate(MarketplaceDesktopReleaseSummaryResponse value)
    {
        RequireId(value.Id, "release.id");
        if (value.VersionNumber <= 0) Invalid("release.versionNumber");
        RequireText(value.VersionLabel, "release.versionLabel");
        RequireOptionalText(value.ReleaseNotes, "release.releaseNotes");
        // Status and distribution status are closed sets checked with pattern matching, so a null
        // or differently cased string fails.
        if (value.Status is not ("published" or "superseded")) Invalid("release.status");
        if (value.DistributionStatus is not ("available" or "blocked")) Invalid("release.distributionStatus");
        // A PublishedAt equal to the type's default value is treated as missing.
        if (value.PublishedAt == default) Invalid("release.publishedAt");
    }

    private static void ValidateOptional(MarketplaceDesktopReleaseSummaryResponse? value)
    {
        if (value is not null) Validate(value);
    }

    private static void Validate(MarketplaceLibraryProductResponse value)
    {
        RequireId(value.Id, "product.id");
        RequireOptionalText(value.Slug, "product.slug");
        RequireKnown(value.Category, Categories, "product.category");
        RequireText(value.Title, "product.title");
        RequireText(value.TitleAtAcquisition, "product.titleAtAcquisition");
        RequireOptionalText(value.ShortDescription, "product.shortDescription");
        // The cover image is optional, but when present it must have an https URL and positive
        // dimensions.
        if (value.CoverImage is not null) Validate(value.CoverImage);
        Validate(value.Seller);
    }

    private static void Validate(MarketplaceImageResponse value)
    {
        RequireId(value.Id, "image.id");
        ValidateHttpsUrl(value.Url, "image.url", allowQuery: true);
        if (value.Width <= 0 || value.Height <= 0) Invalid("image.size");
    }

    private static void Validate(MarketplaceSellerResponse value)
    {
        RequireText(value.DisplayName, "seller.displayName");
        RequireOptionalText(value.ProfileSlug, "seller.profileSlug");
    }

    private static void Validate(MarketplaceMoneyResponse value)
    {
        RequireText(value.AssetCode, "money.assetCode");
        if (value.Amount < 0) Invalid("money.amount");
        RequireText(value.PriceVersion, "money.priceVersion");
    }

    private static void Validate(MarketplaceLibraryReleaseResponse value)
    {
        RequireId(value.Id, "release.id");
        if (value.VersionNumber <= 0) Invalid("release.versionNumber");
        RequireText(value.VersionLabel, "release.versionLabel");
        RequireOptionalText(value.ReleaseNotes, "release.releaseNotes");
        if (value.Status is not ("published" or "superseded")) Invalid("release.status");
        if (value.DistributionStatus is not ("available" or "blocked")) Invalid("release.distributionStatus");
        if (value.PublishedAt == default) Invalid("release.publishedAt");
    }

    private static void ValidateOptional(MarketplaceLibraryReleaseResponse? value)
    {
        if (value is not null) Validate(value);
    }

    private static void Validate(MarketplaceLibraryPresentationResponse value)
    {
        RequireId(value.ListingRevisionId, "presentation.listingRevisionId");
        RequireId(value.ReleaseId, "presentation.releaseId");
        RequireText(value.Title, "presentation.title");
        RequireText(value.ShortDescription, "presentation.shortDescription");
        Validate(value.Seller);
        Require(value.Media, "presentation.media");
        RequireUnique(value.Media.Select(media => media.Id), "presentation.media.id");
        foreach (var media in value.Media)
        {
            RequireId(media.Id, "presentation.media.id");
            RequireText(media.Role, "presentation.media.role");
            RequireText(media.Kind, "presentation.media.kind");
            ValidateOptionalHttpsUrl(media.Url, "presentation.media.url");
            ValidateOptionalHttpsUrl(media.ThumbnailUrl, "presentation.media.thumbnailUrl");
            RequireOptionalText(media.UnavailableReason, "presentation.media.unavailableReason");
            // DurationMilliseconds is nullable: the `is <= 0` pattern lets null through but
            // rejects zero or negative values, so still images pass while a video with zero length
            // fails.
            if (media.Width <= 0 || media.Height <= 0 || media.SortOrder < 0 || media.DurationMilliseconds is <= 0)
                Invalid("presentation.media");
        }
        Require(value.Contents, "presentation.contents");
        RequireUnique(value.Contents.Select(content => content.Id), "presentation.contents.id");
        foreach (var content in value.Contents)
        {
            RequireId(content.Id, "presentation.contents.id");
            // The content kinds form their own closed set; the names differ from the product
            // categories ("voicepacket", "vrmModel"), so the two sets are not interchangeable.
            if (content.Kind is not ("vrmModel" or "voicepacket" or "motion")) Invalid("presentation.contents.kind");
            RequireText(content.DisplayName, "presentation.contents.displayName");
            RequireOptionalText(content.GroupName, "presentation.contents.groupName");
            RequireOptionalText(content.TtsKind, "presentation.contents.ttsKind");
            RequireOptionalText(content.TtsDisplayName, "presentation.contents.ttsDisplayName");
            ValidateOptionalHttpsUrl(content.SampleAudioUrl, "presentation.contents.sampleAudioUrl");
            RequireOptionalText(content.SampleUnavailableReason, "presentation.contents.sampleUnavailableReason");
            if (content.SortOrder < 0) Invalid("presentation.contents.sortOrder");
        }
        Require(value.Description, "presentation.description");
        RequireText(value.Description.Format, "presentation.description.format");
        Require(value.Description.Body, "presentation.description.body");
        Require(value.Description.ImageMediaIds, "presentation.description.imageMediaIds");
        // Every image id referenced from the description must be one of the presentation's media
        // ids and not empty; an empty reference list passes.
        var mediaIds = value.Media.Select(media => media.Id).ToHashSet();
        if (value.Description.ImageMediaIds.Any(id => id == Guid.Empty || !mediaIds.Contains(id)))
            Invalid("presentation.description.imageMediaIds");
    }

    private static void ValidateReadHeaders(IReadOnlyDictionary<string, string> headers)
    {
        // Names are collected case-insensitively, so "Accept" and "accept" in the same dictionary
        // count as a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in headers)
        {
            // A header fails if it is repeated, is not a valid HTTP token, is a forbidden or
            // X-Forwarded- name, or has a null value or a CR or LF in it; the CR/LF check stops a
            // value from splitting into extra header lines.
            if (!names.Add(name) || !IsHttpToken(name) || ForbiddenReadHeaders.Contains(name)
                || name.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase)
                || value is null || value.Contains('\r', StringComparison.Ordinal) || value.Contains('\n', StringComparison.Ordinal))
                Invalid("requiredHeaders");
        }
    }

    /// <summary>
    /// Implements the HTTP token character set: ASCII letters, digits and the listed symbols. An
    /// empty name, or one with a space or colon such as "X Custom", is rejected.
    /// </summary>
    private static bool IsHttpToken(string value) => value.Length > 0 && value.All(character =>
        char.IsAsciiLetterOrDigit(character)
        || character is '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or '-' or '.' or '^' or '_' or '`' or '|' or '~');

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; null gives a null length and so false, and
    /// uppercase digits such as "AB" fail.
    /// </summary>
    public static bool IsSha256(string? value) => value?.Length == 64 && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static void RequireOptionalMember(
        Guid? id,
        IReadOnlyList<MarketplaceDesktopReleaseSummaryResponse> releases,
        string name)
    {
        // A null id passes. For a given id, Guid.Empty fails, and so does an id that matches no
        // release; with an empty release list, All returns true, so any given id fails.
        if (id is { } value && (value == Guid.Empty || releases.All(release => release.Id != value))) Invalid(name);
    }

    private static void ValidateOptionalHttpsUrl(string? value, string name)
    {
        if (value is not null) ValidateHttpsUrl(value, name, allowQuery: true);
    }

    private static void ValidateHttpsUrl(string value, string name, bool allowQuery)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)
            || (!allowQuery && !string.IsNullOrEmpty(uri.Query)))
        {
            Invalid(name);
        }
    }

    private static void RequireKnown(string value, IReadOnlySet<string> supported, string name)
    {
        // A null value is never in the set, so a missing enum string fails here just as an unknown
        // one does.
        if (!supported.Contains(value)) Invalid(name);
    }

    private static void RequireText(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) Invalid(name);
    }

    private static void RequireOptionalText(string? value, string name)
    {
        // Null means "absent" and passes, but an empty or whitespace-only string fails.
        if (value is not null && string.IsNullOrWhiteSpace(value)) Invalid(name);
    }

    private static void RequireSha256(string? value, string name)
    {
        if (!IsSha256(value)) Invalid(name);
    }

    private static void RequireId(Guid value, string name)
    {
        if (value == Guid.Empty) Invalid(name);
    }

    private static void Require<T>(T? value, string name)
    {
        if (value is null) Invalid(name);
    }

    private static void RequireUnique(IEnumerable<Guid> values, string name)
    {
        var seen = new HashSet<Guid>();
        // Any stops at the first empty or repeated id; for [a, b, a], the third Add returns false
        // and validation fails. An empty sequence passes.
        if (values.Any(value => value == Guid.Empty || !seen.Add(value))) Invalid(name);
    }

    /// <summary>
    /// Every failed check ends here, so validation stops at the first bad field, and the message
    /// carries its path, such as "release.versionNumber".
    /// </summary>
    private static void Invalid(string name) => throw new MarketplaceDesktopContractException($"Marketplace APIの{name}が不正です。");
}
