/*
 * Starts the Avalonia application. Initialize prepares markdown support, loads the XAML and
 * applies the saved theme variant before any window exists. OnFrameworkInitializationCompleted
 * then sets up Avalonia diagnostics. Under a classic desktop lifetime it also creates the main
 * window and records a clean exit when the app exits.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.Views;
using Taldevan.Desktop.Features.WorkChat.Markdown;

namespace Taldevan.Desktop;

public class App(): Application {

    public override void Initialize() {
        // Runs before AvaloniaXamlLoader.Load, so the markdown setup is done before the
        // application XAML is loaded.
        WorkerMarkdownBootstrap.Initialize();
        AvaloniaXamlLoader.Load(this);
        Name = "Daldalix Desktop";

        // Apply the saved theme before the main window is created so we do
        // not flash the default Semi theme while ShellViewModel restores the
        // persisted appearance.
        var initialSettings = new AppAppearanceSettingsStore().Load();
        RequestedThemeVariant = AppThemeVariantMapper.ToThemeVariant(
            initialSettings.ThemeMode);
    }

    public override void OnFrameworkInitializationCompleted() {
        DiagnosticsBootstrap.InitializeAvalonia();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
            // The exit hook and main window only exist under the classic desktop lifetime, so
            // other lifetimes get neither and never mark a clean exit.
            desktop.Exit += OnDesktopExit;
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void OnDesktopExit(
        object? sender,
        ControlledApplicationLifetimeExitEventArgs eventArgs
    ) {
        DiagnosticsBootstrap.MarkCleanExit();
    }
}
