// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class AuthEndpoints
{
    public static void MapAuthEndpoints(this WebApplication app)
    {
    }
}
