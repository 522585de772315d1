/*
 * Decides what happens when the user tries to leave character authoring (app exit, update restart,
 * logout or any other kind, which is phrased as moving to another screen) and builds the matching
 * text. Evaluate turns the editor's state flags into a decision. SavingBlocked gives the message
 * for the blocked-while-saving case. BuildConfirmDialog turns a decision into a dialog view. Every
 * message splices in the verb phrase from ActionVerb, so the kind only changes wording and button
 * labels, never which dialog shape is chosen.
 */
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Authoring;

public static class AuthoringInterruptionMessages
{
    public static string SavingBlocked(AuthoringInterruptionKind kind)
    {
        return $"キャラクターを保存中です。保存が完了するまで{ActionVerb(kind)}ことはできません。";
    }

    /// <summary>
    /// The decision is checked before allowSaveAction, so allowSaveAction only matters when the
    /// decision is neither of the two discard confirms. When it is false, the dialog offers no save
    /// button and tells the user to apply, clear or cancel the calibration before saving. The final
    /// shape passes a fifth argument, a separate save label, and AppExit gets exit-specific wording
    /// for both buttons.
    /// </summary>
    public static CharacterEditorDialogView BuildConfirmDialog(
        AuthoringInterruptionKind kind,
        AuthoringInterruptionDecision decision,
        bool allowSaveAction = true)
    {
        if (decision == AuthoringInterruptionDecision.ConfirmPendingLocalWorkDiscard)
        {
            return new(
                "未確定の操作があります",
                $"このまま{ActionVerb(kind)}と、開いている操作と保存されていない変更は破棄されます。",
                "作業に戻る",
                ConfirmActionLabel(kind));
        }

        if (decision == AuthoringInterruptionDecision.ConfirmWizardQuit)
        {
            return new(
                "キャラクターの作成をやめますか?",
                $"このまま{ActionVerb(kind)}と、入力した内容は破棄されます。",
                "キャンセル",
                ConfirmDiscardActionLabel(kind));
        }

        if (!allowSaveAction)
        {
            return new(
                "接地位置の調整を破棄しますか?",
                $"このまま{ActionVerb(kind)}と、未反映の接地位置の調整とキャラクターの変更は破棄されます。保存する場合はこの確認をキャンセルし、調整を反映、解除、またはキャンセルしてから保存してください。",
                "キャンセル",
                ConfirmCalibrationDiscardActionLabel(kind));
        }

        return new(
            "変更が保存されていません",
            $"{ActionVerb(kind)}前に、キャラクターの変更を保存しますか?",
            "キャンセル",
            kind == AuthoringInterruptionKind.AppExit ? "保存せず終了" : "保存しない",
            kind == AuthoringInterruptionKind.AppExit ? "保存して終了" : "保存");
    }

    /// <summary>
    /// Kinds not listed, including navigation, fall to the screen-move phrase.
    /// </summary>
    private static string ActionVerb(AuthoringInterruptionKind kind)
    {
        return kind switch
        {
            AuthoringInterruptionKind.AppExit => "アプリを終了する",
            AuthoringInterruptionKind.UpdateRestart => "アップデートを適用して再起動する",
            AuthoringInterruptionKind.Logout => "ログアウトする",
            _ => "画面を移動する"
        };
    }

    private static string ConfirmActionLabel(AuthoringInterruptionKind kind)
    {
        return kind switch
        {
            AuthoringInterruptionKind.AppExit => "破棄して終了",
            AuthoringInterruptionKind.UpdateRestart => "再起動する",
            AuthoringInterruptionKind.Logout => "ログアウトする",
            _ => "破棄して移動する"
        };
    }

    private static string ConfirmDiscardActionLabel(AuthoringInterruptionKind kind)
    {
        return kind == AuthoringInterruptionKind.AppExit
            ? "破棄して終了"
            : ConfirmActionLabel(kind);
    }

    /// <summary>
    /// For AppExit the confirm label is a plain exit with no discard wording. Other kinds reuse
    /// ConfirmActionLabel.
    /// </summary>
    private static string ConfirmCalibrationDiscardActionLabel(AuthoringInterruptionKind kind)
    {
        return kind == AuthoringInterruptionKind.AppExit
            ? "終了する"
            : ConfirmActionLabel(kind);
    }
}

public static class AuthoringInterruptionPolicy
{
    /// <summary>
    /// The checks run in a fixed priority. An active save blocks everything. Pending local work
    /// comes next, before any draft check. The wizard and unsaved-change flags only matter when a
    /// draft exists. Example: not saving, no pending work, a draft, a finished wizard and unsaved
    /// changes yields ConfirmEditorDiscard; the same flags with hasDraft false yield Proceed.
    /// </summary>
    public static AuthoringInterruptionDecision Evaluate(
        bool hasDraft,
        bool isSaving,
        bool hasPendingLocalWork,
        bool isWizardIncomplete,
        bool hasUnsavedEditorChanges)
    {
        if (isSaving)
        {
            return AuthoringInterruptionDecision.BlockSaving;
        }

        // This is checked before hasDraft, so pending local work asks for confirmation even when
        // no draft is open.
        if (hasPendingLocalWork)
        {
            return AuthoringInterruptionDecision.ConfirmPendingLocalWorkDiscard;
        }

        if (!hasDraft)
        {
            return AuthoringInterruptionDecision.Proceed;
        }

        if (isWizardIncomplete)
        {
            return AuthoringInterruptionDecision.ConfirmWizardQuit;
        }

        return hasUnsavedEditorChanges
            ? AuthoringInterruptionDecision.ConfirmEditorDiscard
            : AuthoringInterruptionDecision.Proceed;
    }
}
