namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Outcome of a model context submission; Accepted is the zero, default value.
/// </summary>
public enum DesktopModelContextSubmissionOutcome
{
    Accepted,
    Rejected
}
