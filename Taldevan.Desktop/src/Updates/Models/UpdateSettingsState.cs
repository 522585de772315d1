namespace Taldevan.Desktop.Features.Updates.Models;

/// <summary>
/// Immutable settings record; with-expressions yield copies, so callers never mutate shared state.
/// </summary>
public sealed record UpdateSettingsState(
    string Channel,
    bool AutoCheckEnabled)
{
    public static UpdateSettingsState Default { get; } = new("stable", true);

    /// <summary>
    /// Returns a copy whose Channel passes through DaldalixUpdateChannels.Normalize; AutoCheckEnabled
    /// is kept unchanged.
    /// </summary>
    public UpdateSettingsState Normalize()
        => this with { Channel = DaldalixUpdateChannels.Normalize(Channel) };
}
