/*
 * Code-behind for a character card that turns flyout and button events into model state and
 * outward requests. The flyout handlers copy the menu's open or closed state onto the bound
 * CharacterTileView. The Start, Edit and Delete handlers act only when the DataContext is a
 * CharacterTileView: they mark the click handled and raise an event carrying that model. Delete
 * also requires CanDelete and hides the More button's flyout first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Library.Views;

/// <summary>
/// キャラクター縦カードの見た目と操作入口を担当します。
/// </summary>
public partial class CharacterCardView : UserControl
{
    /// <summary>
    /// 会話開始要求を通知します。
    /// </summary>
    public event EventHandler<CharacterTileRequestedEventArgs>? StartRequested;

    /// <summary>
    /// 編集要求を通知します。
    /// </summary>
    public event EventHandler<CharacterTileRequestedEventArgs>? EditRequested;

    /// <summary>
    /// 削除要求を通知します。
    /// </summary>
    public event EventHandler<CharacterDeleteRequestedEventArgs>? DeleteRequested;

    /// <summary>
    /// カードビューを初期化します。
    /// </summary>
    public CharacterCardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// メニューを開いた状態をモデルへ反映します。
    /// </summary>
    private void OnActionFlyoutOpened(object? sender, EventArgs e)
    {
        // When no tile model is bound, the menu state is not recorded anywhere.
        if (DataContext is CharacterTileView model)
        {
            model.IsActionMenuOpen = true;
        }
    }

    /// <summary>
    /// メニューを閉じた状態をモデルへ反映します。
    /// </summary>
    private void OnActionFlyoutClosed(object? sender, EventArgs e)
    {
        if (DataContext is CharacterTileView model)
        {
            model.IsActionMenuOpen = false;
        }
    }

    /// <summary>
    /// 会話開始ボタンを処理します。
    /// </summary>
    private void OnStartClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CharacterTileView model)
        {
            // The click stays unhandled and no request is raised when no tile model is bound.
            return;
        }

        // Marking the click handled keeps ancestors listening for the same routed event from also
        // reacting to it.
        e.Handled = true;
        StartRequested?.Invoke(this, new CharacterTileRequestedEventArgs(model));
    }

    /// <summary>
    /// 編集ボタンを処理します。
    /// </summary>
    private void OnEditClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CharacterTileView model)
        {
            return;
        }

        e.Handled = true;
        EditRequested?.Invoke(this, new CharacterTileRequestedEventArgs(model));
    }

    /// <summary>
    /// 削除ボタンを処理します。
    /// </summary>
    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        // A model with CanDelete false is treated like a missing model: no request is raised and
        // the menu stays open.
        if (DataContext is not CharacterTileView model || !model.CanDelete)
        {
            return;
        }

        e.Handled = true;
        // This closes the action menu before any listener starts handling the deletion request.
        MoreButton.Flyout?.Hide();
        DeleteRequested?.Invoke(this, new CharacterDeleteRequestedEventArgs(model));
    }
}
