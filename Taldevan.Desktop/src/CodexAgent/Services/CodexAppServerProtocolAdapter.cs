/*
 * Turns notification JSON objects that carry a method name and params into typed
 * CodexAppServerNotification values. TryNormalizeNotification maps the method to a kind. It then
 * pulls message text, status, error and thread and turn ids from the params through the GetString
 * path walker and the recursive ExtractMessageText search. The adapter holds no state between
 * calls, and GetString yields null for any missing property or non-object step.
 */
using System.Text.Json;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed class CodexAppServerProtocolAdapter
{
    /// <summary>
    /// Returns false with a null result when the method is blank or unrecognised, or when a
    /// completed item is not an assistant message. Otherwise the result always carries the cloned
    /// params.
    /// </summary>
    public bool TryNormalizeNotification(
        JsonElement notification,
        out CodexAppServerNotification normalized)
    {
        var method = GetString(notification, "method");
        if (string.IsNullOrWhiteSpace(method))
        {
            normalized = null;
            return false;
        }

        // Four kinds accept both a slash form and a camelCase form such as "turnStarted"; plan,
        // diff and command-output updates match only their slash form.
        var kind = method switch
        {
            "turn/started" or "turnStarted" => CodexAppServerNotificationKind.TurnStarted,
            "item/agentMessage/delta" or "agentMessageDelta" => CodexAppServerNotificationKind.AgentMessageDelta,
            "item/completed" or "itemCompleted" => CodexAppServerNotificationKind.ItemCompleted,
            "turn/completed" or "turnCompleted" => CodexAppServerNotificationKind.TurnCompleted,
            "turn/plan/updated" => CodexAppServerNotificationKind.PlanUpdated,
            "turn/diff/updated" => CodexAppServerNotificationKind.DiffUpdated,
            "item/commandExecution/outputDelta" => CodexAppServerNotificationKind.CommandOutputDelta,
            "error" => CodexAppServerNotificationKind.Error,
            _ => CodexAppServerNotificationKind.Unknown
        };

        if (kind == CodexAppServerNotificationKind.Unknown)
        {
            normalized = null;
            return false;
        }

        // Clone lets the element outlive the caller's JsonDocument. Without params the element
        // stays default (Undefined), so every GetString call on it returns null.
        var parameters = notification.TryGetProperty("params", out var payload)
            ? payload.Clone()
            : default;
        string message = null;
        string status = null;
        string error = null;

        switch (kind)
        {
            case CodexAppServerNotificationKind.AgentMessageDelta:
                // A present "delta" wins even if blank; only when it is absent does the whole
                // params object go through ExtractMessageText.
                message = GetString(parameters, "delta")
                          ?? ExtractMessageText(parameters);
                break;
            case CodexAppServerNotificationKind.ItemCompleted:
                // Completed items that are not assistant messages are dropped, so callers never
                // see user or tool items as message text.
                if (!parameters.TryGetProperty("item", out var completedItem) ||
                    !IsAssistantMessageItem(completedItem))
                {
                    normalized = null;
                    return false;
                }

                message = ExtractMessageText(completedItem);
                break;
            case CodexAppServerNotificationKind.TurnCompleted:
                message = ExtractMessageText(parameters);
                // The nested turn object is checked before top-level fields, e.g.
                // {"turn":{"status":"failed"}} yields "failed" even if a top-level "status"
                // exists.
                status = GetString(parameters, "turn", "status")
                         ?? GetString(parameters, "status");
                error = GetString(parameters, "turn", "error", "message")
                        ?? GetString(parameters, "error", "message");
                break;
            case CodexAppServerNotificationKind.Error:
                // Falls back to an error object at the notification's top level when params has
                // none.
                error = GetString(parameters, "error", "message")
                        ?? GetString(notification, "error", "message");
                break;
        }

        // Kinds without a case above keep null message, status and error, carrying only ids and
        // raw params.
        normalized = new CodexAppServerNotification(
            kind,
            method,
            GetThreadId(parameters),
            GetTurnId(parameters),
            message,
            status,
            error,
            parameters);
        return true;
    }

    /// <summary>
    /// A flat "threadId" takes precedence over a nested thread.id; GetTurnId follows the same
    /// order.
    /// </summary>
    public string GetThreadId(JsonElement element)
    {
        return GetString(element, "threadId")
               ?? GetString(element, "thread", "id");
    }

    public string GetTurnId(JsonElement element)
    {
        return GetString(element, "turnId")
               ?? GetString(element, "turn", "id");
    }

    /// <summary>
    /// An item counts as assistant output by type, by type "message" with role "assistant", or, if
    /// it has no type at all, by having any extractable text.
    /// </summary>
    private static bool IsAssistantMessageItem(JsonElement item)
    {
        var type = GetString(item, "type");
        if (type is "agentMessage" or "assistantMessage")
        {
            return true;
        }

        if (string.Equals(type, "message", StringComparison.Ordinal) &&
            string.Equals(GetString(item, "role"), "assistant", StringComparison.Ordinal))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(type) &&
               !string.IsNullOrWhiteSpace(ExtractMessageText(item));
    }

    /// <summary>
    /// Searches depth-first and returns the first non-blank text, e.g.
    /// {"content":[{"text":"Hel"},{"text":"lo"}]} yields "Hello". Numbers and booleans at the top
    /// level yield null.
    /// </summary>
    private static string ExtractMessageText(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Array:
                return JoinMessageText(element);
            case JsonValueKind.Object:
                foreach (var name in new[] { "text", "delta", "outputText", "output_text" })
                {
                    var value = GetString(element, name);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }

                // Direct text keys are tried first; only then are these containers searched, in
                // this fixed order.
                foreach (var name in new[]
                         {
                             "content",
                             "message",
                             "item",
                             "agentMessage",
                             "output",
                             "result"
                         })
                {
                    if (!element.TryGetProperty(name, out var child))
                    {
                        continue;
                    }

                    var value = ExtractMessageText(child);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Pieces are joined with no separator, so streamed fragments rejoin exactly; blank pieces are
    /// skipped.
    /// </summary>
    private static string JoinMessageText(JsonElement array)
    {
        var values = array.EnumerateArray()
            .Select(ExtractMessageText)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
        return values.Length > 0 ? string.Concat(values) : null;
    }

    /// <summary>
    /// Each path step must land on an object, e.g. ("turn","error","message") returns null if
    /// "turn" is a string. Numbers come back as their raw JSON text.
    /// </summary>
    private static string GetString(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var name in path)
        {
            if (current.ValueKind != JsonValueKind.Object ||
                !current.TryGetProperty(name, out current))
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
}
