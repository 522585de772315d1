// Stand-in backend: to be written.
namespace Taldevan.Stubs.Backend;

public static class CharacterEndpoints
{
    public static void MapCharacterEndpoints(this WebApplication app)
    {
    }
}
