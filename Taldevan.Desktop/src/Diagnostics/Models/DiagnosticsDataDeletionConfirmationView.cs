/*
 * Pairs a diagnostics data deletion kind with its confirmation title and message.
 */
namespace Taldevan.Desktop.Features.Diagnostics.Models;

public sealed record DiagnosticsDataDeletionConfirmationView(
    DiagnosticsDataDeletionKind Kind,
    string Title,
    string Message);
