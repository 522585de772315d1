using Taldevan.Shared.BackendDesktop.Memory;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class NoopDesktopMemoryClient : IDesktopMemoryClient
{
    public static NoopDesktopMemoryClient Instance { get; } = new();

    public Task<MemoryContextResponse> ComposeContextAsync(
        string accessToken,
        Guid characterId,
        MemoryContextRequest request,
        CancellationToken cancellationToken)
        => Task.FromResult(new MemoryContextResponse(null, Array.Empty<MemoryContextSectionDto>()));

    public Task EnqueueTurnsAsync(
        string accessToken,
        Guid characterId,
        MemoryTurnsRequest request,
        CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task<MemorySettingsResponse> GetSettingsAsync(
        string accessToken,
        Guid characterId,
        CancellationToken cancellationToken)
        => Task.FromResult(new MemorySettingsResponse(Array.Empty<MemorySettingDto>()));

    /// <summary>
    /// Echoes the requested settings as if they were saved, or returns an empty list when
    /// request.Settings is null. A null request throws when its Settings property is read.
    /// </summary>
    public Task<MemorySettingsResponse> PutSettingsAsync(
        string accessToken,
        Guid characterId,
        MemorySettingsUpsertRequest request,
        CancellationToken cancellationToken)
        => Task.FromResult(new MemorySettingsResponse(request.Settings ?? Array.Empty<MemorySettingDto>()));
}
