/*
 * Wraps a received RPC result or notification payload with the sequence number recorded on
 * receipt.
 */
using System.Text.Json;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed record AcpRpcResponse(JsonElement Result, long ReceiveSequence);

internal sealed record AcpNotification(JsonElement Message, long ReceiveSequence);
