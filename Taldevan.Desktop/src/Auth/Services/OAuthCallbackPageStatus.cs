/*
 * Internal three-state outcome of an OAuth callback page: success, canceled, or error.
 */
namespace Taldevan.Desktop.Features.Auth.Services;

internal enum OAuthCallbackPageStatus
{
    Success,
    Canceled,
    Error
}
