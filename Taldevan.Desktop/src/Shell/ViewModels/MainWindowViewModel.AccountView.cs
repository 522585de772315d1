/*
 * Builds the home navigation list, formats the labels for window interaction state and the
 * signed-in account, and loads the account avatar. ApplyAuthAccountView clears the avatar, sets
 * the display name and initials, then starts LoadAuthAvatarAsync without awaiting it. A shared
 * counter, _authAvatarLoadVersion, is incremented on each apply so that a load which finishes late
 * can tell it is stale and dispose its bitmap. The observable properties declared at the end raise
 * change notices for the computed properties that depend on them.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Views;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Marketplace.ViewModels;
using Taldevan.Desktop.Features.Marketplace.Views;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.Views;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Voice.Views;
using Taldevan.Desktop.Features.Motion.Models;
using FluentIcons.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media.TextFormatting;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    private static IReadOnlyCollection<HomeNavigationItemView> CreateNavigationItems(bool marketplaceUiEnabled)
    {
        // Base order is characters, voices, settings; the optional marketplace item is inserted
        // among them.
        var navigationItems = new List<HomeNavigationItemView>
        {
            new HomeNavigationItemView("キャラ一覧", Symbol.PeopleCommunity, HomeScreenKind.Characters),
            new HomeNavigationItemView("ボイス一覧", Symbol.MusicNote2, HomeScreenKind.Voices),
            new HomeNavigationItemView("設定", Symbol.Settings, HomeScreenKind.Settings)
        };
        if (marketplaceUiEnabled)
        {
            // Index 2 puts the marketplace after voices and before settings, giving four items.
            navigationItems.Insert(2, new HomeNavigationItemView("マーケット", Symbol.BuildingShop, HomeScreenKind.Marketplace));
        }

        return navigationItems;
    }

    private static string FormatWindowInteractionState(WindowInteractionStateEvent state)
    {
        // A non-blank message always wins over the mode label; modes without a case get the
        // generic fallback label.
        if (!string.IsNullOrWhiteSpace(state.Message))
        {
            return state.Message;
        }

        return state.Mode switch
        {
            WindowInteractionMode.ClickThrough => "クリック透過",
            WindowInteractionMode.MoveArmed => "移動待機中: キャラクターウィンドウをドラッグできます。",
            _ => "不明",
        };
    }

    private static MotionStateKey ParseMotionStateKey(string state)
    {
        // No validation or parsing happens here; the raw string becomes the key as is.
        return new MotionStateKey(state);
    }

    private static string FormatAuthUser(AuthenticatedUser user)
    {
        // Takes the first non-blank of display name, email and Cognito username; otherwise the
        // Cognito sub is returned unchecked, even if blank.
        if (!string.IsNullOrWhiteSpace(user.DisplayName))
        {
            return user.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            return user.Email;
        }

        if (!string.IsNullOrWhiteSpace(user.CognitoUsername))
        {
            return user.CognitoUsername;
        }

        return user.CognitoSub;
    }

    private void ApplyAuthAccountView(AuthenticatedUser? user)
    {
        // Each call takes a new version, e.g. a first call gets 1 and a second call gets 2, so a
        // load started by the first call that finishes afterwards compares 1 with 2 and disposes
        // its bitmap.
        var avatarVersion = Interlocked.Increment(ref _authAvatarLoadVersion);
        // Cleared first so the previous user's image is not shown while the new one loads or after
        // sign-out.
        AuthAvatarImageSource = null;

        if (user is null)
        {
            AuthDisplayName = "未ログイン";
            AuthAvatarInitials = "?";
            return;
        }

        AuthDisplayName = FormatAuthUser(user);
        AuthAvatarInitials = FormatAccountInitials(AuthDisplayName);
        // Fire-and-forget; the load swallows its own exceptions, so nothing is observed here.
        _ = LoadAuthAvatarAsync(user.AvatarImageUrl, avatarVersion);
    }

    private async Task LoadAuthAvatarAsync(string? avatarImageUrl, int avatarVersion)
    {
        if (string.IsNullOrWhiteSpace(avatarImageUrl))
        {
            return;
        }

        // Any failure, including cancellation, a bad image or an unreadable file, is swallowed and
        // leaves the avatar unset.
        try
        {
            Bitmap? bitmap = null;
            // Only absolute http or https URIs are downloaded; every other value is tried as a
            // local file path.
            if (Uri.TryCreate(avatarImageUrl, UriKind.Absolute, out var avatarUri)
                && (avatarUri.Scheme == Uri.UriSchemeHttp || avatarUri.Scheme == Uri.UriSchemeHttps))
            {
                // A fresh client per load, disposed when this block ends.
                using var client = new HttpClient();
                // The shutdown token stops the download on shutdown, and ConfigureAwait(false)
                // keeps decoding off the captured context.
                await using var stream = await client.GetStreamAsync(avatarUri, _shutdown.Token).ConfigureAwait(false);
                bitmap = new Bitmap(stream);
            }
            else if (File.Exists(avatarImageUrl))
            {
                bitmap = new Bitmap(avatarImageUrl);
            }

            // Null when the value is neither a web URI nor an existing file.
            if (bitmap is null)
            {
                return;
            }

            await DispatchAsync(() =>
            {
                // The version is checked again when the assignment runs, so a newer apply that
                // happened during the download wins.
                if (avatarVersion == Volatile.Read(ref _authAvatarLoadVersion))
                {
                    AuthAvatarImageSource = bitmap;
                }
                else
                {
                    // A stale bitmap is referenced nowhere else, so it is disposed here.
                    bitmap.Dispose();
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private static string FormatAccountInitials(string displayName)
    {
        // Example: "  alice " trims to "alice" and yields "A"; an empty or whitespace-only name
        // yields "?".
        var normalized = displayName.Trim();
        if (normalized.Length == 0)
        {
            return "?";
        }

        return normalized[..1].ToUpperInvariant();
    }

    private static bool ResolveDebugToolsVisible()
    {
        // Visibility depends only on the product-level flag, not on any state in this view model.
        return DaldalixDesktopProduct.AreDebugToolsEnabled();
    }

    /// <summary>
    /// Changing the selected screen refreshes the per-screen flags and the telemetry summary text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettingsTopScreen))]
    [NotifyPropertyChangedFor(nameof(IsVadSettingsScreen))]
    [NotifyPropertyChangedFor(nameof(IsUpdateSettingsScreen))]
    [NotifyPropertyChangedFor(nameof(IsDiagnosticsSettingsScreen))]
    [NotifyPropertyChangedFor(nameof(QueuedTelemetrySummaryText))]
    public partial SettingsScreenKind SelectedSettingsScreen { get; set; } = SettingsScreenKind.Top;

    [ObservableProperty]
    public partial NotificationType StatusType { get; set; } = NotificationType.Information;

    /// <summary>
    /// Setting or clearing the dialog refreshes both the open flag and the blur flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuthoringInterruptionDialogOpen))]
    [NotifyPropertyChangedFor(nameof(IsCharacterDialogBlurActive))]
    public partial CharacterEditorDialogView? ActiveAuthoringInterruptionDialog { get; set; }

    /// <summary>
    /// Assigning or clearing the bitmap refreshes the image and fallback visibility flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAuthAvatarImage))]
    [NotifyPropertyChangedFor(nameof(IsAuthAvatarFallbackVisible))]
    public partial Bitmap? AuthAvatarImageSource { get; set; }
}
