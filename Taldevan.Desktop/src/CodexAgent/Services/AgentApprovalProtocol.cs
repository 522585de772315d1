/*
 * Turns raw JSON-RPC approval requests from the server into view models, and turns the user's
 * choice back into the result object for the same request. CreateView picks a kind, title,
 * description and allowed decisions by method name and returns null for methods it does not know;
 * BuildResponse switches on the same method names to shape the reply. The permission, elicitation
 * and legacy methods each get their own reply shape, and every other method gets a camelCase
 * decision string. The JSON helpers treat missing or mistyped properties as absent, returning null
 * or a default.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public static class AgentApprovalProtocol
{
    public static ApprovalRequestView? CreateView(JsonElement request)
    {
        // A missing id becomes an empty string and missing params a default element, which the
        // helpers below treat as absent.
        var id = request.TryGetProperty("id", out var idElement) ? IdToString(idElement) : string.Empty;
        var method = GetString(request, "method");
        var parameters = request.TryGetProperty("params", out var paramsElement) ? paramsElement : default;
        var receivedAt = DateTimeOffset.UtcNow;

        // Only command-execution approvals read the allowed decisions from the request; the other
        // kinds use fixed lists, and elicitation offers no per-session choice. For the legacy
        // command approval, the command array joined with spaces is used as the description when
        // there is no reason.
        return method switch
        {
            "item/commandExecution/requestApproval" => new ApprovalRequestView(
                id,
                ApprovalKind.Command,
                "コマンド実行の承認",
                GetString(parameters, "reason") ?? "Codexがコマンド実行の承認を求めています。",
                NormalizeDecisions(parameters),
                receivedAt,
                GetString(parameters, "command"),
                GetString(parameters, "cwd"),
                GetString(parameters, "reason")),
            "item/fileChange/requestApproval" => new ApprovalRequestView(
                id,
                ApprovalKind.FileChange,
                "ファイル変更の承認",
                GetString(parameters, "reason") ?? "Codexがファイル変更の承認を求めています。",
                [ApprovalDecision.Accept, ApprovalDecision.AcceptForSession, ApprovalDecision.Decline, ApprovalDecision.Cancel],
                receivedAt),
            "item/permissions/requestApproval" => new ApprovalRequestView(
                id,
                ApprovalKind.Permissions,
                "追加権限の承認",
                GetString(parameters, "reason") ?? "Codexが追加権限の承認を求めています。",
                [ApprovalDecision.Accept, ApprovalDecision.AcceptForSession, ApprovalDecision.Decline, ApprovalDecision.Cancel],
                receivedAt),
            "mcpServer/elicitation/request" => new ApprovalRequestView(
                id,
                ApprovalKind.Tool,
                "MCPツール確認",
                GetString(parameters, "message") ?? "Codexが確認を求めています。",
                [ApprovalDecision.Accept, ApprovalDecision.Decline, ApprovalDecision.Cancel],
                receivedAt),
            "execCommandApproval" => new ApprovalRequestView(
                id,
                ApprovalKind.Legacy,
                "コマンド実行の承認",
                GetString(parameters, "reason") ?? JoinStringArray(parameters, "command") ??
                "Codexがコマンド実行の承認を求めています。",
                [ApprovalDecision.Accept, ApprovalDecision.AcceptForSession, ApprovalDecision.Decline, ApprovalDecision.Cancel],
                receivedAt,
                JoinStringArray(parameters, "command"),
                GetString(parameters, "cwd")),
            "applyPatchApproval" => new ApprovalRequestView(
                id,
                ApprovalKind.Legacy,
                "パッチ適用の承認",
                GetString(parameters, "reason") ?? "Codexがパッチ適用の承認を求めています。",
                [ApprovalDecision.Accept, ApprovalDecision.AcceptForSession, ApprovalDecision.Decline, ApprovalDecision.Cancel],
                receivedAt),
            _ => null
        };
    }

    public static object BuildResponse(JsonElement request, ApprovalDecision decision)
    {
        // The method is read from the request element, so the element passed to CreateView must be
        // passed here too.
        var method = GetString(request, "method");
        var protocolDecision = DecisionToProtocol(decision);

        if (method == "item/permissions/requestApproval")
        {
            // Accepting echoes the requested permissions, while declining or cancelling grants an
            // empty object; scope is "session" only for AcceptForSession and "turn" otherwise.
            var accepted = decision is ApprovalDecision.Accept or ApprovalDecision.AcceptForSession;
            return new
            {
                permissions = accepted ? GetPermissions(request) : new { },
                scope = decision == ApprovalDecision.AcceptForSession ? "session" : "turn"
            };
        }

        if (method == "mcpServer/elicitation/request")
        {
            // AcceptForSession is sent as "accept"; decline and cancel keep their own strings.
            return new
            {
                action = decision == ApprovalDecision.AcceptForSession ? "accept" : protocolDecision,
                content = (object?)null,
                _meta = (object?)null
            };
        }

        // Legacy methods use their own vocabulary, where Cancel and any unlisted decision become
        // "abort"; every other method gets the camelCase decision string.
        return method is "execCommandApproval" or "applyPatchApproval"
            ? new { decision = decision switch
            {
                ApprovalDecision.Accept => "approved",
                ApprovalDecision.AcceptForSession => "approved_for_session",
                ApprovalDecision.Decline => "denied",
                _ => "abort"
            } }
            : new { decision = protocolDecision };
    }

    private static IReadOnlyList<ApprovalDecision> NormalizeDecisions(JsonElement parameters)
    {
        // A missing or non-array list falls back to all four decisions.
        if (parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("availableDecisions", out var available) ||
            available.ValueKind != JsonValueKind.Array)
        {
            return [ApprovalDecision.Accept, ApprovalDecision.AcceptForSession, ApprovalDecision.Decline, ApprovalDecision.Cancel];
        }

        var decisions = available.EnumerateArray()
            .Where(decision => decision.ValueKind == JsonValueKind.String)
            .Select(decision => decision.GetString())
            .Select(value => value switch
            {
                "accept" => (ApprovalDecision?)ApprovalDecision.Accept,
                "acceptForSession" => ApprovalDecision.AcceptForSession,
                "decline" => ApprovalDecision.Decline,
                "cancel" => ApprovalDecision.Cancel,
                _ => null
            })
            .Where(decision => decision is not null)
            .Select(decision => decision!.Value)
            .ToArray();

        // Order and duplicates are kept as sent; unknown or non-string entries are dropped.
        // Example: ["accept","skip",3] yields [Accept], while [] yields only [Cancel].
        return decisions.Length == 0 ? [ApprovalDecision.Cancel] : decisions;
    }

    private static object GetPermissions(JsonElement request)
    {
        if (request.ValueKind != JsonValueKind.Object ||
            !request.TryGetProperty("params", out var parameters) ||
            parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("permissions", out var permissions))
        {
            // Missing params or permissions yields an empty object, the same reply a decline gets.
            return new { };
        }

        // Preserve the exact requested profile by echoing the protocol object as JSON.
        return JsonSerializer.Deserialize<object>(permissions.GetRawText()) ?? new { };
    }

    private static string DecisionToProtocol(ApprovalDecision decision)
    {
        // Cancel and any value outside the three named decisions map to "cancel".
        return decision switch
        {
            ApprovalDecision.Accept => "accept",
            ApprovalDecision.AcceptForSession => "acceptForSession",
            ApprovalDecision.Decline => "decline",
            _ => "cancel"
        };
    }

    /// <summary>
    /// Walks nested properties; a non-object step, a missing property or a non-string leaf gives
    /// null, so the path "a","b" on {"a":{"b":5}} is null.
    /// </summary>
    private static string? GetString(JsonElement element, params string[] path)
    {
        JsonElement current = element;
        foreach (var segment in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
            {
                return null;
            }
        }

        return current.ValueKind == JsonValueKind.String ? current.GetString() : null;
    }

    private static string? JoinStringArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Non-string and blank entries are skipped; ["git","","status"] gives "git status", and an
        // array with nothing left gives null.
        var values = array.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
        return values.Length == 0 ? null : string.Join(" ", values!);
    }

    private static string IdToString(JsonElement id)
    {
        // String ids keep their text and numbers their raw JSON, so 12 becomes "12".
        return id.ValueKind switch
        {
            JsonValueKind.String => id.GetString() ?? string.Empty,
            JsonValueKind.Number => id.GetRawText(),
            _ => id.ToString()
        };
    }
}
