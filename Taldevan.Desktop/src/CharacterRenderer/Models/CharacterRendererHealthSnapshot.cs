/*
 * Immutable point-in-time health reading for one renderer target, covering attachment and
 * readiness, queued commands, frame timing, WebGL context loss, and counts of script errors and
 * unhandled rejections.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

internal sealed record CharacterRendererHealthSnapshot(
    CharacterRendererTarget Target,
    DateTimeOffset ObservedAt,
    long Sequence,
    bool IsWebViewAttached,
    bool IsReady,
    int PendingCommandCount,
    int IntervalMilliseconds,
    double FramesPerSecond,
    double MaxFrameTimeMilliseconds,
    int SlowFrameCount,
    bool WebGlContextLost,
    int WebGlContextLossCount,
    int JavaScriptErrorCount,
    int UnhandledRejectionCount);
