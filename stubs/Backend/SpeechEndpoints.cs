// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class SpeechEndpoints
{
    public static void MapSpeechEndpoints(this WebApplication app)
    {
    }
}
