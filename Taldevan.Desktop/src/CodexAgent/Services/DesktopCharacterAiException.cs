using System.Net;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// A failed character AI call. StatusCode and Detail are null when the failure did not come from
/// a backend response.
/// </summary>
public class DesktopCharacterAiException : Exception
{
    public DesktopCharacterAiException(
        string message,
        HttpStatusCode? statusCode = null,
        string? detail = null)
        : base(message)
    {
        StatusCode = statusCode;
        Detail = detail;
    }

    public DesktopCharacterAiException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public HttpStatusCode? StatusCode { get; }

    public string? Detail { get; }
}
