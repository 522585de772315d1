using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Diagnostics.Views;

/// <summary>
/// 送信内容、ネイティブダンプ送信、未送信データと端末内記録の確認・削除を提供する設定画面です。
/// </summary>
public partial class DiagnosticsSettingsView : UserControl
{
    /// <summary>
    /// 診断設定画面を初期化します。
    /// </summary>
    public DiagnosticsSettingsView()
    {
        // Loads the compiled XAML, binding against the main window's MainWindowViewModel through
        // x:DataType.
        InitializeComponent();
    }
}
