/*
 * Three outcomes of loading stored token secrets: loaded, not found, or unavailable.
 */
namespace Taldevan.Desktop.Features.Auth.Services;

public enum AuthTokenSecretLoadStatus
{
    Loaded,
    NotFound,
    Unavailable
}
