using Avalonia;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Taldevan.Desktop.Features.Diagnostics.Services;
using System;
using Velopack;

namespace Taldevan.Desktop;

/// <summary>
/// Registers the embedded Noto Sans JP files under the fonts:daldalix-desktop key used by
/// DefaultFamilyName below.
/// </summary>
internal sealed class DaldalixDesktopFontCollection(): EmbeddedFontCollection(
    new Uri("fonts:daldalix-desktop", UriKind.Absolute),
    new Uri("avares://daldalix-desktop/Assets/Fonts/NotoSansJP", UriKind.Absolute)
);

internal class Program {
    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .ConfigureFonts(fontManager => {
                // The collection must be added here, or the default family name below cannot
                // resolve and Japanese text falls back to a system font.
                fontManager.AddFontCollection(new DaldalixDesktopFontCollection());
            })
            .With(new FontManagerOptions {
                DefaultFamilyName = "fonts:daldalix-desktop#Noto Sans JP",
            })
            .LogToTrace(LogEventLevel.Warning);

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) {
        // A crash-upload command line is handled and exits before Velopack, diagnostics or
        // Avalonia start, so that child run never opens a window.
        if (
            DesktopCrashImmediateUploader.TryHandleCommandLine(args, out int exitCode)
        ) {
            Environment.ExitCode = exitCode;
            return;
        }

        // Any startup failure, including one from Velopack or Avalonia, is recorded as fatal and
        // then rethrown so the process still fails.
        try {
            RunStartupInitializers(() => {
                VelopackApp
                    .Build()
                    // Daldalix Desktop drives update application from its own shell banner
                    // after the user confirms restart. A startup-triggered inner
                    // installer process would hide the visible restart step.
                    .SetAutoApplyOnStartup(false)
                    .Run();
            }, DiagnosticsBootstrap.InitializeEarly);

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        } catch (Exception exception) {
            // Called again because the failure may have come before the first diagnostics
            // initialization ran.
            DiagnosticsBootstrap.InitializeEarly();
            DiagnosticsBootstrap.CaptureFatalException("program_main", exception);
            throw;
        }
    }

    /// <summary>
    /// Kept separate with injected actions so the ordering rule can be exercised without Velopack;
    /// null actions throw before either runs.
    /// </summary>
    internal static void RunStartupInitializers(
        Action runVelopack,
        Action initializeDiagnostics
    ) {
        ArgumentNullException.ThrowIfNull(runVelopack);
        ArgumentNullException.ThrowIfNull(initializeDiagnostics);

        // Velopack owns install/update hook commands such as --veloapp-install.
        // It must fully run before diagnostics or WebView2 initialization so those
        // systems never observe a lifecycle command as normal app startup.
        runVelopack();
        initializeDiagnostics();
    }
}
