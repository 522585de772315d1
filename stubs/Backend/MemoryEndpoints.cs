// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class MemoryEndpoints
{
    public static void MapMemoryEndpoints(this WebApplication app)
    {
    }
}
