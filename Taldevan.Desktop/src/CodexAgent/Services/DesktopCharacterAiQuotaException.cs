using System.Net;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// A character AI call refused because the user's generation quota is used up.
/// </summary>
public sealed class DesktopCharacterAiQuotaException : DesktopCharacterAiException
{
    public DesktopCharacterAiQuotaException(
        string message,
        HttpStatusCode? statusCode = null,
        string? detail = null)
        : base(message, statusCode, detail)
    {
    }
}
