using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Updates.Views;

/// <summary>
/// 更新通知を表示するカードです。
/// </summary>
public partial class UpdateNoticeView : UserControl
{
    /// <summary>
    /// 更新通知カードを初期化します。
    /// </summary>
    public UpdateNoticeView()
    {
        // Loads the XAML; all bindings resolve against the DataContext inherited from the parent.
        InitializeComponent();
    }
}
