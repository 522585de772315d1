/*
 * Override modes; Unspecified sits at zero, so an unset value stays distinct from None.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public enum ExpressionOverrideMode
{
    Unspecified,
    None,
    Block,
    Blend
}
