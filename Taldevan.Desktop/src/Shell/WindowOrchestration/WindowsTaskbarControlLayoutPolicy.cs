/*
 * Finds where the taskbar control buttons go on a horizontal taskbar. The space used is the gap
 * between the right edge of the task buttons and the left edge of the notification area, minus a
 * safety margin on each side. Pixel inputs are physical, while the DIP constants are multiplied by
 * scaling and rounded. Three buttons are right-aligned in the gap when they fit, otherwise a
 * single button is placed at the right end, otherwise Unavailable is returned.
 */
using System;
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration;

/// <summary>
/// Taskbar のタスクボタン右端と通知領域左端の間に、コントロールボタンが収まる帯を求める。
/// </summary>
public static class WindowsTaskbarControlLayoutPolicy
{
    public const int ButtonSizeDip = 36;
    public const int FullButtonCount = 3;
    public const int SafetyMarginDip = 4;

    /// <summary>
    /// 三ボタン全体、または移動ボタンのみのレイアウトを計算する。
    /// 収まらない場合は Unavailable を返す。
    /// </summary>
    public static WindowsTaskbarControlLayoutResult Calculate(
        PixelRect taskbarBounds,
        int notificationAreaLeft,
        int taskButtonsRight,
        double scaling)
    {
        // Width <= Height rejects vertical and square taskbars. The notification area's left edge
        // must lie inside the taskbar and strictly right of the task buttons.
        if (!IsValidScaling(scaling) ||
            taskbarBounds.Width <= 0 ||
            taskbarBounds.Height <= 0 ||
            taskbarBounds.Width <= taskbarBounds.Height ||
            notificationAreaLeft <= taskbarBounds.X ||
            notificationAreaLeft > taskbarBounds.Right ||
            taskButtonsRight < taskbarBounds.X ||
            taskButtonsRight >= notificationAreaLeft)
        {
            return WindowsTaskbarControlLayoutResult.Unavailable;
        }

        // Any scaled size that rounds below 1 or exceeds int, or a button taller than the taskbar,
        // makes the layout unavailable.
        if (!TryScaleDip(ButtonSizeDip, scaling, out int buttonSize) ||
            !TryScaleDip(ButtonSizeDip * FullButtonCount, scaling, out int fullButtonsWidth) ||
            !TryScaleDip(SafetyMarginDip, scaling, out int safetyMargin) ||
            buttonSize > taskbarBounds.Height)
        {
            return WindowsTaskbarControlLayoutResult.Unavailable;
        }

        // Worked example: taskButtonsRight 800, notificationAreaLeft 1100, scaling 1.5 give button
        // 54, full width 162 and margin 6. The gap is 806 to 1094, 288 wide, so the Full layout
        // lands at x 932 with width 162.
        long occupiedLeft = checked((long)taskButtonsRight + safetyMargin);
        long occupiedRight = checked((long)notificationAreaLeft - safetyMargin);
        long availableGap = occupiedRight - occupiedLeft;
        if (availableGap <= 0)
            return WindowsTaskbarControlLayoutResult.Unavailable;

        // Centers the buttons vertically. Integer division drops an odd leftover pixel.
        int y = taskbarBounds.Y + (taskbarBounds.Height - buttonSize) / 2;
        if (fullButtonsWidth <= availableGap)
        {
            return new WindowsTaskbarControlLayoutResult(
                WindowsTaskbarControlLayout.Full,
                new PixelRect(
                    checked((int)(occupiedRight - fullButtonsWidth)),
                    y,
                    fullButtonsWidth,
                    buttonSize),
                scaling);
        }

        // 三ボタンが収まらない場合は、右端に移動ボタンだけを置く。
        if (buttonSize <= availableGap)
        {
            return new WindowsTaskbarControlLayoutResult(
                WindowsTaskbarControlLayout.MoveOnly,
                new PixelRect(
                    checked((int)(occupiedRight - buttonSize)),
                    y,
                    buttonSize,
                    buttonSize),
                scaling);
        }

        return WindowsTaskbarControlLayoutResult.Unavailable;
    }

    private static bool IsValidScaling(double scaling) =>
        scaling > 0 && !double.IsNaN(scaling) && !double.IsInfinity(scaling);

    private static bool TryScaleDip(int value, double scaling, out int result)
    {
        // For example, 36 × 0.01 = 0.36 rounds to 0 and is rejected, while 36 × 1.25 = 45.
        double scaled = Math.Round(value * scaling, MidpointRounding.AwayFromZero);
        if (scaled < 1 || scaled > int.MaxValue)
        {
            result = 0;
            return false;
        }
        result = (int)scaled;
        return true;
    }
}
