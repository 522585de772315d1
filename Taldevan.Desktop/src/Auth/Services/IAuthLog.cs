/*
 * Abstracts a single sink that accepts plain-text authentication log messages.
 */
namespace Taldevan.Desktop.Features.Auth.Services;

public interface IAuthLog
{
    void Write(string message);
}
