/*
 * Turns a wheel delta into a new character display scale by multiplying the normalized current
 * scale by exp(-delta * 0.001), with the delta capped at ±240 and the result clamped to 0.5–2.0;
 * for example, a delta of 120 from 1.0 gives about 0.89.
 */
namespace Taldevan.Desktop.Features.Display.Services;

using Taldevan.Desktop.Features.Display.Models;

public static class CharacterDisplayScaleController
{
    private const double WheelSensitivity = 0.001;
    private const double MaximumAbsoluteWheelDelta = 240;

    public static float ApplyWheelDelta(float currentScale, double wheelDelta)
    {
        var normalized = DisplaySettingsState.NormalizeCharacterDisplayScale(currentScale);
        if (!double.IsFinite(wheelDelta) || wheelDelta == 0)
        {
            return normalized;
        }

        var boundedDelta = Math.Clamp(wheelDelta, -MaximumAbsoluteWheelDelta, MaximumAbsoluteWheelDelta);
        var next = normalized * Math.Exp(-boundedDelta * WheelSensitivity);
        return DisplaySettingsState.NormalizeCharacterDisplayScale((float)next);
    }
}
