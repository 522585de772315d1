// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class AssetEndpoints
{
    public static void MapAssetEndpoints(this WebApplication app)
    {
    }
}
