/*
 * Keeps the microphone and speaker pickers in the settings UI in step with snapshots from the
 * local agent, and sends the user's picks back to it. ApplyAgentSnapshot syncs the device lists,
 * rebuilds each option list (a system-default entry, one entry per device, and a placeholder for a
 * configured device that is absent) and records the agent-confirmed selection. When the user picks
 * an option, the change hook updates the working properties at once and starts an async apply.
 * That apply is serialized by a semaphore, skipped when a newer pick exists, and rolled back to
 * the confirmed selection on failure. A status generation shared by refresh and both applies lets
 * only the most recent operation clear or set the status text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Collections;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public sealed partial class AudioDeviceSettingsViewModel : ObservableObject
{
    /// <summary>
    /// SystemDefaultOptionLabel heads both option lists; FormatPhysicalDeviceLabel strips either
    /// suffix from incoming device labels and re-appends CurrentDefaultSuffix only for the current
    /// default device.
    /// </summary>
    private const string SystemDefaultOptionLabel = "システム既定に従う";
    private const string CurrentDefaultSuffix = "（現在の既定）";
    private const string LegacyDefaultSuffix = "（既定）";

    private readonly LocalAgentDaemon _agent;
    /// <summary>
    /// Passed to every agent call and gate wait, so shutdown surfaces as OperationCanceledException
    /// in the refresh and apply paths.
    /// </summary>
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// The backing lists are changed only through IncrementalCollectionSync.Apply and are exposed
    /// to the view through the read-only wrappers built in the constructor.
    /// </summary>
    private readonly ObservableCollection<MicrophoneDeviceView> _microphones = [];
    private readonly ObservableCollection<SpeakerDeviceView> _speakers = [];
    private readonly ObservableCollection<AudioDeviceOptionView> _microphoneOptions = [];
    private readonly ObservableCollection<AudioDeviceOptionView> _speakerOptions = [];
    /// <summary>
    /// One-slot gates let at most one microphone apply and one speaker apply talk to the agent at a
    /// time; queued older applies then find a newer generation and return without calling the
    /// agent.
    /// </summary>
    private readonly SemaphoreSlim _microphoneSelectionGate = new(1, 1);
    private readonly SemaphoreSlim _speakerSelectionGate = new(1, 1);
    /// <summary>
    /// True while this class itself assigns the selected options, so the change hooks do not echo a
    /// snapshot or a rollback back to the agent as a new user pick.
    /// </summary>
    private bool _suppressAgentUpdates;
    /// <summary>
    /// The confirmed fields hold the last selection known to the agent, from a snapshot or a
    /// successful apply, and are what a failed or canceled apply rolls back to.
    /// </summary>
    private string _confirmedMicrophoneDeviceId = string.Empty;
    private AudioDeviceSelectionMode _confirmedMicrophoneSelectionMode = AudioDeviceSelectionMode.SystemDefault;
    private AudioDeviceSelectionMode _confirmedSpeakerSelectionMode = AudioDeviceSelectionMode.SystemDefault;
    private string _confirmedSpeakerDeviceName = string.Empty;
    private int? _confirmedSpeakerDeviceNameOrdinal;
    /// <summary>
    /// Each user pick increments its counter and an apply acts only while its number is still the
    /// latest: pick A gets 1, pick B gets 2, and if A is still waiting on the gate it sees 2 != 1
    /// and returns.
    /// </summary>
    private int _microphoneSelectionGeneration;
    private int _speakerSelectionGeneration;
    /// <summary>
    /// Interlocked.Increment never hands out 0 here, so an operation whose local status generation
    /// is still 0 never took the status and cannot touch it.
    /// </summary>
    private int _statusGeneration;

    public AudioDeviceSettingsViewModel(LocalAgentDaemon agent, CancellationToken shutdownToken)
    {
        _agent = agent;
        _shutdownToken = shutdownToken;
        Microphones = new ReadOnlyObservableCollection<MicrophoneDeviceView>(_microphones);
        Speakers = new ReadOnlyObservableCollection<SpeakerDeviceView>(_speakers);
        MicrophoneOptions = new ReadOnlyObservableCollection<AudioDeviceOptionView>(_microphoneOptions);
        SpeakerOptions = new ReadOnlyObservableCollection<AudioDeviceOptionView>(_speakerOptions);
    }

    public ReadOnlyObservableCollection<MicrophoneDeviceView> Microphones { get; }
    public ReadOnlyObservableCollection<SpeakerDeviceView> Speakers { get; }
    public ReadOnlyObservableCollection<AudioDeviceOptionView> MicrophoneOptions { get; }
    public ReadOnlyObservableCollection<AudioDeviceOptionView> SpeakerOptions { get; }

    [ObservableProperty] private MicrophoneDeviceView? _selectedMicrophone;
    [ObservableProperty] private SpeakerDeviceView? _selectedSpeaker;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedMicrophoneLabel))] private AudioDeviceOptionView? _selectedMicrophoneOption;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedSpeakerLabel))] private AudioDeviceOptionView? _selectedSpeakerOption;
    [ObservableProperty] private AudioDeviceSelectionMode _microphoneSelectionMode;
    [ObservableProperty] private AudioDeviceSelectionMode _speakerSelectionMode;
    [ObservableProperty] private string _selectedMicrophoneDeviceId = string.Empty;
    [ObservableProperty] private string _selectedSpeakerDeviceName = string.Empty;
    [ObservableProperty] private int? _selectedSpeakerDeviceNameOrdinal;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentMicrophoneLabel))] private string _effectiveMicrophoneDeviceLabel = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentSpeakerLabel))] private string _effectiveSpeakerDeviceLabel = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRefreshProgressVisible)), NotifyPropertyChangedFor(nameof(IsRefreshErrorVisible))] private bool _isRefreshError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRefreshProgressVisible)), NotifyPropertyChangedFor(nameof(IsRefreshErrorVisible))] private string _refreshStatusText = string.Empty;
    [ObservableProperty] private bool _isRefreshing;

    /// <summary>
    /// With non-blank status text exactly one of these is true, chosen by IsRefreshError; blank
    /// text hides both.
    /// </summary>
    public bool IsRefreshProgressVisible => !IsRefreshError && !string.IsNullOrWhiteSpace(RefreshStatusText);
    public bool IsRefreshErrorVisible => IsRefreshError && !string.IsNullOrWhiteSpace(RefreshStatusText);
    public string SelectedMicrophoneLabel => SelectedMicrophoneOption is null ? "マイク未選択" : $"マイク: {SelectedMicrophoneOption.Label}";
    public string SelectedSpeakerLabel => SelectedSpeakerOption is null ? "スピーカー未選択" : $"スピーカー: {SelectedSpeakerOption.Label}";
    public string CurrentMicrophoneLabel => string.IsNullOrWhiteSpace(EffectiveMicrophoneDeviceLabel) ? "現在の入力先: 利用可能なデバイスがありません" : $"現在の入力先: {EffectiveMicrophoneDeviceLabel}";
    public string CurrentSpeakerLabel => string.IsNullOrWhiteSpace(EffectiveSpeakerDeviceLabel) ? "現在の出力先: 利用可能なデバイスがありません" : $"現在の出力先: {EffectiveSpeakerDeviceLabel}";

    /// <summary>
    /// Order matters here: devices are synced before SelectedMicrophone and SelectedSpeaker are
    /// looked up, and option lists are rebuilt before the selected options are searched in them.
    /// The whole body runs with updates suppressed, so setting the selected options does not send
    /// the snapshot's own selection back to the agent.
    /// </summary>
    public void ApplyAgentSnapshot(AgentSnapshot snapshot)
    {
        _suppressAgentUpdates = true;
        try
        {
            IncrementalCollectionSync.Apply(_microphones, snapshot.Microphones);
            IncrementalCollectionSync.Apply(_speakers, snapshot.Speakers);
            MicrophoneSelectionMode = snapshot.MicrophoneSelectionMode;
            SpeakerSelectionMode = snapshot.SpeakerSelectionMode;
            SelectedMicrophoneDeviceId = snapshot.SelectedMicrophoneDeviceId;
            SelectedSpeakerDeviceName = snapshot.SelectedSpeakerDeviceName;
            SelectedSpeakerDeviceNameOrdinal = snapshot.SelectedSpeakerDeviceNameOrdinal;
            EffectiveMicrophoneDeviceLabel = snapshot.EffectiveMicrophoneDeviceLabel;
            EffectiveSpeakerDeviceLabel = snapshot.EffectiveSpeakerDeviceLabel;
            // Overwriting the confirmed values makes a later rollback return to this snapshot's
            // state.
            _confirmedMicrophoneSelectionMode = snapshot.MicrophoneSelectionMode;
            _confirmedMicrophoneDeviceId = snapshot.SelectedMicrophoneDeviceId;
            _confirmedSpeakerSelectionMode = snapshot.SpeakerSelectionMode;
            _confirmedSpeakerDeviceName = snapshot.SelectedSpeakerDeviceName;
            _confirmedSpeakerDeviceNameOrdinal = snapshot.SelectedSpeakerDeviceNameOrdinal;
            // Null when the selected id is empty or names no current microphone, such as in
            // system-default mode or while the device is disconnected.
            SelectedMicrophone = _microphones.FirstOrDefault(device => string.Equals(device.DeviceId, SelectedMicrophoneDeviceId, StringComparison.Ordinal));
            SelectedSpeaker = FindSelectedSpeaker();
            ApplyMicrophoneOptions(snapshot);
            ApplySpeakerOptions(snapshot);
            SelectedMicrophoneOption = FindSelectedMicrophoneOption();
            SelectedSpeakerOption = FindSelectedSpeakerOption();
        }
        finally
        {
            _suppressAgentUpdates = false;
        }
    }

    /// <summary>
    /// Disabled while IsRefreshing is true. The method takes a status generation and shows progress
    /// text. Success and shutdown cancellation clear that text, and any other exception, including
    /// a cancellation not caused by shutdown, shows an error; both happen only if no later
    /// operation has taken the status since.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshAudioDevices))]
    private async Task RefreshAudioDevicesAsync()
    {
        var statusGeneration = Interlocked.Increment(ref _statusGeneration);
        IsRefreshing = true;
        IsRefreshError = false;
        RefreshStatusText = "音声デバイスを再読み込みしています…";
        try
        {
            await _agent.RefreshAudioDevicesAsync(_shutdownToken);
            ClearStatusIfCurrent(statusGeneration);
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
            ClearStatusIfCurrent(statusGeneration);
        }
        catch
        {
            SetErrorStatusIfCurrent(statusGeneration, "音声デバイスを再読み込みできませんでした。");
        }
        finally
        {
            // Resetting this re-enables the command through OnIsRefreshingChanged.
            IsRefreshing = false;
        }
    }

    private bool CanRefreshAudioDevices() => !IsRefreshing;

    /// <summary>
    /// Speakers are matched by name, ignoring case, plus an ordinal that tells same-named devices
    /// apart. With an ordinal set, both must match and the result is null when none does, with no
    /// fallback to the name alone; without one, the first device with that name wins.
    /// </summary>
    private SpeakerDeviceView? FindSelectedSpeaker()
    {
        if (SelectedSpeakerDeviceNameOrdinal is { } nameOrdinal)
        {
            return _speakers.FirstOrDefault(device =>
                string.Equals(device.DeviceName, SelectedSpeakerDeviceName, StringComparison.OrdinalIgnoreCase) &&
                device.NameOrdinal == nameOrdinal);
        }

        return _speakers.FirstOrDefault(device => string.Equals(device.DeviceName, SelectedSpeakerDeviceName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// System-default mode picks the entry flagged IsSystemDefault; any other mode picks the
    /// specific entry whose id matches exactly, which may be the unavailable placeholder.
    /// </summary>
    private AudioDeviceOptionView? FindSelectedMicrophoneOption()
    {
        return MicrophoneSelectionMode switch
        {
            AudioDeviceSelectionMode.SystemDefault => _microphoneOptions.FirstOrDefault(option => option.IsSystemDefault),
            _ => _microphoneOptions.FirstOrDefault(option =>
                option.SelectionMode == AudioDeviceSelectionMode.SpecificDevice &&
                string.Equals(option.DeviceId, SelectedMicrophoneDeviceId, StringComparison.Ordinal))
        };
    }

    /// <summary>
    /// In specific mode the exact name-and-ordinal entry is tried first, then the first entry with
    /// that name regardless of ordinal. For example, a configured "Speakers" with ordinal 2 matches
    /// an entry "speakers" with ordinal 1 when no ordinal-2 entry exists.
    /// </summary>
    private AudioDeviceOptionView? FindSelectedSpeakerOption()
    {
        if (SpeakerSelectionMode == AudioDeviceSelectionMode.SystemDefault)
        {
            return _speakerOptions.FirstOrDefault(option => option.IsSystemDefault);
        }

        if (SelectedSpeakerDeviceNameOrdinal is { } nameOrdinal)
        {
            var exact = _speakerOptions.FirstOrDefault(option =>
                option.SelectionMode == AudioDeviceSelectionMode.SpecificDevice &&
                string.Equals(option.DeviceName, SelectedSpeakerDeviceName, StringComparison.OrdinalIgnoreCase) &&
                option.DeviceNameOrdinal == nameOrdinal);
            if (exact is not null)
            {
                return exact;
            }
        }

        return _speakerOptions.FirstOrDefault(option =>
            option.SelectionMode == AudioDeviceSelectionMode.SpecificDevice &&
            string.Equals(option.DeviceName, SelectedSpeakerDeviceName, StringComparison.OrdinalIgnoreCase));
    }

    private void ApplyMicrophoneOptions(AgentSnapshot snapshot)
    {
        // Capacity is the device count plus room for the system-default entry and a possible
        // placeholder.
        var options = new List<AudioDeviceOptionView>(snapshot.Microphones.Count + 2)
        {
            new(AudioDeviceSelectionMode.SystemDefault, SystemDefaultOptionLabel, string.Empty, string.Empty, null, IsAvailable: true)
        };
        options.AddRange(snapshot.Microphones.Select(device =>
            new AudioDeviceOptionView(AudioDeviceSelectionMode.SpecificDevice, FormatPhysicalDeviceLabel(device.Label, device.IsDefault), device.DeviceId, string.Empty, null, IsAvailable: true)));

        // A specific device that is configured but missing from the list gets a placeholder marked
        // unavailable, so the picker still has an entry to select. A blank id gets no placeholder,
        // and the system-default entry cannot match because its id is empty.
        if (snapshot.MicrophoneSelectionMode == AudioDeviceSelectionMode.SpecificDevice &&
            !string.IsNullOrWhiteSpace(snapshot.SelectedMicrophoneDeviceId) &&
            options.All(option => !string.Equals(option.DeviceId, snapshot.SelectedMicrophoneDeviceId, StringComparison.Ordinal)))
        {
            options.Add(new AudioDeviceOptionView(
                AudioDeviceSelectionMode.SpecificDevice,
                "選択したマイク（未接続）",
                snapshot.SelectedMicrophoneDeviceId,
                string.Empty,
                null,
                IsAvailable: false));
        }

        // Syncing incrementally instead of replacing the collection keeps the existing option
        // instances in place.
        IncrementalCollectionSync.Apply(_microphoneOptions, options);
    }

    private void ApplySpeakerOptions(AgentSnapshot snapshot)
    {
        var options = new List<AudioDeviceOptionView>(snapshot.Speakers.Count + 2)
        {
            new(AudioDeviceSelectionMode.SystemDefault, SystemDefaultOptionLabel, string.Empty, string.Empty, null, IsAvailable: true)
        };
        // Speaker entries carry name and ordinal rather than an id, with DeviceId left empty.
        options.AddRange(snapshot.Speakers.Select(device =>
            new AudioDeviceOptionView(
                AudioDeviceSelectionMode.SpecificDevice,
                FormatPhysicalDeviceLabel(device.Label, device.IsDefault),
                string.Empty,
                device.DeviceName,
                device.NameOrdinal,
                IsAvailable: true)));

        // Same placeholder rule as for microphones, but matched by name and ordinal; the
        // placeholder keeps the configured ordinal, so FindSelectedSpeakerOption then finds it
        // exactly.
        if (snapshot.SpeakerSelectionMode == AudioDeviceSelectionMode.SpecificDevice &&
            !string.IsNullOrWhiteSpace(snapshot.SelectedSpeakerDeviceName) &&
            options.All(option => !MatchesConfiguredSpeaker(option, snapshot)))
        {
            options.Add(new AudioDeviceOptionView(
                AudioDeviceSelectionMode.SpecificDevice,
                $"{snapshot.SelectedSpeakerDeviceName}（未接続）",
                string.Empty,
                snapshot.SelectedSpeakerDeviceName,
                snapshot.SelectedSpeakerDeviceNameOrdinal,
                IsAvailable: false));
        }

        IncrementalCollectionSync.Apply(_speakerOptions, options);
    }

    /// <summary>
    /// When the snapshot has no ordinal, any ordinal matches. For example, a configured
    /// ("Speakers", null) matches a listed ("speakers", 3), but a configured ("Speakers", 1) does
    /// not.
    /// </summary>
    private static bool MatchesConfiguredSpeaker(AudioDeviceOptionView option, AgentSnapshot snapshot)
    {
        return option.SelectionMode == AudioDeviceSelectionMode.SpecificDevice
            && string.Equals(option.DeviceName, snapshot.SelectedSpeakerDeviceName, StringComparison.OrdinalIgnoreCase)
            && (snapshot.SelectedSpeakerDeviceNameOrdinal is not { } ordinal || option.DeviceNameOrdinal == ordinal);
    }

    /// <summary>
    /// Trims the label, removes at most one known suffix (the current one is checked first), then
    /// appends the current suffix only for the default device. This avoids doubling a suffix the
    /// agent already added and drops one from a device that is no longer default; for example, a
    /// label ending in the legacy suffix with isDefault true comes back with the current suffix
    /// instead.
    /// </summary>
    private static string FormatPhysicalDeviceLabel(string label, bool isDefault)
    {
        var displayLabel = label.Trim();
        if (displayLabel.EndsWith(CurrentDefaultSuffix, StringComparison.Ordinal))
        {
            displayLabel = displayLabel[..^CurrentDefaultSuffix.Length];
        }
        else if (displayLabel.EndsWith(LegacyDefaultSuffix, StringComparison.Ordinal))
        {
            displayLabel = displayLabel[..^LegacyDefaultSuffix.Length];
        }

        return isDefault ? $"{displayLabel}{CurrentDefaultSuffix}" : displayLabel;
    }

    /// <summary>
    /// Waits on the gate, returns with no agent call or status change if a newer pick exists, then
    /// clears the status and sends the pick. Success updates the confirmed values only if this pick
    /// is still the latest, because a newer pick's own apply records its result. Cancellation rolls
    /// back if this pick is still latest and clears its status. Any other failure, only while still
    /// latest, rolls back and shows an error.
    /// </summary>
    private async Task ApplyMicrophoneSelectionAsync(AudioDeviceOptionView option, int generation)
    {
        // Stays 0 when the wait is canceled or the pick is stale, which turns the status helpers
        // in the catch blocks into no-ops.
        var statusGeneration = 0;
        try
        {
            await _microphoneSelectionGate.WaitAsync(_shutdownToken);
            try
            {
                if (generation != Volatile.Read(ref _microphoneSelectionGeneration))
                {
                    return;
                }

                statusGeneration = Interlocked.Increment(ref _statusGeneration);
                RefreshStatusText = string.Empty;
                IsRefreshError = false;
                await _agent.SetMicrophoneSelectionAsync(
                    option.SelectionMode,
                    option.IsSystemDefault ? null : option.DeviceId,
                    _shutdownToken);
                if (generation == Volatile.Read(ref _microphoneSelectionGeneration))
                {
                    _confirmedMicrophoneSelectionMode = option.SelectionMode;
                    _confirmedMicrophoneDeviceId = option.DeviceId;
                }

                ClearStatusIfCurrent(statusGeneration);
            }
            finally
            {
                // This runs only after the gate was acquired; a canceled WaitAsync throws before
                // the inner try, so nothing is released that was never taken.
                _microphoneSelectionGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            if (generation == Volatile.Read(ref _microphoneSelectionGeneration))
            {
                RestoreConfirmedMicrophoneSelection();
            }

            ClearStatusIfCurrent(statusGeneration);
        }
        catch
        {
            if (generation == Volatile.Read(ref _microphoneSelectionGeneration))
            {
                RestoreConfirmedMicrophoneSelection();
                SetErrorStatusIfCurrent(statusGeneration, "マイクを切り替えられませんでした。");
            }
        }
    }

    /// <summary>
    /// Same flow as the microphone apply, but the pick is identified by name and ordinal, both sent
    /// as null for the system default, and the confirmed speaker fields are recorded from it.
    /// </summary>
    private async Task ApplySpeakerSelectionAsync(AudioDeviceOptionView option, int generation)
    {
        var statusGeneration = 0;
        try
        {
            await _speakerSelectionGate.WaitAsync(_shutdownToken);
            try
            {
                if (generation != Volatile.Read(ref _speakerSelectionGeneration))
                {
                    return;
                }

                statusGeneration = Interlocked.Increment(ref _statusGeneration);
                RefreshStatusText = string.Empty;
                IsRefreshError = false;
                await _agent.SetSpeakerSelectionAsync(
                    option.SelectionMode,
                    option.IsSystemDefault ? null : option.DeviceName,
                    option.IsSystemDefault ? null : option.DeviceNameOrdinal,
                    _shutdownToken);
                if (generation == Volatile.Read(ref _speakerSelectionGeneration))
                {
                    _confirmedSpeakerSelectionMode = option.SelectionMode;
                    _confirmedSpeakerDeviceName = option.DeviceName;
                    _confirmedSpeakerDeviceNameOrdinal = option.DeviceNameOrdinal;
                }

                ClearStatusIfCurrent(statusGeneration);
            }
            finally
            {
                _speakerSelectionGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            if (generation == Volatile.Read(ref _speakerSelectionGeneration))
            {
                RestoreConfirmedSpeakerSelection();
            }

            ClearStatusIfCurrent(statusGeneration);
        }
        catch
        {
            if (generation == Volatile.Read(ref _speakerSelectionGeneration))
            {
                RestoreConfirmedSpeakerSelection();
                SetErrorStatusIfCurrent(statusGeneration, "スピーカーを切り替えられませんでした。");
            }
        }
    }

    /// <summary>
    /// No-op for generation 0 or when a later operation has taken the status. For example, a
    /// refresh takes 3, a microphone apply then takes 4, and the refresh finishing with 3 leaves
    /// the apply's status alone.
    /// </summary>
    private void ClearStatusIfCurrent(int generation)
    {
        if (generation == 0 || generation != Volatile.Read(ref _statusGeneration))
        {
            return;
        }

        RefreshStatusText = string.Empty;
        IsRefreshError = false;
    }

    /// <summary>
    /// Same ownership rule as ClearStatusIfCurrent, so a late failure cannot overwrite a newer
    /// operation's status.
    /// </summary>
    private void SetErrorStatusIfCurrent(int generation, string message)
    {
        if (generation == 0 || generation != Volatile.Read(ref _statusGeneration))
        {
            return;
        }

        RefreshStatusText = message;
        IsRefreshError = true;
    }

    /// <summary>
    /// Suppression keeps the reset option from starting another apply. The option is recomputed
    /// from the restored mode and id, so it may be null if no matching entry remains in the current
    /// list.
    /// </summary>
    private void RestoreConfirmedMicrophoneSelection()
    {
        _suppressAgentUpdates = true;
        try
        {
            MicrophoneSelectionMode = _confirmedMicrophoneSelectionMode;
            SelectedMicrophoneDeviceId = _confirmedMicrophoneDeviceId;
            SelectedMicrophone = _microphones.FirstOrDefault(device =>
                string.Equals(device.DeviceId, _confirmedMicrophoneDeviceId, StringComparison.Ordinal));
            SelectedMicrophoneOption = FindSelectedMicrophoneOption();
        }
        finally
        {
            _suppressAgentUpdates = false;
        }
    }

    /// <summary>
    /// Mirrors the microphone rollback, resolving both the device and the option again from the
    /// confirmed name and ordinal.
    /// </summary>
    private void RestoreConfirmedSpeakerSelection()
    {
        _suppressAgentUpdates = true;
        try
        {
            SpeakerSelectionMode = _confirmedSpeakerSelectionMode;
            SelectedSpeakerDeviceName = _confirmedSpeakerDeviceName;
            SelectedSpeakerDeviceNameOrdinal = _confirmedSpeakerDeviceNameOrdinal;
            SelectedSpeaker = FindSelectedSpeaker();
            SelectedSpeakerOption = FindSelectedSpeakerOption();
        }
        finally
        {
            _suppressAgentUpdates = false;
        }
    }

    /// <summary>
    /// The toolkit calls this after SelectedMicrophoneOption changes. It ignores this class's own
    /// assignments and null values, and updates the working properties before the agent answers.
    /// System default clears SelectedMicrophone. The returned task is discarded because the apply
    /// handles its own exceptions.
    /// </summary>
    partial void OnSelectedMicrophoneOptionChanged(AudioDeviceOptionView? value)
    {
        if (_suppressAgentUpdates || value is null)
        {
            return;
        }

        MicrophoneSelectionMode = value.SelectionMode;
        SelectedMicrophoneDeviceId = value.DeviceId;
        SelectedMicrophone = value.IsSystemDefault
            ? null
            : _microphones.FirstOrDefault(device =>
                string.Equals(device.DeviceId, value.DeviceId, StringComparison.Ordinal));
        var generation = Interlocked.Increment(ref _microphoneSelectionGeneration);
        _ = ApplyMicrophoneSelectionAsync(value, generation);
    }

    /// <summary>
    /// As for microphones, but the device lookup uses the name and ordinal just assigned, so it
    /// must run after those two setters.
    /// </summary>
    partial void OnSelectedSpeakerOptionChanged(AudioDeviceOptionView? value)
    {
        if (_suppressAgentUpdates || value is null)
        {
            return;
        }

        SpeakerSelectionMode = value.SelectionMode;
        SelectedSpeakerDeviceName = value.DeviceName;
        SelectedSpeakerDeviceNameOrdinal = value.DeviceNameOrdinal;
        SelectedSpeaker = value.IsSystemDefault ? null : FindSelectedSpeaker();
        var generation = Interlocked.Increment(ref _speakerSelectionGeneration);
        _ = ApplySpeakerSelectionAsync(value, generation);
    }

    /// <summary>
    /// Re-evaluates CanRefreshAudioDevices whenever IsRefreshing flips, so the refresh button is
    /// disabled for the whole refresh.
    /// </summary>
    partial void OnIsRefreshingChanged(bool value) => RefreshAudioDevicesCommand.NotifyCanExecuteChanged();
}
