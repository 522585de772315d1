namespace Taldevan.Desktop.Features.Voice.ViewModels;

/// <summary>
/// The "create a voice" card placed last in the card grid of the Mine scope.
/// </summary>
public sealed class AddVoicepacketGridCardView
{
}
