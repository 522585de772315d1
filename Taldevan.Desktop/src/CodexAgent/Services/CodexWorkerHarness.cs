/*
 * Turns worker session and turn requests into anonymous payloads for CodexAppServerClient and
 * reads thread or turn ids back out of the JSON replies. Every session and turn start maps the
 * permission mode to a sandbox and approval pair. Model, service tier and effort values that mean
 * "default" are sent as null. Starting a session tries to fork a source thread first and falls
 * back to a fresh thread on any failure except cancellation. Starting a turn outside full access
 * first reads the workspace's effective config and rebuilds the workspace-write sandbox policy
 * from it. Malformed config throws before any turn is sent.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class CodexWorkerHarness : IWorkerHarness
{
    /// <summary>
    /// The harness's only state; every public method delegates to this client, so nothing per
    /// session is kept here.
    /// </summary>
    private readonly CodexAppServerClient _client;

    public CodexWorkerHarness(CodexAppServerClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Raised only when a fork fails and the start falls back to a new thread. Handlers run inline
    /// inside the catch block, so a handler that throws aborts the start.
    /// </summary>
    public event Action<WorkerHarnessEvent>? EventReceived;

    public async Task<WorkerSessionStartResult> StartSessionAsync(
        WorkerSessionStartRequest request,
        CancellationToken cancellationToken)
    {
        // Computed once and shared by the fork and the fallback start, so both request the same
        // sandbox and approval settings.
        var executionPolicy = ResolveExecutionPolicy(request.PermissionMode);
        if (!string.IsNullOrWhiteSpace(request.SourceThreadId))
        {
            try
            {
                // Differs from the fresh-start payload by carrying the source threadId and leaving
                // out serviceName, dynamicTools and experimentalRawEvents.
                var fork = await _client.ThreadForkAsync(
                    new
                    {
                        threadId = request.SourceThreadId,
                        cwd = request.Workspace,
                        approvalPolicy = executionPolicy.ApprovalPolicy,
                        approvalsReviewer = "user",
                        sandbox = executionPolicy.Sandbox,
                        model = ResolveModel(request.Model),
                        modelProvider = (string?)null,
                        serviceTier = ResolveServiceTier(request.Model),
                        config = (object?)null,
                        baseInstructions = (string?)null,
                        developerInstructions = request.DeveloperInstructions,
                        persistExtendedHistory = false,
                        excludeTurns = true
                    },
                    cancellationToken).ConfigureAwait(false);
                // A missing thread id throws inside the try, so the general catch below handles it
                // and a fresh thread is started instead of the error reaching the caller.
                return new WorkerSessionStartResult(
                    GetString(fork, "thread", "id") ?? throw new InvalidOperationException("Worker thread id was missing."));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that a cancelled fork does not turn into a fallback
                // start.
                throw;
            }
            catch
            {
                // The event carries the source thread id and a fixed kind code; the caught
                // exception itself is not passed on.
                EventReceived?.Invoke(new WorkerHarnessEvent(
                    request.SourceThreadId,
                    null,
                    "thread-fork-failed",
                    "作業スレッド派生に失敗したため新規開始します。",
                    DateTimeOffset.UtcNow));
            }
        }

        // Reached when no source thread is given or the fork failed; serviceName is sent only on
        // this path.
        var response = await _client.ThreadStartAsync(
            new
            {
                cwd = request.Workspace,
                approvalPolicy = executionPolicy.ApprovalPolicy,
                approvalsReviewer = "user",
                sandbox = executionPolicy.Sandbox,
                model = ResolveModel(request.Model),
                modelProvider = (string?)null,
                serviceTier = ResolveServiceTier(request.Model),
                config = (object?)null,
                baseInstructions = (string?)null,
                developerInstructions = request.DeveloperInstructions,
                persistExtendedHistory = false,
                excludeTurns = true,
                serviceName = request.ServiceName,
                dynamicTools = (object?)null,
                experimentalRawEvents = false
            },
            cancellationToken).ConfigureAwait(false);
        // Here a missing id reaches the caller, because there is no further fallback.
        return new WorkerSessionStartResult(
            GetString(response, "thread", "id") ?? throw new InvalidOperationException("Worker thread id was missing."));
    }

    public async Task<WorkerTurnStartResult> StartTurnAsync(
        WorkerTurnStartRequest request,
        CancellationToken cancellationToken)
    {
        // The turn payload reuses only the approval policy. The sandbox goes out as the
        // object-shaped sandboxPolicy built below, not as the thread-level sandbox string.
        var executionPolicy = ResolveExecutionPolicy(request.PermissionMode);
        // ConfigReadAsync is awaited only outside full access, which costs one extra round trip on
        // every such turn. Its reply is parsed before TurnStartAsync, so bad settings stop the
        // turn from being sent.
        var sandboxPolicy = request.PermissionMode == CodexPermissionMode.FullAccess
            ? CreateFullAccessTurnSandboxPolicy()
            : CreateWorkspaceWriteTurnSandboxPolicy(
                ParseWorkspaceWriteSettings(
                    await _client.ConfigReadAsync(request.Workspace, cancellationToken).ConfigureAwait(false)));
        // Unlike the thread calls, this payload also sends effort and a fixed "concise" summary.
        var response = await _client.TurnStartAsync(
            new
            {
                threadId = request.ThreadId,
                input = BuildTurnInput(request.Prompt, request.ImageAttachments),
                cwd = request.Workspace,
                approvalPolicy = executionPolicy.ApprovalPolicy,
                approvalsReviewer = "user",
                sandboxPolicy,
                model = ResolveModel(request.Model),
                serviceTier = ResolveServiceTier(request.Model),
                effort = ResolveEffort(request.Model),
                summary = "concise"
            },
            cancellationToken).ConfigureAwait(false);
        // An absent turn id is not an error here; the result simply carries null.
        return new WorkerTurnStartResult(GetString(response, "turn", "id"));
    }

    public async Task<WorkerSessionResumeResult> ResumeSessionAsync(
        WorkerSessionResumeRequest request,
        CancellationToken cancellationToken)
    {
        // Resume converts only failures judged unrecoverable into AgentSessionRestoreException.
        // Other request errors and other exception types pass through unchanged.
        var executionPolicy = ResolveExecutionPolicy(request.PermissionMode);
        JsonElement response;
        try
        {
            // Like start and fork, resume maps a "default" model and a "default" or "standard"
            // service tier to null.
            response = await _client.ThreadResumeAsync(
                new
                {
                    threadId = request.ThreadId,
                    cwd = request.Workspace,
                    approvalPolicy = executionPolicy.ApprovalPolicy,
                    approvalsReviewer = "user",
                    sandbox = executionPolicy.Sandbox,
                    model = ResolveModel(request.Model),
                    modelProvider = (string?)null,
                    serviceTier = ResolveServiceTier(request.Model),
                    config = (object?)null,
                    baseInstructions = (string?)null,
                    developerInstructions = request.DeveloperInstructions,
                    excludeTurns = true
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (CodexAppServerRequestException exception) when (IsUnrecoverableResumeFailure(exception))
        {
            // Carries the thread id so callers can tell which saved thread could not be restored,
            // and keeps the original exception as the inner one.
            throw new AgentSessionRestoreException(
                request.ThreadId,
                $"保存済みのWorkerAIスレッドを復元できませんでした: {exception.Message}",
                exception);
        }

        // A reply without an id throws InvalidOperationException, not the restore exception.
        return new WorkerSessionResumeResult(GetString(response, "thread", "id")
            ?? throw new InvalidOperationException("Resumed worker thread id was missing."));
    }

    public Task SteerTurnAsync(
        WorkerTurnSteerRequest request,
        CancellationToken cancellationToken)
    {
        // Returns the client's task directly. A steer sends only the input and the caller's TurnId
        // as expectedTurnId, with no policy or model settings.
        return _client.TurnSteerAsync(
            new
            {
                threadId = request.ThreadId,
                input = BuildTurnInput(request.Prompt, request.ImageAttachments),
                expectedTurnId = request.TurnId
            },
            cancellationToken);
    }

    /// <summary>
    /// A blank value or "default" in any letter case becomes null, so "Default" sends no model; any
    /// other value passes through unchanged.
    /// </summary>
    private static string? ResolveModel(WorkModelSettings settings)
    {
        return string.IsNullOrWhiteSpace(settings.Model)
            || string.Equals(settings.Model, "default", StringComparison.OrdinalIgnoreCase)
            ? null
            : settings.Model;
    }

    /// <summary>
    /// Pairs the thread-level sandbox name with the approval policy sent alongside it.
    /// </summary>
    private sealed record CodexExecutionPolicy(string Sandbox, string ApprovalPolicy);

    private static CodexExecutionPolicy ResolveExecutionPolicy(CodexPermissionMode permissionMode)
    {
        // Only FullAccess gets the unrestricted pair; every other mode, including enum values not
        // listed here, gets workspace-write with on-request approval.
        return permissionMode == CodexPermissionMode.FullAccess
            ? new CodexExecutionPolicy(
                Sandbox: "danger-full-access",
                ApprovalPolicy: "never")
            : new CodexExecutionPolicy(
                Sandbox: "workspace-write",
                ApprovalPolicy: "on-request");
    }

    private static object CreateFullAccessTurnSandboxPolicy()
    {
        // The turn-level policy uses a camelCase type tag, unlike the kebab-case sandbox strings
        // used at thread level.
        return new
        {
            type = "dangerFullAccess"
        };
    }

    private static object CreateWorkspaceWriteTurnSandboxPolicy(CodexWorkspaceWriteSettings settings)
    {
        return new
        {
            type = "workspaceWrite",
            writableRoots = settings.WritableRoots,
            networkAccess = settings.NetworkAccess,
            excludeTmpdirEnvVar = settings.ExcludeTmpdirEnvVar,
            excludeSlashTmp = settings.ExcludeSlashTmp
        };
    }

    /// <summary>
    /// Needs an object reply with an object "config", otherwise it throws. A missing or null
    /// sandbox_workspace_write section gives Default, and a non-object section throws. Inside the
    /// section, absent fields take defaults but fields of the wrong type throw.
    /// </summary>
    private static CodexWorkspaceWriteSettings ParseWorkspaceWriteSettings(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("config", out var configValue)
            || configValue.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Codexの実効sandbox設定を取得できませんでした。");
        }

        if (!configValue.TryGetProperty("sandbox_workspace_write", out var settingsValue)
            || settingsValue.ValueKind == JsonValueKind.Null)
        {
            return CodexWorkspaceWriteSettings.Default;
        }

        if (settingsValue.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Codexのworkspace-write設定が不正です。");
        }

        return new CodexWorkspaceWriteSettings(
            ReadStringArray(settingsValue, "writable_roots"),
            ReadBoolean(settingsValue, "network_access"),
            ReadBoolean(settingsValue, "exclude_tmpdir_env_var"),
            ReadBoolean(settingsValue, "exclude_slash_tmp"));
    }

    /// <summary>
    /// Absent gives an empty array. A JSON null or any other non-array throws. Every item must be a
    /// non-blank string, so ["/a", ""] throws rather than skipping the blank entry.
    /// </summary>
    private static string[] ReadStringArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var arrayValue))
        {
            return Array.Empty<string>();
        }

        if (arrayValue.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException($"Codexの{propertyName}設定が不正です。");
        }

        var values = new List<string>();
        foreach (var itemValue in arrayValue.EnumerateArray())
        {
            if (itemValue.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(itemValue.GetString()))
            {
                throw new InvalidOperationException($"Codexの{propertyName}設定が不正です。");
            }

            values.Add(itemValue.GetString()!);
        }

        return values.ToArray();
    }

    /// <summary>
    /// Absent gives false. A JSON null or a string such as "true" throws, because only the literals
    /// true and false are accepted.
    /// </summary>
    private static bool ReadBoolean(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var valueElement))
        {
            return false;
        }

        if (valueElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidOperationException($"Codexの{propertyName}設定が不正です。");
        }

        return valueElement.GetBoolean();
    }

    /// <summary>
    /// Follows the same rule as ResolveModel: blank or "default" in any case becomes null.
    /// </summary>
    private static string? ResolveEffort(WorkModelSettings settings)
    {
        return string.IsNullOrWhiteSpace(settings.Effort)
            || string.Equals(settings.Effort, "default", StringComparison.OrdinalIgnoreCase)
            ? null
            : settings.Effort;
    }

    private static string? ResolveServiceTier(WorkModelSettings settings)
    {
        // Also treats "standard" as no tier, so "Standard" and "DEFAULT" both send null.
        return string.IsNullOrWhiteSpace(settings.ServiceTier)
            || string.Equals(settings.ServiceTier, "default", StringComparison.OrdinalIgnoreCase)
            || string.Equals(settings.ServiceTier, "standard", StringComparison.OrdinalIgnoreCase)
            ? null
            : settings.ServiceTier;
    }

    public Task InterruptTurnAsync(
        WorkerTurnInterruptRequest request,
        CancellationToken cancellationToken)
    {
        // Passes both ids through unchanged, with no reply to check.
        return _client.TurnInterruptAsync(
            new
            {
                threadId = request.ThreadId,
                turnId = request.TurnId
            },
            cancellationToken);
    }

    public async Task<WorkerSessionReadResult> ReadSessionAsync(
        WorkerSessionReadRequest request,
        CancellationToken cancellationToken)
    {
        // The reply is returned raw, and the thread id in the result is echoed from the request,
        // not read from the reply.
        var response = await _client.ThreadReadAsync(
            new
            {
                threadId = request.ThreadId,
                includeTurns = request.IncludeTurns
            },
            cancellationToken).ConfigureAwait(false);
        return new WorkerSessionReadResult(request.ThreadId, response);
    }

    private sealed record CodexWorkspaceWriteSettings(
        string[] WritableRoots,
        bool NetworkAccess,
        bool ExcludeTmpdirEnvVar,
        bool ExcludeSlashTmp)
    {
        /// <summary>
        /// Matches what the readers return for absent keys, so a missing section and an empty {}
        /// section produce the same policy.
        /// </summary>
        public static CodexWorkspaceWriteSettings Default { get; } = new(
            [],
            NetworkAccess: false,
            ExcludeTmpdirEnvVar: false,
            ExcludeSlashTmp: false);
    }

    private static object TextInput(string text)
    {
        // text_elements is always sent as an empty array.
        return new
        {
            type = "text",
            text,
            text_elements = Array.Empty<object>()
        };
    }

    private static object[] BuildTurnInput(
        string text,
        IReadOnlyList<AgentImageAttachment>? attachments)
    {
        // The text always comes first and the images follow in attachment order; a null or empty
        // list yields a one-element array.
        var inputs = new List<object> { TextInput(text) };
        if (attachments is null)
        {
            return inputs.ToArray();
        }

        foreach (var attachment in attachments)
        {
            inputs.Add(ImageInput(attachment));
        }

        return inputs.ToArray();
    }

    private static object ImageInput(AgentImageAttachment attachment)
    {
        // A local file wins only if its path is non-blank and the file exists when the input is
        // built; otherwise the data URI is used.
        if (!string.IsNullOrWhiteSpace(attachment.LocalPath)
            && File.Exists(attachment.LocalPath))
        {
            return new
            {
                type = "localImage",
                path = attachment.LocalPath,
                name = (string?)null
            };
        }

        if (string.IsNullOrWhiteSpace(attachment.DataUri))
        {
            // With neither source available the whole turn input fails, so no part of the turn is
            // sent.
            throw new InvalidOperationException(
                $"画像添付 '{attachment.FileName}' の送信用payloadがありません。");
        }

        return new
        {
            type = "image",
            url = attachment.DataUri,
            name = (string?)null
        };
    }

    /// <summary>
    /// Walks the property path one step at a time and returns null if any step is not an object or
    /// lacks the property. For the leaf, strings come back as-is, numbers as raw text and booleans
    /// as "true" or "false"; null, objects and arrays give null. Example: {"thread":{"id":7}} with
    /// "thread","id" gives "7".
    /// </summary>
    private static string? GetString(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var segment in path)
        {
            if (current.ValueKind != JsonValueKind.Object
                || !current.TryGetProperty(segment, out current))
            {
                return null;
            }
        }

        return current.ValueKind switch
        {
            JsonValueKind.String => current.GetString(),
            JsonValueKind.Number => current.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    private static bool IsUnrecoverableResumeFailure(CodexAppServerRequestException exception)
    {
        // The method name must match "thread/resume" exactly and case-sensitively, or the failure
        // counts as recoverable.
        if (!string.Equals(exception.Method, "thread/resume", StringComparison.Ordinal))
        {
            return false;
        }

        var message = exception.Message;
        // Case-insensitive substring checks on the message. " is archived" needs a leading space,
        // so it only matches after a preceding word.
        return message.Contains("thread not found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("session not found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("conversation not found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("no rollout found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("rollout not found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("invalid thread id", StringComparison.OrdinalIgnoreCase)
            || message.Contains("invalid session id", StringComparison.OrdinalIgnoreCase)
            || message.Contains(" is archived", StringComparison.OrdinalIgnoreCase);
    }
}
