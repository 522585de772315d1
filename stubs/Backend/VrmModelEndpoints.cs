// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class VrmModelEndpoints
{
    public static void MapVrmModelEndpoints(this WebApplication app)
    {
    }
}
