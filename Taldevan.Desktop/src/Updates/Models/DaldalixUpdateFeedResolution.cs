/*
 * Immutable record bundling a resolved update feed's URL, channel, runtime and flags.
 */
namespace Taldevan.Desktop.Features.Updates.Models;

public sealed record DaldalixUpdateFeedResolution(
    string Url,
    string Channel,
    string RuntimeIdentifier,
    bool IsConfigured,
    bool IsChannelSelectable,
    string SourceLabel);
