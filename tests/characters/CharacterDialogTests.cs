using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Tests.Characters;

public sealed class CharacterDialogTests
{
    /// <summary>
    /// Null services are enough for the dialog paths below. The inline dispatcher applies dialog
    /// state at once, so assertions can follow commands directly.
    /// </summary>
    private static CharactersHomeViewModel NewHome() =>
        new(null!, null!, null!, null!, null!, new InlineDispatcher(), new Notifications(), CancellationToken.None);

    [Fact]
    public async Task Delete_waits_for_the_dialog_a_cancel_keeps_the_character_and_a_confirm_goes_on()
    {
        var home = NewHome();
        var results = new List<CharacterDeleteResult>();
        home.CharacterDeleteCompleted += results.Add;

        // The returned task stays pending until a dialog command answers it.
        var cancelled = home.ShowDeleteConfirmationAsync("ユウ");
        Assert.True(home.IsCharacterDialogOpen);
        Assert.Contains("ユウ", home.ActiveCharacterDialog!.Message);
        Assert.True(home.ActiveCharacterDialog.IsDanger && home.ActiveCharacterDialog.ShowPrimaryAction);
        Assert.False(cancelled.IsCompleted);
        home.CancelCharacterDialogCommand.Execute(null);
        Assert.False(await cancelled);
        Assert.Equal([CharacterDeleteResult.Canceled], results);
        Assert.False(home.IsCharacterDialogOpen);

        var confirmed = home.ShowDeleteConfirmationAsync("ミナ");
        home.ConfirmCharacterDialogCommand.Execute(null);
        Assert.True(await confirmed);
        // The confirm added nothing to results. Only the cancel was reported through
        // CharacterDeleteCompleted.
        Assert.Single(results);
    }

    [Fact]
    public async Task The_missing_VRM_alert_closes_so_a_second_one_can_open()
    {
        var home = NewHome();

        var first = home.ShowVrmMissingAlertAsync(null);
        Assert.True(home.ActiveCharacterDialog!.IsVrmAlert);
        Assert.False(home.ActiveCharacterDialog.ShowPrimaryAction);
        home.CancelCharacterDialogCommand.Execute(null);
        // The timeout makes a dialog that never completes fail the test instead of hanging it.
        await first.WaitAsync(TimeSpan.FromSeconds(5));

        // The second alert can open only because the first one was closed and cleared.
        var second = home.ShowVrmMissingAlertAsync(null);
        Assert.True(home.IsCharacterDialogOpen);
        home.CancelCharacterDialogCommand.Execute(null);
        await second.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(home.IsCharacterDialogOpen);
    }

    internal sealed class InlineDispatcher : IUiDispatcher
    {
        /// <summary>
        /// Runs the action on the calling thread before returning.
        /// </summary>
        public void Dispatch(Action action) => action();

        public Task DispatchAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }

    internal sealed class Notifications : IUserNotificationService
    {
        public List<UserAlertView> Alerts { get; } = [];

        public void SetStatus(string message)
        {
        }

        public void SetStatus(string message, NotificationType type)
        {
        }

        public void RequestUserAlert(UserAlertView alert) => Alerts.Add(alert);
    }
}
