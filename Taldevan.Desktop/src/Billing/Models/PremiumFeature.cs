/*
 * Names three premium-gated actions: calling a character, editing a character, and creating a
 * voice.
 */
namespace Taldevan.Desktop.Features.Billing.Models;

public enum PremiumFeature
{
    CallCharacter,
    EditCharacter,
    CreateVoice
}
