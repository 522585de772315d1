/*
 * Points WebView2 at a user data folder under the product's local application data directory.
 * Configure leaves environment requests for other platforms untouched.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace Taldevan.Desktop;

internal static class WindowsWebViewEnvironment {
    private const string UserDataFolderName = "WebView2";

    public static void Configure(WebViewEnvironmentRequestedEventArgs environment) {
        // Requests that are not for WebView2 on Windows return unchanged and keep their default
        // user data location.
        if (environment is not WindowsWebView2EnvironmentRequestedEventArgs windowsEnvironment) {
            return;
        }

        windowsEnvironment.UserDataFolder = ResolveUserDataFolder();
    }

    internal static string ResolveUserDataFolder() {
        // For example this yields LocalApplicationData\daldalix-desktop\WebView2.
        return DaldalixDesktopProduct.ResolveLocalAppDataPath(UserDataFolderName);
    }
}
