/*
 * Exercises the approval protocol that turns agent JSON-RPC requests into views and responses, and
 * the redactor used before conversation compaction. Each request is parsed once and handed to both
 * CreateView and BuildResponse. CreateView builds what the user is shown. BuildResponse's result
 * is serialized and compared as exact text, so key order and casing matter in the expected
 * strings.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.CodexAgent;

public sealed class ApprovalAndRedactionTests
{
    /// <summary>
    /// Clone detaches the element from its JsonDocument so it stays valid on its own.
    /// </summary>
    private static JsonElement Request(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void CommandApproval_OffersOnlyTheKnownDecisionsTheAgentListsAndAnswersInItsWords()
    {
        var request = Request("""
            {"id":7,"method":"item/commandExecution/requestApproval",
             "params":{"command":"rm -rf build","cwd":"/work","availableDecisions":["accept","decline","bogus"]}}
            """);

        var view = AgentApprovalProtocol.CreateView(request)!;
        var answer = JsonSerializer.Serialize(AgentApprovalProtocol.BuildResponse(request, ApprovalDecision.AcceptForSession));

        Assert.Equal("7", view.Id);
        Assert.Equal(ApprovalKind.Command, view.Kind);
        Assert.Equal("rm -rf build", view.Command);
        // The unrecognized "bogus" decision is dropped, and the known ones keep the order the
        // agent listed.
        Assert.Equal([ApprovalDecision.Accept, ApprovalDecision.Decline], view.AvailableDecisions);
        // AcceptForSession is answered even though the request did not list it, and it is written
        // in the agent's camel-case word.
        Assert.Equal("""{"decision":"acceptForSession"}""", answer);
        Assert.Null(AgentApprovalProtocol.CreateView(Request("""{"id":1,"method":"unknown/request"}""")));
    }

    [Fact]
    public void PermissionApproval_EchoesTheRequestedSetOnlyWhenAccepted()
    {
        var request = Request("""
            {"id":"p1","method":"item/permissions/requestApproval","params":{"permissions":{"network":true}}}
            """);

        var accepted = JsonSerializer.Serialize(AgentApprovalProtocol.BuildResponse(request, ApprovalDecision.Accept));
        var declined = JsonSerializer.Serialize(AgentApprovalProtocol.BuildResponse(request, ApprovalDecision.Decline));
        var legacy = JsonSerializer.Serialize(AgentApprovalProtocol.BuildResponse(
            Request("""{"id":2,"method":"execCommandApproval"}"""),
            ApprovalDecision.Cancel));

        // A permission request gets the requested permissions object back on Accept and an empty
        // one on Decline, both scoped to the turn; the execCommandApproval method maps Cancel to
        // "abort".
        Assert.Equal("""{"permissions":{"network":true},"scope":"turn"}""", accepted);
        Assert.Equal("""{"permissions":{},"scope":"turn"}""", declined);
        Assert.Equal("""{"decision":"abort"}""", legacy);
    }

    [Fact]
    public void SecretRedactor_RemovesKeysTokensAndCardNumbersButKeepsOrdinaryText()
    {
        var redacted = ConversationCompactionSecretRedactor.Redact(
            "key sk-proj-abcdefghijklmnop1234, Authorization: Bearer abc.def.ghi.jkl, password=hunter2hunter2, card 4111 1111 1111 1111, order 12345");

        Assert.DoesNotContain("abcdefghijklmnop1234", redacted);
        Assert.DoesNotContain("abc.def.ghi.jkl", redacted);
        Assert.DoesNotContain("hunter2hunter2", redacted);
        Assert.DoesNotContain("4111", redacted);
        Assert.Contains("[REDACTED_PAYMENT_VALUE]", redacted);
        Assert.EndsWith("order 12345", redacted);
        Assert.True(ConversationCompactionSecretRedactor.IsForbiddenStateEntry("デプロイを承認済み"));
        Assert.False(ConversationCompactionSecretRedactor.IsForbiddenStateEntry("ユーザーは日本語での回答を希望"));
    }
}
