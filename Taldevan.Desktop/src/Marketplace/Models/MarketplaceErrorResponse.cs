/*
 * Error reply with a required code and message; every other member is optional and takes its
 * default, such as Retryable false, when the JSON leaves it out.
 */
namespace Taldevan.Desktop.Features.Marketplace.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Any JSON property with no matching member makes deserialization throw.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceErrorResponse(
    string Error,
    string Message,
    bool Retryable = false,
    IReadOnlyDictionary<string, string[]>? FieldErrors = null,
    string? TraceId = null,
    long? CurrentRevision = null,
    string? CurrentSubmissionStatus = null,
    MarketplaceCurrentPriceResponse? CurrentPrice = null,
    global::System.DateTimeOffset? ResetAt = null);
