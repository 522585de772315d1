/*
 * Asserts that this build has the marketplace screen switched on.
 */
using Taldevan.Desktop;

namespace Taldevan.Tests.VoiceMarket;

public sealed class MarketplaceUiTests
{
    [Fact]
    public void This_build_ships_the_marketplace_screen() =>
        Assert.True(DaldalixDesktopProduct.IsMarketplaceUiEnabled());
}
