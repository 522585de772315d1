/*
 * Loads VAD settings synchronously and saves them asynchronously with cancellation.
 */
using Taldevan.Desktop.Features.VoiceInput.Models;

namespace Taldevan.Desktop.Features.VoiceInput.Services;

public interface IVadSettingsStore
{
    VadSettingsState Load();

    Task SaveAsync(VadSettingsState settings, CancellationToken cancellationToken);
}
