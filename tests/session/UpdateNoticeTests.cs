/*
 * Checks how the update notice view model reacts to the minimum-version policy served by a local
 * backend. CheckAsync builds an update service that keeps its settings in the test's temp folder,
 * attaches the view model, then runs one non-manual check. The tests read the view model's state
 * afterwards. A minimum version above the running one must show the notice with a download-page
 * error line. A 500 answer must produce the error for a policy that cannot be read. A policy the
 * app already meets must show nothing.
 */
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Updates.ViewModels;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Foundation;
using Taldevan.Tests.WindowOrchestration;

namespace Taldevan.Tests.Session;

public sealed class UpdateNoticeTests
{
    private static async Task<UpdatesViewModel> CheckAsync(LocalBackend backend, TemporaryDirectory directory)
    {
        var service = new DaldalixDesktopUpdateService(
            new UpdateSettingsStore(Path.Combine(directory.Path, "update.json")),
            context: DesktopUpdateContext.For(backend.BaseUri));
        // The view model is attached before the check runs; notifications go to a null service and
        // UI work to the inline dispatcher.
        var notice = new UpdatesViewModel(service, null!, null!, new InlineDispatcher(), NullUserNotificationService.Instance, CancellationToken.None);
        await service.Monitor.CheckNowAsync(manual: false, CancellationToken.None);
        return notice;
    }

    [Fact]
    public async Task RequiredUpdate_ShowsTheNoticeWithItsErrorLine()
    {
        using var directory = new TemporaryDirectory();
        // 999.0.0 is above the running version, so the update is required.
        using var backend = new LocalBackend(200, """
            {"channel":"stable","minimumSupportedVersion":"999.0.0","message":"更新してください","revision":3,"updatedAt":null,"downloadPageUrl":"/download"}
            """);

        var notice = await CheckAsync(backend, directory);

        Assert.True(notice.IsUpdateNoticeVisible);
        Assert.True(notice.HasUpdateError);
        Assert.Contains("ダウンロードページ", notice.UpdateErrorMessage);
    }

    [Fact]
    public async Task PolicyThatCannotBeRead_IsTheErrorLine_AndACurrentPolicyHasNone()
    {
        using var directory = new TemporaryDirectory();
        // Two backends, one per policy; both checks share the directory and therefore the same
        // update.json.
        using var failing = new LocalBackend(500, "");
        // The running version meets 0.0.1, so neither a notice nor an error is expected.
        using var current = new LocalBackend(200, """
            {"channel":"stable","minimumSupportedVersion":"0.0.1","message":null,"revision":1,"updatedAt":null,"downloadPageUrl":null}
            """);

        var failed = await CheckAsync(failing, directory);
        var fine = await CheckAsync(current, directory);

        Assert.StartsWith("最低対応バージョンを確認できませんでした", failed.UpdateErrorMessage);
        Assert.False(fine.HasUpdateError);
        Assert.False(fine.IsUpdateNoticeVisible);
    }
}
