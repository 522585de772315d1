// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class VoicepacketEndpoints
{
    public static void MapVoicepacketEndpoints(this WebApplication app)
    {
    }
}
