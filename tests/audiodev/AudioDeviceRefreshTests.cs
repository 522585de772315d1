using System.Diagnostics;
using System.Runtime.InteropServices;
using SoundFlow.Enums;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.AudioDev;

/// <summary>
/// Runs the program's device service against a PulseAudio server of its own (the audio device
/// stand-in of stubs/start.sh: null sinks "speaker" and "microphone").
/// </summary>
public sealed class AudioDeviceRefreshTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("audiodev-pulse").FullName;
    private readonly string? _previousServer = Environment.GetEnvironmentVariable("PULSE_SERVER");
    private readonly Process _pulse;

    public AudioDeviceRefreshTests()
    {
        // -n loads no default configuration, so only the modules listed here exist. Idle exit is
        // off, so the server outlives quiet spells.
        var start = new ProcessStartInfo("pulseaudio", [
            "--daemonize=no", "-n", "--exit-idle-time=-1", "--use-pid-file=no", "--disable-shm=yes",
            $"--load=module-native-protocol-unix socket={_folder}/native auth-anonymous=1",
            "--load=module-null-sink sink_name=speaker sink_properties=device.description=Speaker",
            "--load=module-null-sink sink_name=microphone sink_properties=device.description=Microphone"]);
        // Runtime and state files go to the temp folder, away from any user's PulseAudio files.
        start.Environment["PULSE_RUNTIME_PATH"] = start.Environment["PULSE_STATE_PATH"] = _folder;
        _pulse = Process.Start(start)!;
        // libpulse reads the server from the native environment, which Environment does not change.
        setenv("PULSE_SERVER", $"unix:{_folder}/native", 1);
        // Polls every 100 ms, for up to about 10 s, until the server answers.
        for (var i = 0; i < 100 && Pactl("info") != 0; i++)
            Thread.Sleep(100);
    }

    [Fact]
    public void SpeakerChangeAfterADeviceWasAdded_KeepsTheChosenMicrophoneOnAMixedEngine()
    {
        using var host = new DesktopAudioEngineHost(Capability.Mixed);
        using var service = new DesktopAudioDeviceService(host);
        var preference = new AudioDeviceRoutingPreference(
            AudioDeviceSelectionMode.SpecificDevice,
            DesktopAudioEngineHost.CreateStableDeviceSelector("Monitor of Speaker", 0),
            AudioDeviceSelectionMode.SpecificDevice,
            "Microphone");
        service.ReconcileRouting(preference, requireCaptureDevice: true);

        // This sink is added after the first reconcile, so the refresh must pick it up.
        Assert.Equal(0, Pactl("load-module module-null-sink sink_name=extra sink_properties=device.description=Extra"));
        var state = service.ReconcileRouting(preference with { SelectedSpeakerDeviceName = "Extra" });

        Assert.Contains(state.Speakers, speaker => speaker.DeviceName == "Extra");
        Assert.Equal("Extra", state.EffectiveSpeaker?.DeviceName);
    }

    public void Dispose()
    {
        // Restores the native variable before the server stops, so later tests see the earlier
        // value.
        if (_previousServer is null)
            unsetenv("PULSE_SERVER");
        else
            setenv("PULSE_SERVER", _previousServer, 1);
        _pulse.Kill();
        _pulse.WaitForExit();
        Directory.Delete(_folder, recursive: true);
    }

    private int Pactl(string arguments)
    {
        // Only the exit code is used.
        var start = new ProcessStartInfo("pactl", arguments) { RedirectStandardOutput = true };
        // Set for each child, because the environment copied into children is the managed one,
        // which setenv did not change.
        start.Environment["PULSE_SERVER"] = $"unix:{_folder}/native";
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);
}
