// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class MarketplaceEndpoints
{
    public static void MapMarketplaceEndpoints(this WebApplication app)
    {
    }
}
