// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class FrontendPages
{
    public static void MapFrontendPages(this WebApplication app)
    {
    }
}
