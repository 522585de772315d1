/*
 * Checks which expression the character editor selects first when it opens. The expression items
 * are built straight from catalog entries with no blend shapes and a no-op callback. The choice is
 * made by a static method, so no view model instance is needed.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;

namespace Taldevan.Tests.Characters;

public sealed class CharacterEditorTests
{
    private static readonly CharacterExpressionBlendShapeCatalogView NoBlendShapes = new([]);

    /// <summary>
    /// Name, preset and custom flag are the only inputs that vary; every other argument stays
    /// fixed, so the selection depends on these three alone.
    /// </summary>
    private static CharacterExpressionEditorItemView Expression(string name, string preset, bool isCustom) =>
        CharacterExpressionEditorItemView.FromCatalog(
            new VrmExpressionInfo { Name = name, Preset = preset, IsCustom = isCustom },
            null,
            NoBlendShapes,
            _ => { });

    [Fact]
    public void InitialExpression_PrefersTheBuiltInNeutral_OverACustomOneOfThatName()
    {
        var custom = Expression("neutral", "neutral", isCustom: true);
        var happy = Expression("happy", "happy", isCustom: false);
        var neutral = Expression("Neutral", "Neutral", isCustom: false);

        // The custom "neutral" comes first in the list, yet the built-in "Neutral" with different
        // casing is picked. So the match ignores case and ranks a built-in entry above a custom
        // one.
        Assert.Same(neutral, CharacterEditorDetailsViewModel.SelectInitialCharacterExpression([custom, happy, neutral]));
    }

    [Fact]
    public void InitialExpression_FallsBackToTheFirst_AndIsNullForNone()
    {
        var happy = Expression("happy", "happy", isCustom: false);
        var angry = Expression("angry", "angry", isCustom: false);

        // With no neutral entry, the first item in list order is chosen; an empty list gives null
        // rather than throwing.
        Assert.Same(happy, CharacterEditorDetailsViewModel.SelectInitialCharacterExpression([happy, angry]));
        Assert.Null(CharacterEditorDetailsViewModel.SelectInitialCharacterExpression([]));
    }
}
