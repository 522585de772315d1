// Stand-in backend: the one local account that its sign-in page signs in (the fields the program
// reads as AuthenticatedUser). Made once from the user running the stand-in and kept in account.json.
namespace Taldevan.Stubs.Backend;

public sealed record StubAccount(
    Guid Id,
    string CognitoSub,
    string? CognitoUsername,
    string? Email,
    string? DisplayName,
    string? AvatarImageUrl)
{
    public static StubAccount Local(StubStore store)
        => store.Update("account.json", () => Create(Environment.UserName), account => account);

    private static StubAccount Create(string userName)
    {
        var id = Guid.NewGuid();
        return new StubAccount(id, $"local-{id:N}", userName, $"{userName}@localhost", userName, null);
    }
}
