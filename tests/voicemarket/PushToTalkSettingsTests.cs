/*
 * Tests that push-to-talk settings reach a JSON file and come back in a new view model built on
 * the same path, as after a restart. An attached handler decides each shortcut registration's
 * result. FlushPendingSavesAsync is awaited before reading back, so queued saves have reached the
 * file. The second test holds registration open with a TaskCompletionSource so that a toggle lands
 * in the middle of a shortcut save.
 */
using Avalonia.Input;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;

namespace Taldevan.Tests.VoiceMarket;

public sealed class PushToTalkSettingsTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"ptt-{Guid.NewGuid():N}", "voice-input-settings.json");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, recursive: true);

    [Fact]
    public async Task Push_to_talk_with_a_captured_shortcut_is_kept_for_the_next_start()
    {
        using var settings = new PushToTalkSettingsViewModel(new PushToTalkSettingsStore(_path), CancellationToken.None);
        // As on a desktop without global shortcuts: registering one fails, the in-window shortcut still works.
        settings.AttachShortcutApplyHandler((_, register, _) => Task.FromResult(register
            ? PushToTalkShortcutApplyResult.Failed("このOSではグローバルショートカットを利用できません。")
            : PushToTalkShortcutApplyResult.Applied));

        settings.SelectPushToTalkModeCommand.Execute(null);
        await settings.FlushPendingSavesAsync();
        // The failed global registration keeps push-to-talk off and raises the shortcut error
        // flag.
        Assert.False(settings.IsPushToTalkMode);
        Assert.True(settings.HasShortcutError);

        // With the global shortcut off, the handler is asked with register false and returns
        // Applied, so the mode switch can succeed.
        settings.EnableGlobalShortcut = false;
        settings.SelectPushToTalkModeCommand.Execute(null);
        settings.OpenShortcutCaptureCommand.Execute(null);
        // Ctrl+Alt+K has to be valid before its out value is used as the capture candidate.
        Assert.True(PushToTalkShortcutAvaloniaKeyConverter.TryCreate(Key.K, KeyModifiers.Control | KeyModifiers.Alt, out var shortcut).IsValid);
        settings.SetShortcutCaptureCandidate(shortcut!);
        await settings.SaveCapturedShortcutCommand.ExecuteAsync(null);
        await settings.FlushPendingSavesAsync();

        // A fresh view model on the same file reads back what the first one saved.
        using var restarted = new PushToTalkSettingsViewModel(new PushToTalkSettingsStore(_path), CancellationToken.None);
        Assert.True(restarted.IsPushToTalkMode);
        Assert.Equal(shortcut, restarted.CurrentState.Shortcut);
        // Tokens list the modifiers first, Ctrl then Alt, followed by the key.
        Assert.Equal(["Ctrl", "Alt", "K"], restarted.ShortcutTokens.Select(token => token.Label));
    }

    [Fact]
    public async Task A_toggle_while_a_captured_shortcut_is_saved_keeps_the_new_shortcut()
    {
        using var settings = new PushToTalkSettingsViewModel(new PushToTalkSettingsStore(_path), CancellationToken.None);
        // The registration task stays pending until SetResult, so the save started below waits
        // there.
        var registration = new TaskCompletionSource<PushToTalkShortcutApplyResult>();
        settings.AttachShortcutApplyHandler((_, _, _) => registration.Task);
        settings.OpenShortcutCaptureCommand.Execute(null);
        Assert.True(PushToTalkShortcutAvaloniaKeyConverter.TryCreate(Key.K, KeyModifiers.Control | KeyModifiers.Alt, out var shortcut).IsValid);
        settings.SetShortcutCaptureCandidate(shortcut!);
        var save = settings.SaveCapturedShortcutCommand.ExecuteAsync(null);

        // The indicator is switched off while the shortcut's registration is still running.
        settings.ShowIndicator = false;
        // Registration completes only after ShowIndicator was turned off. The saved state must
        // keep both the new shortcut and the later ShowIndicator value of false.
        registration.SetResult(PushToTalkShortcutApplyResult.Applied);
        await save;
        await settings.FlushPendingSavesAsync();

        using var restarted = new PushToTalkSettingsViewModel(new PushToTalkSettingsStore(_path), CancellationToken.None);
        Assert.Equal((shortcut, false), (restarted.CurrentState.Shortcut, restarted.CurrentState.ShowIndicator));
        // The live instance, not only the restarted one, shows the new shortcut's tokens.
        Assert.Equal(["Ctrl", "Alt", "K"], settings.ShortcutTokens.Select(token => token.Label));
    }
}
