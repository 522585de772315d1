/*
 * Drives the premium upsell dialog. ShowAsync fills in feature-specific copy, opens the dialog and
 * loads the plan price in the background, while the commands send the user to checkout or the
 * pricing page and re-check entitlements. Text that depends on checkout mode and entitlement
 * status is computed from EntitlementsStore on each read, so NotifyCheckoutStateChanged must run
 * whenever that store may have changed. Awaits use ConfigureAwait(false), so every bound property
 * write is routed through the UI dispatcher. Browser launching goes through a replaceable delegate
 * whose failures become warning notifications.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using AvaloniaNotificationType = Avalonia.Controls.Notifications.NotificationType;
using AvaloniaWindowNotificationManager = Avalonia.Controls.Notifications.WindowNotificationManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Billing.Models;
using Taldevan.Desktop.Features.Billing.Services;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Desktop.Features.Billing.ViewModels;

public sealed partial class PremiumGateViewModel : ObservableObject, IPremiumGateDialog
{
    private const string FreeTtsBenefit = "オリジナルボイスの作成、TTS/音声認識が無制限";
    private const decimal FixedConsumptionTaxRate = 0.1m;

    private readonly DesktopBillingClient _billingClient;
    private readonly EntitlementsStore _entitlements;
    private readonly Func<CancellationToken, Task<DesktopBillingIdentity>> _identityProvider;
    private readonly BillingLinkOptions _billingLinks;
    private readonly Action<Uri> _browserLauncher;
    /// <summary>
    /// Not readonly because SetNotificationService can swap it after construction.
    /// </summary>
    private IUserNotificationService _notifications;
    private readonly IUiDispatcher _dispatcher;
    [ObservableProperty]
    private bool _isOpen;
    [ObservableProperty]
    private bool _isPlanLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RefreshButtonText))]
    private bool _isRefreshingEntitlements;

    public PremiumGateViewModel(
        DesktopBillingClient billingClient,
        EntitlementsStore entitlements,
        Func<CancellationToken, Task<DesktopBillingIdentity>> identityProvider,
        IUserNotificationService notifications,
        IUiDispatcher dispatcher,
        BillingLinkOptions? billingLinks = null,
        Action<Uri>? browserLauncher = null)
    {
        _billingClient = billingClient;
        _entitlements = entitlements;
        _identityProvider = identityProvider;
        _notifications = notifications;
        _dispatcher = dispatcher;
        // Omitting billingLinks reads environment variables during construction, so an invalid
        // configured URL throws here.
        _billingLinks = billingLinks ?? BillingLinkOptions.LoadFromEnvironment();
        _browserLauncher = browserLauncher ?? LaunchSystemBrowser;
    }

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPlanSummary))]
    private string _planSummary = string.Empty;

    public string CharacterBenefit => "キャラクターをデスクトップに呼び出して会話・作業支援";
    public string EditingBenefit => "性格・見た目・モーションの詳細編集";
    public string VoiceBenefit => FreeTtsBenefit;
    public bool HasPlanSummary => !string.IsNullOrWhiteSpace(PlanSummary);
    public string RefreshButtonText => IsRefreshingEntitlements ? "課金状態を再確認中..." : "課金状態を再確認";
    public string PricingActionText =>
        _entitlements.CheckoutMode switch
        {
            DesktopBillingCheckoutModes.StartNow => "プランに加入",
            DesktopBillingCheckoutModes.InviteRequired => "利用方法を見る",
            _ => "料金ページを見る"
        };

    /// <summary>
    /// A pending status hides the generic notice only when the mode is neither StartNow nor
    /// InviteRequired. An invite-only mode still shows its notice while pending.
    /// </summary>
    public string EnrollmentNotice =>
        _entitlements.CheckoutMode switch
        {
            DesktopBillingCheckoutModes.InviteRequired => "現在、新規利用は招待制です。招待リンクからお申し込みください。",
            DesktopBillingCheckoutModes.StartNow => string.Empty,
            _ when _entitlements.Status == EntitlementStatus.Pending => string.Empty,
            _ => "アプリから加入可否を確認できません。Webの料金ページで最新の利用方法をご確認ください。"
        };

    public bool HasEnrollmentNotice => !string.IsNullOrWhiteSpace(EnrollmentNotice);

    public string PricingHelpText =>
        _entitlements.CheckoutMode == DesktopBillingCheckoutModes.StartNow
            ? "ブラウザで決済ページが開きます。購入後アプリに戻ると自動で反映されます。"
            : "ブラウザで料金と現在の利用方法をご確認いただけます。";

    public Task ShowAsync(PremiumFeature feature)
        => ShowAsync(feature, contextName: null);

    /// <summary>
    /// Runs on the UI thread. Checkout-dependent labels are refreshed before opening so the dialog
    /// opens with current text. The plan load is started without awaiting so the dialog appears at
    /// once, and LoadPlanAsync handles its own fetch failures.
    /// </summary>
    public Task ShowAsync(PremiumFeature feature, string? contextName)
        => _dispatcher.DispatchAsync(() =>
        {
            ApplyFeatureCopy(feature, contextName);
            NotifyCheckoutStateChanged();
            IsOpen = true;
            _ = LoadPlanAsync();
        });

    public void SetNotificationService(IUserNotificationService notifications)
    {
        _notifications = notifications;
    }

    public void Close()
    {
        _dispatcher.Dispatch(() => IsOpen = false);
    }

    [RelayCommand]
    private void ClosePremiumGate() => Close();

    [RelayCommand]
    private async Task OpenPricingAsync()
    {
        // A pending payment only shows an informational status, and neither the pricing page nor
        // checkout opens.
        if (_entitlements.Status == EntitlementStatus.Pending)
        {
            _notifications.SetStatus(
                "決済の反映を確認中です。少し待ってから課金状態を再確認してください。",
                AvaloniaNotificationType.Information);
            return;
        }

        // Any mode other than StartNow, including unrecognised ones, falls back to the public
        // pricing page. Only InviteRequired adds a notice first.
        if (_entitlements.CheckoutMode != DesktopBillingCheckoutModes.StartNow)
        {
            if (_entitlements.CheckoutMode == DesktopBillingCheckoutModes.InviteRequired)
            {
                _notifications.SetStatus(
                    "現在は招待制です。Webで利用方法をご確認ください。",
                    AvaloniaNotificationType.Information);
            }
            OpenBrowser(_billingLinks.PricingUri, "料金ページを開けませんでした");
            return;
        }

        try
        {
            var identity = await _identityProvider(CancellationToken.None).ConfigureAwait(false);
            // A missing identity or blank token asks the user to log in again instead of calling
            // the billing API.
            if (identity is null || string.IsNullOrWhiteSpace(identity.AccessToken))
            {
                _notifications.SetStatus("決済を開始するには、もう一度ログインしてください。", AvaloniaNotificationType.Warning);
                return;
            }
            var checkoutUri = await _billingClient
                .CreateCheckoutSessionAsync(identity.AccessToken, CancellationToken.None)
                .ConfigureAwait(false);
            OpenBrowser(checkoutUri, "決済ページを開けませんでした");
        }
        catch (Exception exception)
        {
            // Failures from the identity provider or from checkout session creation are reported
            // as a warning with the exception message and are not propagated to the command.
            _notifications.SetStatus($"決済ページを開けませんでした: {exception.Message}", AvaloniaNotificationType.Warning);
        }
    }

    [RelayCommand]
    private async Task RefreshEntitlementsAsync()
    {
        // The flag is read here but set through the dispatcher below, so it blocks repeat runs
        // once that first set has taken effect.
        if (IsRefreshingEntitlements)
        {
            return;
        }

        await _dispatcher.DispatchAsync(() => IsRefreshingEntitlements = true)
            .ConfigureAwait(false);
        try
        {
            await _entitlements.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
            // Labels are refreshed before the premium check so they reflect the new mode even when
            // the dialog stays open.
            await _dispatcher.DispatchAsync(NotifyCheckoutStateChanged)
                .ConfigureAwait(false);
            // Becoming premium closes the dialog without a status message. Close dispatches on its
            // own.
            if (_entitlements.IsPremium)
            {
                Close();
                return;
            }

            if (_entitlements.Status == EntitlementStatus.Pending)
            {
                _notifications.SetStatus(
                    "決済の反映を確認中です。少し待ってから再確認してください。",
                    AvaloniaNotificationType.Information);
            }
            else if (_entitlements.Status == EntitlementStatus.Error)
            {
                _notifications.SetStatus(
                    "課金状態を確認できませんでした。通信状態を確認して再試行してください。",
                    AvaloniaNotificationType.Warning);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit path, so the button text resets even when RefreshAsync throws
            // something other than cancellation, which then propagates after this reset.
            await _dispatcher.DispatchAsync(() => IsRefreshingEntitlements = false)
                .ConfigureAwait(false);
        }
    }

    private async Task LoadPlanAsync()
    {
        await _dispatcher.DispatchAsync(() => IsPlanLoading = true).ConfigureAwait(false);
        try
        {
            var plan = await _billingClient.GetPlanAsync(CancellationToken.None).ConfigureAwait(false);
            // An unusable plan formats to empty, which hides the summary through HasPlanSummary.
            await _dispatcher.DispatchAsync(() => PlanSummary = FormatPlanSummary(plan)).ConfigureAwait(false);
        }
        catch
        {
            // 料金情報の取得失敗はポップアップ本体の利用をブロックしない。
            await _dispatcher.DispatchAsync(() => PlanSummary = string.Empty).ConfigureAwait(false);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() => IsPlanLoading = false).ConfigureAwait(false);
        }
    }

    private void ApplyFeatureCopy(PremiumFeature feature, string? contextName)
    {
        switch (feature)
        {
            case PremiumFeature.CallCharacter:
                // A blank or missing contextName falls back to a generic character word. Otherwise
                // the name is trimmed before it goes into the title.
                var characterName = string.IsNullOrWhiteSpace(contextName) ? "キャラクター" : contextName.Trim();
                Title = $"{characterName}をデスクトップに呼び出すにはプレミアムプランが必要です";
                Description = "作ったキャラクターとの会話・作業支援は、プレミアムプランでお楽しみいただけます。";
                break;

            case PremiumFeature.EditCharacter:
                Title = "キャラクターの詳細編集はプレミアムプランの機能です";
                Description = "性格・見た目・表情・モーション・会話設定を細かく磨けます。";
                break;

            case PremiumFeature.CreateVoice:
                Title = "オリジナルボイスの作成はプレミアムプランの機能です";
                Description = "あなたの声や好きな声から、キャラクター専用のボイスを作れます。";
                break;

            default:
                // Only the three listed features have copy, and any other value throws.
                throw new ArgumentOutOfRangeException(nameof(feature), feature, null);
        }

        // Pending and Error statuses replace only the description and keep the feature title.
        if (_entitlements.Status == EntitlementStatus.Pending)
        {
            Description = "決済情報を受け付けました。反映を確認中のため、少し待ってから課金状態を再確認してください。";
        }
        else if (_entitlements.Status == EntitlementStatus.Error)
        {
            Description = "課金状態を確認できませんでした。通信状態を確認して、課金状態を再確認してください。";
        }
    }

    internal static string FormatPlanSummary(DesktopBillingPlan plan)
    {
        // A negative amount or blank name yields empty, so no summary is shown. Zero is accepted.
        if (plan.MonthlyAmount < 0 || string.IsNullOrWhiteSpace(plan.DisplayName))
        {
            return string.Empty;
        }
        // JPY in any casing is shown with the yen character. Other codes are appended as given.
        var currency = string.Equals(plan.Currency, "JPY", StringComparison.OrdinalIgnoreCase)
            ? "円"
            : plan.Currency;
        if (plan.TaxIncluded)
        {
            return $"{plan.DisplayName} ・ 月額{plan.MonthlyAmount:N0}{currency}（税込）";
        }

        // Tax-exclusive prices get a fixed 10% added and are rounded to a whole unit away from
        // zero. For example, 980 becomes 1078, and 985 becomes 1083.5 and then 1084. The base
        // price uses N0, so any fraction in it is rounded only for display.
        var amountIncludingTax = decimal.ToInt64(
            decimal.Round(plan.MonthlyAmount * (1m + FixedConsumptionTaxRate), MidpointRounding.AwayFromZero));
        return $"{plan.DisplayName} ・ 月額{plan.MonthlyAmount:N0}{currency}（税抜）" +
            $"・{amountIncludingTax:N0}{currency}（税込）";
    }

    private void NotifyCheckoutStateChanged()
    {
        // These four properties read EntitlementsStore directly and raise no change events of
        // their own.
        OnPropertyChanged(nameof(PricingActionText));
        OnPropertyChanged(nameof(EnrollmentNotice));
        OnPropertyChanged(nameof(HasEnrollmentNotice));
        OnPropertyChanged(nameof(PricingHelpText));
    }

    private void OpenBrowser(Uri uri, string failureMessage)
    {
        try
        {
            // Any exception from the launcher, including the ones LaunchSystemBrowser throws,
            // becomes a warning prefixed with failureMessage.
            _browserLauncher(uri);
        }
        catch (Exception exception)
        {
            _notifications.SetStatus($"{failureMessage}: {exception.Message}", AvaloniaNotificationType.Warning);
        }
    }

    private static void LaunchSystemBrowser(Uri uri)
    {
        var url = uri.AbsoluteUri;
        ProcessStartInfo startInfo;

        // macOS and other non-Windows systems run an opener command with the URL as a separate
        // argument. Windows hands the URL itself to the shell, which opens it with the default
        // handler.
        if (OperatingSystem.IsMacOS())
        {
            startInfo = new ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add(url);
        }
        else if (OperatingSystem.IsWindows())
        {
            startInfo = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            };
        }
        else
        {
            startInfo = new ProcessStartInfo("xdg-open")
            {
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add(url);
        }

        // Start can return null without throwing. With shell execute this means a running process
        // took the URL; otherwise this turns that case into an error.
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            if (startInfo.UseShellExecute)
            {
                return;
            }
            throw new InvalidOperationException("ブラウザを起動できませんでした。");
        }
        // Only opener commands are checked. A non-zero exit within 5 seconds is an error, while a
        // command still running after 5 seconds counts as success.
        if (!startInfo.UseShellExecute
            && process.WaitForExit(TimeSpan.FromSeconds(5))
            && process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"ブラウザ起動コマンドが失敗しました。exit code: {process.ExitCode}");
        }
    }
}
