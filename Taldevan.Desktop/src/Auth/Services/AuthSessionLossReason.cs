/*
 * Lists four reasons a signed-in session can end, from explicit logout to a rejected refresh.
 */
namespace Taldevan.Desktop.Features.Auth.Services;

public enum AuthSessionLossReason
{
    ExplicitLogout,
    LoginCanceled,
    MissingRefreshToken,
    RefreshRejected
}
