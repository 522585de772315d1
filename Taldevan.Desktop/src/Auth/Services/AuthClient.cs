/*
 * Declares the result of a sign-in, which pairs a session with a number, and the event data raised
 * when a session is lost.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;

namespace Taldevan.Desktop.Features.Auth.Services;

/// <summary>
/// The session and its epoch value travel together so a caller gets both from one result.
/// </summary>
public sealed record AuthLoginResult(AuthSession Session, long SessionEpoch);

public sealed class AuthSessionLostEventArgs : EventArgs
{
    /// <summary>
    /// The status code is optional and stays null when the caller gives only a reason.
    /// </summary>
    public AuthSessionLostEventArgs(AuthSessionLossReason reason, HttpStatusCode? statusCode = null)
    {
        Reason = reason;
        StatusCode = statusCode;
    }

    public AuthSessionLossReason Reason { get; }

    public HttpStatusCode? StatusCode { get; }
}
