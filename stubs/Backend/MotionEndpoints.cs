// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class MotionEndpoints
{
    public static void MapMotionEndpoints(this WebApplication app)
    {
    }
}
