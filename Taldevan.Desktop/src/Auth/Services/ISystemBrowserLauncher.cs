/*
 * Abstracts opening a given URI, with no return value to report success.
 */
namespace Taldevan.Desktop.Features.Auth.Services;

public interface ISystemBrowserLauncher
{
    void Open(Uri uri);
}
