/*
 * Time-limited URL for reading one official VRM model, valid until ExpiresAt.
 */
namespace Taldevan.Desktop.Features.Vrm.Models;

public sealed record OfficialVrmModelReadUrl(
    Guid VrmModelId,
    string Url,
    DateTimeOffset ExpiresAt);
