using System.Net;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// A backend LLM chat call that failed; StatusCode is null when no HTTP response was received.
/// </summary>
public sealed class DesktopLlmChatException : Exception
{
    public DesktopLlmChatException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode? StatusCode { get; }
}
