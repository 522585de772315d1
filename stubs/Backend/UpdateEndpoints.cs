// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class UpdateEndpoints
{
    public static void MapUpdateEndpoints(this WebApplication app)
    {
    }
}
