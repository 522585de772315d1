/*
 * Gives each kind of voice-access failure its own exception type, all deriving from one abstract
 * base over InvalidOperationException, so callers can catch them together or one by one.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

public abstract class VoiceAccessException : InvalidOperationException
{
    protected VoiceAccessException(string message)
        : base(message)
    {
    }
}

public sealed class VoiceAuthenticationRequiredException : VoiceAccessException
{
    public VoiceAuthenticationRequiredException(string message)
        : base(message)
    {
    }
}

public sealed class VoiceSubscriptionRequiredException : VoiceAccessException
{
    public VoiceSubscriptionRequiredException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The retry delay and response detail are optional and stay null when not supplied.
/// </summary>
public sealed class VoiceRateLimitException : VoiceAccessException
{
    public VoiceRateLimitException(string message, TimeSpan? retryAfter, string? responseDetail = null)
        : base(message)
    {
        RetryAfter = retryAfter;
        ResponseDetail = responseDetail;
    }

    public TimeSpan? RetryAfter { get; }

    public string? ResponseDetail { get; }
}
