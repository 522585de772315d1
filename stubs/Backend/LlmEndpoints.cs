// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class LlmEndpoints
{
    public static void MapLlmEndpoints(this WebApplication app)
    {
    }
}
