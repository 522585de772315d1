namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Id is declared first, so it is the default value of an unset kind.
/// </summary>
public enum MotionAssetIdentityKeyKind
{
    Id,
    Path,
    AssetId,
    MotionId,
    MarketplaceItem
}
