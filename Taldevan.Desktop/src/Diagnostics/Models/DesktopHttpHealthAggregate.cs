namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>HTTP reliability aggregate for one dimension tuple.</summary>
internal sealed record DesktopHttpHealthAggregate(
    string EndpointGroup,
    string Method,
    string StatusClass,
    string Result,
    long RequestCount,
    double LatencyAverageMilliseconds,
    double LatencyMaximumMilliseconds,
    long NetworkErrorCount,
    long TimeoutCount,
    long InFlight);
