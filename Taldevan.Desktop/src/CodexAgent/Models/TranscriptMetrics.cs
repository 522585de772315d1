/*
 * Optional timing values plus model, effort and service-tier details for an entry; every field
 * defaults to null.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record TranscriptMetrics(
    long? FirstTokenMs = null,
    long? ResponseMs = null,
    long? TtsMs = null,
    string? Model = null,
    string? Effort = null,
    string? ServiceTier = null);
