// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class BillingEndpoints
{
    public static void MapBillingEndpoints(this WebApplication app)
    {
    }
}
