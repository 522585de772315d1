/*
 * Exception types for motion catalog failures. The base constructor builds Message as "operation:
 * detail" when a detail is given. Each subclass fixes the HTTP status: 409, 401, 403 or 404, while
 * the validation type takes any status from the caller. FormatStatusMessage turns an exception
 * into one short status line. It shows the operation text with the numeric status when a status
 * exists, and otherwise the operation text with any detail.
 */
using System;
using System.Net;

namespace Taldevan.Desktop.Features.Motion.Services;

public class DesktopMotionCatalogException : Exception
{
    // 中文注释：catalog 异常同时保留用户可见 operation message、HTTP status 和后端 detail。
    public DesktopMotionCatalogException(
        string message,
        HttpStatusCode? statusCode = null,
        string? detail = null,
        string? errorCode = null)
        : base(FormatExceptionMessage(message, detail))
    {
        OperationMessage = message;
        StatusCode = statusCode;
        Detail = detail;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// This overload sets no status, detail or error code and keeps Message unchanged. With no
    /// fallback, FormatStatusMessage then returns only the operation text.
    /// </summary>
    public DesktopMotionCatalogException(string message, Exception innerException)
        : base(message, innerException)
    {
        OperationMessage = message;
    }

    public string OperationMessage { get; }

    public HttpStatusCode? StatusCode { get; }

    public string? Detail { get; }

    public string? ErrorCode { get; }

    public string FormatStatusMessage(string? fallbackOperationMessage)
    {
        // A null or whitespace fallback keeps the stored OperationMessage; any other fallback
        // replaces it in the output.
        var operationMessage = string.IsNullOrWhiteSpace(fallbackOperationMessage)
            ? OperationMessage
            : fallbackOperationMessage;

        if (StatusCode is { } statusCode)
        {
            // A status always wins and Detail is dropped, with no space before the parenthesis:
            // operation "Load sets" with 404 gives "Load sets(404)".
            return $"{operationMessage}({(int)statusCode})";
        }

        var detail = Detail;
        // With no Detail, recover it from Message. When the prefix is the stored operation text,
        // this yields the inner part again; a Message equal to the operation text adds no detail;
        // otherwise the whole Message is kept.
        if (string.IsNullOrWhiteSpace(detail)
            && !string.Equals(Message, operationMessage, StringComparison.Ordinal))
        {
            detail = StripOperationPrefix(Message, operationMessage);
        }

        return string.IsNullOrWhiteSpace(detail)
            ? operationMessage
            : $"{operationMessage}: {detail}";
    }

    private static string FormatExceptionMessage(string message, string? detail)
    {
        // A whitespace-only detail counts as absent, so Message is then just the operation text.
        return string.IsNullOrWhiteSpace(detail)
            ? message
            : $"{message}: {detail}";
    }

    private static string StripOperationPrefix(string message, string operationMessage)
    {
        // With operation "Save" the prefix is "Save: ", and "Save: disk full" becomes "disk full".
        // The check is ordinal, so "save: disk full" comes back whole.
        var prefix = $"{operationMessage}: ";
        return message.StartsWith(prefix, StringComparison.Ordinal)
            ? message[prefix.Length..]
            : message;
    }
}

public class DesktopMotionCatalogConflictException : DesktopMotionCatalogException
{
    /// <summary>
    /// Chains to the three-argument overload with a null error code, so the status is still 409.
    /// </summary>
    public DesktopMotionCatalogConflictException(string message, string? detail = null)
        : this(message, null, detail)
    {
    }

    public DesktopMotionCatalogConflictException(
        string message,
        string? errorCode,
        string? detail)
        : base(message, HttpStatusCode.Conflict, detail, errorCode)
    {
    }
}

public sealed class DesktopMotionSetRevisionConflictException : DesktopMotionCatalogConflictException
{
    /// <summary>
    /// The fixed error code lets callers tell a revision conflict from other 409s by ErrorCode as
    /// well as by type.
    /// </summary>
    public DesktopMotionSetRevisionConflictException(string message, string? detail = null)
        : base(message, "motion_set_revision_conflict", detail)
    {
    }
}

public sealed class DesktopMotionCatalogAuthenticationException : DesktopMotionCatalogException
{
    public DesktopMotionCatalogAuthenticationException(
        string message,
        string? errorCode,
        string? detail)
        : base(message, HttpStatusCode.Unauthorized, detail, errorCode)
    {
    }
}

public sealed class DesktopMotionCatalogAccessDeniedException : DesktopMotionCatalogException
{
    public DesktopMotionCatalogAccessDeniedException(
        string message,
        string? errorCode,
        string? detail)
        : base(message, HttpStatusCode.Forbidden, detail, errorCode)
    {
    }
}

public sealed class DesktopMotionCatalogNotFoundException : DesktopMotionCatalogException
{
    public DesktopMotionCatalogNotFoundException(
        string message,
        string? errorCode,
        string? detail)
        : base(message, HttpStatusCode.NotFound, detail, errorCode)
    {
    }
}

public sealed class DesktopMotionCatalogValidationException : DesktopMotionCatalogException
{
    /// <summary>
    /// Unlike its siblings, this type takes its status from the caller, so StatusCode may be any
    /// value passed in.
    /// </summary>
    public DesktopMotionCatalogValidationException(
        string message,
        HttpStatusCode statusCode,
        string? errorCode,
        string? detail)
        : base(message, statusCode, detail, errorCode)
    {
    }
}
