namespace Taldevan.Desktop.Features.Onboarding.Models;

/// <summary>
/// The stored acknowledgement of the guide. A guide revision newer than the stored one shows the
/// guide again.
/// </summary>
public sealed record OnboardingSettingsState(
    int Revision,
    OnboardingAcknowledgement? Acknowledgement,
    DateTimeOffset? AcknowledgedAt)
{
    public const int CurrentRevision = 1;

    public static OnboardingSettingsState Default { get; } = new(0, null, null);

    public bool IsAcknowledgedForCurrentRevision =>
        Acknowledgement is not null && Revision >= CurrentRevision;
}
