/*
 * Turns an agent snapshot into the worker status the chat view shows: the connection state,
 * whether a runtime warning appears, its severity and message, the configuration message, and a
 * label for the worker run status. The warning and message helpers take a configuration snapshot
 * alongside the agent snapshot. ResolveWorkerConfiguration derives that configuration when the
 * snapshot does not carry one. The two observable fields raise change notifications for many
 * derived properties, so setting either one refreshes the dependent bindings. Most messages prefer
 * text supplied by the snapshot or configuration and fall back to fixed Japanese strings.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{

    /// <summary>
    /// Starts as Connecting. Every change notifies the listed connection-indicator and
    /// permission-mode properties, so any new property derived from this field must be added here
    /// or its binding goes stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectedAgentConnected))]
    [NotifyPropertyChangedFor(nameof(AgentProviderConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(AgentProviderConnectionStatusSymbol))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderConnectionConnected))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderConnectionConnecting))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderConnectionFailed))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderConnectionDisconnected))]
    [NotifyPropertyChangedFor(nameof(CanChangeCodexPermissionMode))]
    [NotifyPropertyChangedFor(nameof(CanConfirmCodexPermissionModeConfirmation))]
    [NotifyPropertyChangedFor(nameof(CodexPermissionModeToolTip))]
    private AgentConnectionState _selectedAgentConnectionState = AgentConnectionState.Connecting;

    /// <summary>
    /// Starts as Active. Besides notifying the read-only, archive, attachment and model-switch
    /// properties, a change re-evaluates whether RefreshWorkerModelCatalogCommand can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectedConversationReadOnly))]
    [NotifyPropertyChangedFor(nameof(CanOperateSelectedConversation))]
    [NotifyPropertyChangedFor(nameof(IsSelectedConversationArchiving))]
    [NotifyPropertyChangedFor(nameof(IsSelectedConversationArchived))]
    [NotifyPropertyChangedFor(nameof(SelectedConversationLifecycleMessage))]
    [NotifyPropertyChangedFor(nameof(CanAddChatImageAttachments))]
    [NotifyPropertyChangedFor(nameof(ChatImageAttachmentButtonToolTip))]
    [NotifyPropertyChangedFor(nameof(CanSwitchWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelSwitchToolTip))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private CharacterConversationLifecycleState _selectedConversationLifecycleState =
        CharacterConversationLifecycleState.Active;

    /// <summary>
    /// A null RuntimeReadiness matches none of the property patterns. Without readiness, only an
    /// unavailable provider or a failed configuration publication can raise the warning.
    /// </summary>
    private static bool ShouldShowWorkerRuntimeWarning(
        AgentSnapshot snapshot,
        AgentConfigurationSnapshot configuration)
        => !snapshot.ProviderAvailable
            || configuration.State == AgentConfigurationPublicationState.Failed
            || snapshot.RuntimeReadiness is
                { Installation: AgentInstallationState.Missing or AgentInstallationState.Invalid }
                or { Connection: AgentConnectionState.Failed }
                or { Authentication: AgentAuthenticationState.Required or AgentAuthenticationState.Failed };

    /// <summary>
    /// Readiness takes priority over AgentConnected. Without either, a DaemonStatus of "starting"
    /// in any letter case maps to Connecting, and any other value, null included, maps to
    /// Disconnected. Example: no readiness, AgentConnected false and DaemonStatus "Starting" give
    /// Connecting.
    /// </summary>
    private static AgentConnectionState ResolveAgentConnectionState(AgentSnapshot snapshot)
    {
        if (snapshot.RuntimeReadiness is { } readiness)
        {
            return readiness.Connection;
        }

        if (snapshot.AgentConnected)
        {
            return AgentConnectionState.Connected;
        }

        return string.Equals(snapshot.DaemonStatus, "starting", StringComparison.OrdinalIgnoreCase)
            ? AgentConnectionState.Connecting
            : AgentConnectionState.Disconnected;
    }

    /// <summary>
    /// Only hard failures count as Error: an invalid installation, a failed connection, failed
    /// authentication or a failed configuration publication. A missing installation, required
    /// authentication or an unavailable provider on its own stays a Warning.
    /// </summary>
    private static WorkerRuntimeNoticeSeverity ResolveWorkerRuntimeWarningSeverity(
        AgentSnapshot snapshot,
        AgentConfigurationSnapshot configuration)
    {
        var readiness = snapshot.RuntimeReadiness;
        return configuration.State == AgentConfigurationPublicationState.Failed
            || readiness?.Installation is AgentInstallationState.Invalid
            || readiness?.Connection is AgentConnectionState.Failed
            || readiness?.Authentication is AgentAuthenticationState.Failed
                ? WorkerRuntimeNoticeSeverity.Error
                : WorkerRuntimeNoticeSeverity.Warning;
    }

    /// <summary>
    /// The checks run in fixed priority order, and the first match wins. Example: a missing
    /// installation together with required authentication yields only the installation message.
    /// </summary>
    private string ResolveWorkerRuntimeWarningMessage(
        AgentSnapshot snapshot,
        AgentConfigurationSnapshot configuration)
    {
        if (!snapshot.ProviderAvailable)
        {
            return ResolveAgentUnavailableMessage(snapshot);
        }

        var readiness = snapshot.RuntimeReadiness;
        // A blank display name falls back to a lookup by ProviderId through _agent.
        var providerName = string.IsNullOrWhiteSpace(snapshot.ProviderDisplayName)
            ? _agent.ResolveProviderDisplayName(snapshot.ProviderId)
            : snapshot.ProviderDisplayName;

        if (readiness?.Installation is AgentInstallationState.Missing or AgentInstallationState.Invalid)
        {
            return providerName + "が見つかりません。必要なCLIまたはアプリをインストールしてから再確認してください。";
        }

        if (readiness?.Connection == AgentConnectionState.Failed)
        {
            return providerName + "に接続できません。再確認してください。";
        }

        if (readiness?.Authentication == AgentAuthenticationState.Required)
        {
            return providerName + "の認証が必要です。ログイン後に再確認してください。";
        }

        if (readiness?.Authentication == AgentAuthenticationState.Failed)
        {
            return providerName + "の認証に失敗しました。認証状態を確認してください。";
        }

        // Configuration failure is checked after every readiness problem. Its text comes from the
        // configuration's own message first, then the catalog-unavailable message, then fixed
        // text.
        if (configuration.State == AgentConfigurationPublicationState.Failed)
        {
            if (!string.IsNullOrWhiteSpace(configuration.Message))
            {
                return configuration.Message;
            }

            return string.IsNullOrWhiteSpace(snapshot.WorkModelCatalogUnavailableMessage)
                ? "WorkerAIの設定項目を取得できませんでした。再確認してください。"
                : snapshot.WorkModelCatalogUnavailableMessage;
        }

        // When readiness is null, IsNullOrWhiteSpace(null) is true, so the fixed text is used and
        // Detail is never read.
        return string.IsNullOrWhiteSpace(readiness?.Detail)
            ? providerName + "の状態を確認できませんでした。再確認してください。"
            : readiness.Detail;
    }

    /// <summary>
    /// An explicit WorkConfiguration is returned as is. Otherwise an available catalog becomes
    /// Available with no options, and an unavailable catalog becomes Failed carrying its message,
    /// or NotRequested when there is no message.
    /// </summary>
    private static AgentConfigurationSnapshot ResolveWorkerConfiguration(AgentSnapshot snapshot)
    {
        if (snapshot.WorkConfiguration is not null)
        {
            return snapshot.WorkConfiguration;
        }

        if (snapshot.WorkModelCatalogAvailable)
        {
            return new AgentConfigurationSnapshot(
                AgentConfigurationPublicationState.Available,
                Array.Empty<AgentConfigurationOptionDescriptor>());
        }

        return string.IsNullOrWhiteSpace(snapshot.WorkModelCatalogUnavailableMessage)
            ? AgentConfigurationSnapshot.NotRequested
            : new AgentConfigurationSnapshot(
                AgentConfigurationPublicationState.Failed,
                Array.Empty<AgentConfigurationOptionDescriptor>(),
                snapshot.WorkModelCatalogUnavailableMessage);
    }

    /// <summary>
    /// NotPublished yields the provider-default-settings sentence before any supplied message is
    /// consulted. For the other states, an Available configuration with no messages ends in an
    /// empty string.
    /// </summary>
    private string ResolveWorkerConfigurationMessage(
        AgentSnapshot snapshot,
        AgentConfigurationSnapshot configuration)
    {
        if (configuration.State == AgentConfigurationPublicationState.NotPublished)
        {
            return (string.IsNullOrWhiteSpace(snapshot.ProviderDisplayName)
                ? _agent.ResolveProviderDisplayName(snapshot.ProviderId)
                : snapshot.ProviderDisplayName) + "の既定設定で実行します。";
        }

        if (!string.IsNullOrWhiteSpace(configuration.Message))
        {
            return configuration.Message;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.WorkModelCatalogUnavailableMessage))
        {
            return snapshot.WorkModelCatalogUnavailableMessage;
        }

        return configuration.State switch
        {
            AgentConfigurationPublicationState.NotRequested => "WorkerAIの設定項目をまだ取得していません。",
            AgentConfigurationPublicationState.Failed => "WorkerAIの設定項目を取得できませんでした。設定画面から再確認してください。",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Only the four exact lowercase values are translated; the match is case-sensitive. Other
    /// non-blank values pass through unchanged, and a null or blank value shows the idle label.
    /// Example: "Failed" is shown as "Failed".
    /// </summary>
    private static string FormatWorkerRunStatus(string status) => status switch
    {
        "running" => "作業中",
        "completed" => "完了",
        "failed" => "失敗",
        "interrupted" => "停止",
        _ when !string.IsNullOrWhiteSpace(status) => status,
        _ => "待機中"
    };

    /// <summary>
    /// Unlike FormatWorkerRunStatus, this comparison ignores case, so "Failed" counts as an error
    /// here.
    /// </summary>
    private static bool IsWorkerErrorStatus(string status)
        => string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase);
}
