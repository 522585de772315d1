using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Read again whenever the settings screen changes, so opening the diagnostics screen shows
    /// the current queue.
    /// </summary>
    public string QueuedTelemetrySummaryText => (_telemetry?.QueuedCount ?? 0) switch
    {
        0 => "未送信データはありません。",
        var count => $"未送信データ: {count}件"
    };

    /// <summary>
    /// Old feedback is cleared before the confirmation opens, so a previous result does not stay
    /// beside the button while the new choice is pending.
    /// </summary>
    [RelayCommand]
    private void ClearQueuedTelemetry()
    {
        QueuedTelemetryClearFeedbackText = string.Empty;
        ActiveDiagnosticsDataDeletionConfirmation = QueuedTelemetryDeletionConfirmation;
    }

    [RelayCommand]
    private void ClearLocalDiagnosticRecords()
    {
        LocalDiagnosticRecordsClearFeedbackText = string.Empty;
        ActiveDiagnosticsDataDeletionConfirmation = LocalDiagnosticRecordsDeletionConfirmation;
    }

    [RelayCommand]
    private void CancelDiagnosticsDataDeletion()
    {
        // Cancel is ignored while a deletion runs, so the confirmation stays open until its result
        // is written.
        if (IsDiagnosticsDataDeletionConfirmationBusy) return;
        ActiveDiagnosticsDataDeletionConfirmation = null;
    }

    /// <summary>
    /// Deletes what the open confirmation names and shows the result beside its button; a failure
    /// is recorded, not thrown.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDiagnosticsDataDeletionAsync()
    {
        var confirmation = ActiveDiagnosticsDataDeletionConfirmation;
        // The busy flag makes a repeated confirm during the await return without deleting twice.
        if (confirmation is null || IsDiagnosticsDataDeletionConfirmationBusy) return;
        IsDiagnosticsDataDeletionConfirmationBusy = true;
        try
        {
            if (confirmation.Kind == DiagnosticsDataDeletionKind.QueuedTelemetry)
            {
                var succeeded = true;
                try
                {
                    if (_telemetry is not null) await _telemetry.ClearQueueAsync(_shutdown.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    DiagnosticsBootstrap.CaptureHandledException("diagnostics_queued_telemetry_clear", ex);
                    succeeded = false;
                }
                QueuedTelemetryClearFeedbackIsError = !succeeded;
                QueuedTelemetryClearFeedbackText = succeeded ? "未送信データを削除しました。" : "未送信データを削除できませんでした。";
                // The summary is a computed property, so its change is raised by hand once the
                // queue is cleared.
                OnPropertyChanged(nameof(QueuedTelemetrySummaryText));
            }
            else
            {
                var succeeded = await Task.Run(DiagnosticsBootstrap.Journal.ClearRetainedRecords);
                LocalDiagnosticRecordsClearFeedbackIsError = !succeeded;
                LocalDiagnosticRecordsClearFeedbackText = succeeded ? "端末内の診断記録を削除しました。" : "端末内の診断記録を削除できませんでした。";
            }
            ActiveDiagnosticsDataDeletionConfirmation = null;
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        finally
        {
            IsDiagnosticsDataDeletionConfirmationBusy = false;
        }
    }
}
