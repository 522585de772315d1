// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class ObservabilityEndpoints
{
    public static void MapObservabilityEndpoints(this WebApplication app)
    {
    }
}
