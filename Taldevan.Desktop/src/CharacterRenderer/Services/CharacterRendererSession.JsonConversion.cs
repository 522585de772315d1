/*
 * Converts between the session's host-side state and the renderer's JSON protocol. It stamps
 * endpoints when a native document attaches, and it records renderer health samples on the
 * endpoint under _gate. It turns window-drag payloads into desktop window positions, parses VRM
 * expression catalogs and builds anonymous objects for serialization. It also maps enums to and
 * from protocol strings and classifies serialized commands by their "type" text. Drag handling
 * shares _rendererDragCoordinator and _lastDesktopPosition: a drag start resets and anchors the
 * coordinator, and later move payloads either ask it for a window position or add relative deltas
 * to the last position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Display.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// Records which lifecycle stamp the newly attached document belongs to. If
    /// PrepareInitialNavigation refuses the version, nothing changes. Otherwise, when the old and
    /// new stamps share a Generation, pending commands and the requested stage projection still
    /// tagged with the old stamp are retagged to the current one. Commands stamped with a different
    /// generation keep their stamp.
    /// </summary>
    private static void PrepareInitialDocument(RendererEndpoint endpoint, RendererNavigationVersion navigationVersion)
    {
        // Captured before PrepareInitialNavigation because that call can move CurrentEndpoint. It
        // stays null when a document endpoint is already attached, so retagging happens only for a
        // first attachment.
        RendererEndpointLifecycleStamp? previousEndpoint = endpoint.DocumentEndpoint is null
            ? endpoint.Lifecycle.CurrentEndpoint
            : null;
        if (!endpoint.Lifecycle.PrepareInitialNavigation(navigationVersion))
        {
            // A refused navigation leaves DocumentEndpoint and every pending tag exactly as they
            // were.
            return;
        }

        var currentEndpoint = endpoint.Lifecycle.CurrentEndpoint;
        if (previousEndpoint is { } retired && retired.Generation == currentEndpoint.Generation)
        {
            // Replaces entries in place by index, so queue order and count are preserved and only
            // the stamp changes.
            for (var index = 0; index < endpoint.Pending.Count; index++)
            {
                var command = endpoint.Pending[index];
                if (command.Endpoint == retired)
                {
                    endpoint.Pending[index] = command.Retag(currentEndpoint);
                }
            }

            if (endpoint.RequestedStageProjection is { } projection && projection.Endpoint == retired)
            {
                // The with-expression copies the projection and changes only its Endpoint.
                endpoint.RequestedStageProjection = projection with { Endpoint = currentEndpoint };
            }
        }

        // Assigned whenever preparation succeeds, even when no retagging was needed.
        endpoint.DocumentEndpoint = currentEndpoint;
    }

    /// <summary>
    /// Raw WebView completion is only causal for the document the WebView
    /// observed when the navigation started. A reset can move the current
    /// lifecycle endpoint before that document has completed; rebaselining the
    /// raw cause there would manufacture a different HostReset snapshot and can
    /// strand the later FrameReady transfer. Resolve every raw URL and
    /// finished-load report against the immutable client document that existed
    /// when this native document was attached, while retaining the lifecycle
    /// fallback for renderer-internal navigations the shell did not start.
    /// </summary>
    private static RendererEndpointLifecycleStamp GetLostEndpointForRawTeardownCause(RendererEndpoint endpoint)
    {
        // The reset's LastResetOperation is consulted only while a reset is in progress. Its lost
        // endpoint wins, then the attached DocumentEndpoint, and only then the current lifecycle
        // endpoint.
        var resetOperation = endpoint.Lifecycle is { IsResetInProgress: true }
            ? endpoint.Lifecycle.LastResetOperation
            : null;
        return resetOperation?.LostEndpoint ?? endpoint.DocumentEndpoint ?? endpoint.Lifecycle.CurrentEndpoint;
    }

    /// <summary>
    /// Increments by one, for example 41 becomes 42. At long.MaxValue it throws instead of wrapping
    /// to a negative version that would compare as older.
    /// </summary>
    private static RendererNavigationVersion NextNavigationVersion(
        RendererNavigationVersion current) =>
        current.Value == long.MaxValue
            ? throw new InvalidOperationException(
                "Renderer navigation version is exhausted.")
            : new RendererNavigationVersion(current.Value + 1);

    /// <summary>
    /// Keeps resetEndpoint on the original page reload instead of replaying the
    /// missed mutation as a second destructive recovery operation. The renderer
    /// still treats every resetEndpoint request as a fresh teardown, so custom
    /// scene browsers remain outside this ordinary HTTP replay path.
    /// </summary>
    private static RendererNavigationPurpose SelectNavigationPurpose(RendererEndpoint endpoint) =>
        endpoint.Lifecycle.IsResetInProgress
            ? RendererNavigationPurpose.ResetRecovery
            : RendererNavigationPurpose.InitialAttachment;

    /// <summary>
    /// Trims whitespace first and then surrounding double quotes, so true, "true" and " TRUE " all
    /// match. " true " with spaces inside the quotes does not, and null yields false.
    /// </summary>
    private static bool IsJavaScriptTrue(string? value) =>
        string.Equals(
            value?.Trim().Trim('"'),
            bool.TrueString,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All values are read and bounded before the lock is taken, so _gate only guards the
    /// assignments. One sample's fields are then published together rather than piecemeal.
    /// </summary>
    private void UpdateRendererHealth(RendererEndpoint endpoint, JsonElement root)
    {
        var intervalMs = RendererPayloadReader.GetBoundedInt32(
            root,
            "intervalMs",
            1,
            60_000);

        if (intervalMs == 0)
        {
            // The protocol's zero sentinel represents an unavailable browser
            // timer, not a sample. Keep the last real observation eligible for
            // staleness handling instead of treating the sentinel as progress.
            return;
        }

        var framesPerSecond = RendererPayloadReader.GetBoundedDouble(
            root,
            "framesPerSecond",
            0,
            1_000);
        var maxFrameTimeMs = RendererPayloadReader.GetBoundedDouble(
            root,
            "maxFrameTimeMs",
            0,
            60_000);
        var slowFrameCount = RendererPayloadReader.GetBoundedInt32(root, "slowFrameCount", 0, 1_000_000);
        var contextLost = RendererPayloadReader.GetBoolean(root, "webglContextLost");
        var contextLossCount = RendererPayloadReader.GetBoundedInt32(
            root,
            "webglContextLossCount",
            0,
            1_000_000);
        var javaScriptErrorCount = RendererPayloadReader.GetBoundedInt32(
            root,
            "javascriptErrorCount",
            0,
            1_000_000);
        var unhandledRejectionCount = RendererPayloadReader.GetBoundedInt32(
            root,
            "unhandledRejectionCount",
            0,
            1_000_000);

        // Readers that take _gate see either the previous sample or this one complete, never a mix
        // of fields.
        lock (_gate)
        {
            endpoint.HasRendererHealthSnapshot = true;
            // The timestamp is the host's clock at processing time, not a renderer-side time, so
            // staleness is measured from when the host handled the sample.
            endpoint.RendererHealthObservedAt = DateTimeOffset.UtcNow;
            // `long.MaxValue` repetitions would require centuries at
            // the native monitor frequency, so this saturation never
            // erases observable staleness in practice.
            if (endpoint.RendererHealthSequence < long.MaxValue)
            {
                endpoint.RendererHealthSequence++;
            }
            // Written only after the zero-interval check above, so a stored interval is a real
            // one.
            endpoint.RendererHealthIntervalMilliseconds = intervalMs;
            endpoint.RendererFramesPerSecond = framesPerSecond;
            endpoint.RendererMaxFrameTimeMilliseconds = maxFrameTimeMs;
            endpoint.RendererSlowFrameCount = slowFrameCount;
            endpoint.RendererWebGlContextLost = contextLost;
            endpoint.RendererWebGlContextLossCount = contextLossCount;
            endpoint.RendererJavaScriptErrorCount = javaScriptErrorCount;
            endpoint.RendererUnhandledRejectionCount = unhandledRejectionCount;
        }
    }

    /// <summary>
    /// Starts or ends a renderer-driven drag of the desktop window. Preview and wizard targets
    /// ignore drag state entirely.
    /// </summary>
    private void UpdateRendererWindowDragState(
        CharacterRendererTarget target,
        bool active,
        JsonElement root)
    {
        if (target != CharacterRendererTarget.Desktop)
        {
            return;
        }

        if (!active)
        {
            // Ending a drag only clears the coordinator; the last desktop position stays as it
            // was.
            _rendererDragCoordinator.Reset();
            return;
        }

        // Reset before anchoring so an earlier drag's anchor never carries into the new one. If
        // the start point cannot be read, the coordinator is left reset.
        _rendererDragCoordinator.Reset();
        // On Windows the reported devicePixelRatio is mandatory and becomes the pointer scale.
        // Elsewhere the scale is 1 and points are rounded.
        var requiresRendererDragPointerScale = OperatingSystem.IsWindows();
        if (!TryReadRendererDragScreenPoint(
                root,
                requiresRendererDragPointerScale,
                out var absoluteScreenPoint,
                out var devicePixelRatio))
        {
            return;
        }

        // Anchors the drag with the resolved pointer point, the window's last known desktop
        // position as a pixel point, and the pointer scale.
        _rendererDragCoordinator.Begin(
            ResolveRendererDragScreenPoint(absoluteScreenPoint, requiresRendererDragPointerScale),
            ToPixelPoint(_lastDesktopPosition),
            ResolveRendererDragPointerScale(devicePixelRatio, requiresRendererDragPointerScale));
    }

    /// <summary>
    /// Prefers absolute screen coordinates. If the payload carries screenX or screenY but they
    /// cannot be used, for example only one is present or Windows lacks devicePixelRatio, the event
    /// is dropped rather than mixed with the relative-delta path.
    /// </summary>
    private void PublishWindowDragDelta(JsonElement root)
    {
        var requiresAbsoluteCoordinates = OperatingSystem.IsWindows();
        var hasAbsoluteCoordinates =
            root.TryGetProperty("screenX", out _) || root.TryGetProperty("screenY", out _);
        if (TryReadRendererDragScreenPoint(
                root,
                requiresAbsoluteCoordinates,
                out var absoluteScreenPoint,
                out var devicePixelRatio))
        {
            // _lastDesktopPosition and WindowMoved change only when the coordinator yields a
            // position.
            if (_rendererDragCoordinator.TryGetWindowPosition(
                    ResolveRendererDragScreenPoint(absoluteScreenPoint, requiresAbsoluteCoordinates),
                    ResolveRendererDragPointerScale(devicePixelRatio, requiresAbsoluteCoordinates),
                    out var windowPosition))
            {
                _lastDesktopPosition = new ScreenPoint { X = windowPosition.X, Y = windowPosition.Y };
                WindowMoved?.Invoke(_lastDesktopPosition);
            }

            return;
        }

        if (hasAbsoluteCoordinates)
        {
            return;
        }

        // The relative path is taken only when no absolute coordinate appears at all; deltaX and
        // deltaY are applied directly to the last position.
        PublishWindowDragDelta(
            RendererPayloadReader.GetInt32(root, "deltaX"),
            RendererPayloadReader.GetInt32(root, "deltaY"));
    }

    /// <summary>
    /// Accumulates onto the last known position, for example (100, 200) plus (5, -3) becomes (105,
    /// 197), and raises WindowMoved with the new value.
    /// </summary>
    private void PublishWindowDragDelta(int deltaX, int deltaY)
    {
        _lastDesktopPosition = new ScreenPoint
        {
            X = _lastDesktopPosition.X + deltaX,
            Y = _lastDesktopPosition.Y + deltaY
        };
        WindowMoved?.Invoke(_lastDesktopPosition);
    }

    private static PixelPoint ToPixelPoint(ScreenPoint screenPoint)
    {
        return new PixelPoint(screenPoint.X, screenPoint.Y);
    }

    /// <summary>
    /// Validates the ratio on every platform, throwing for NaN, infinity, zero or negatives.
    /// Windows then uses the ratio itself, for example 1.5, while other platforms always get 1.
    /// </summary>
    internal static double ResolveRendererDragPointerScale(
        double devicePixelRatio,
        bool isWindows)
    {
        if (!double.IsFinite(devicePixelRatio) || devicePixelRatio <= 0)
            throw new ArgumentOutOfRangeException(nameof(devicePixelRatio));
        return isWindows ? devicePixelRatio : 1d;
    }

    /// <summary>
    /// The renderer may report a fractional global coordinate if DPI
    /// notifications arrive slower than pointer notifications; retain the
    /// JavaScript Chromium behavior and never hand Avalonia an inexact point.
    /// </summary>
    internal static Point ResolveRendererDragScreenPoint(Point screenPoint, bool isWindows)
    {
        // Non-finite coordinates throw before any rounding is done.
        if (!double.IsFinite(screenPoint.X) || !double.IsFinite(screenPoint.Y))
            throw new ArgumentOutOfRangeException(nameof(screenPoint));
        // Windows points pass through unchanged. Other platforms round each axis half up, for
        // example (10.5, -10.5) becomes (11, -10).
        return isWindows
            ? screenPoint
            : new Point(RoundLikeJavaScript(screenPoint.X), RoundLikeJavaScript(screenPoint.Y));
    }

    /// <summary>
    /// Floor(value + 0.5) rounds halves upward like JavaScript Math.round: 2.5 gives 3 and -2.5
    /// gives -2. Math.Round's default would give 2 for 2.5.
    /// </summary>
    private static double RoundLikeJavaScript(double value)
    {
        return Math.Floor(value + 0.5d);
    }

    /// <summary>
    /// Older renderer bundles omit devicePixelRatio. That remains compatible
    /// on macOS, where Avalonia's logical coordinates are already usable. On
    /// Windows it is mandatory: multiplying by a synthesized 1x scale would
    /// turn the next pointer event into a physical-pixel delta and reproduce
    /// the mismatch the protocol version fixes.
    /// </summary>
    private static bool TryReadRendererDragScreenPoint(
        JsonElement root,
        bool requireDevicePixelRatio,
        out Point screenPoint,
        out double devicePixelRatio)
    {
        // Outputs are defaulted first, so a false return leaves a zero point, and an accepted
        // payload without a ratio reports 1.
        screenPoint = default;
        devicePixelRatio = 1;
        // Both coordinates must be present as finite numbers; a payload with only one of them is
        // rejected.
        if (!root.TryGetProperty("screenX", out var screenXElement)
            || !root.TryGetProperty("screenY", out var screenYElement)
            || !screenXElement.TryGetDouble(out var screenX)
            || !screenYElement.TryGetDouble(out var screenY)
            || !double.IsFinite(screenX)
            || !double.IsFinite(screenY))
        {
            return false;
        }

        // A missing ratio is tolerated only when not required. A ratio that is present must be
        // finite and positive on every platform.
        if (!root.TryGetProperty("devicePixelRatio", out var devicePixelRatioElement))
        {
            if (requireDevicePixelRatio)
                return false;
        }
        else if (!devicePixelRatioElement.TryGetDouble(out devicePixelRatio)
                 || !double.IsFinite(devicePixelRatio)
                 || devicePixelRatio <= 0)
        {
            return false;
        }

        screenPoint = new Point(screenX, screenY);
        return true;
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds a catalog from a renderer payload. Missing strings become empty, and absent or
    /// non-array lists leave the collections empty rather than failing. The payload's requestId
    /// becomes TransferId.
    /// </summary>
    private static VrmExpressionCatalogEvent ParseCatalog(JsonElement root)
    {
        var catalog = new VrmExpressionCatalogEvent
        {
            TransferId = RendererPayloadReader.GetString(root, "requestId", string.Empty),
            FileName = RendererPayloadReader.GetString(root, "fileName", string.Empty)
        };
        if (root.TryGetProperty("expressions", out var expressions)
            && expressions.ValueKind == JsonValueKind.Array)
        {
            foreach (var expression in expressions.EnumerateArray())
            {
                // An unrecognized or missing overrideBlink string maps to
                // ExpressionOverrideMode.Unspecified.
                var item = new VrmExpressionInfo
                {
                    Name = RendererPayloadReader.GetString(expression, "name", string.Empty),
                    Preset = RendererPayloadReader.GetString(expression, "preset", string.Empty),
                    IsCustom = RendererPayloadReader.GetBoolean(expression, "isCustom"),
                    IsBinary = RendererPayloadReader.GetBoolean(expression, "isBinary"),
                    OverrideBlink = ToProtoOverrideMode(RendererPayloadReader.GetString(expression, "overrideBlink", string.Empty))
                };
                if (expression.TryGetProperty("blendShapeBindings", out var bindings)
                    && bindings.ValueKind == JsonValueKind.Array)
                {
                    foreach (var binding in bindings.EnumerateArray())
                    {
                        // Bindings are added in payload order.
                        item.BlendShapeBindings.Add(ParseBinding(binding));
                    }
                }
                catalog.Expressions.Add(item);
            }
        }
        if (root.TryGetProperty("blendShapes", out var shapes)
            && shapes.ValueKind == JsonValueKind.Array)
        {
            foreach (var shape in shapes.EnumerateArray())
            {
                var item = new VrmBlendShapeInfo
                {
                    RelativePath = RendererPayloadReader.GetString(shape, "relativePath", string.Empty),
                    Index = RendererPayloadReader.GetInt32(shape, "index"),
                    Name = RendererPayloadReader.GetString(shape, "name", string.Empty)
                };
                if (shape.TryGetProperty("aliases", out var aliases)
                    && aliases.ValueKind == JsonValueKind.Array)
                {
                    foreach (var alias in aliases.EnumerateArray())
                    {
                        var value = alias.GetString();
                        // Null, empty and whitespace-only aliases are dropped; the others are kept
                        // as given, without trimming.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            item.Aliases.Add(value);
                        }
                    }
                }
                catalog.BlendShapes.Add(item);
            }
        }
        return catalog;
    }

    /// <summary>
    /// A binding's weight is read through GetSingleOrDefault; the other fields follow the same
    /// defaults as the catalog.
    /// </summary>
    private static VrmExpressionBlendShapeBinding ParseBinding(JsonElement binding)
    {
        return new VrmExpressionBlendShapeBinding
        {
            RelativePath = RendererPayloadReader.GetString(binding, "relativePath", string.Empty),
            Index = RendererPayloadReader.GetInt32(binding, "index"),
            BlendShapeName = RendererPayloadReader.GetString(binding, "blendShapeName", string.Empty),
            Weight = RendererPayloadReader.GetSingleOrDefault(binding, "weight")
        };
    }

    /// <summary>
    /// Lazily yields one renderer definition per expression, so the map is read when the result is
    /// enumerated, not when this is called. A null map or null Expressions yields nothing. The
    /// lowercase member names fix the JSON shape independent of serializer naming policy.
    /// </summary>
    private static IEnumerable<object> ToExpressionOverrideDefinitions(CharacterExpressionMap? expressionMap)
    {
        foreach (var expression in expressionMap?.Expressions ?? [])
        {
            // Shape: expression holds preset and customName, next to overrideBlink and an array of
            // bindings. ToExpressionOverrideDefinition builds the same shape, and the two must
            // stay in step.
            yield return new
            {
                expression = new
                {
                    preset = expression.Preset,
                    customName = expression.CustomName
                },
                overrideBlink = expression.OverrideBlink,
                blendShapeBindings = expression.BlendShapeBindings
                    .Select(binding => new
                    {
                        relativePath = binding.RelativePath,
                        index = binding.Index,
                        blendShapeName = binding.BlendShapeName,
                        weight = binding.Weight
                    })
                    .ToArray()
            };
        }
    }

    /// <summary>
    /// Same JSON shape as ToExpressionOverrideDefinitions, built from a single snapshot. The
    /// bindings are copied to an array at construction time.
    /// </summary>
    private static object ToExpressionOverrideDefinition(
        VrmExpressionOverrideSnapshot expression)
    {
        return new
        {
            expression = new
            {
                preset = expression.Preset,
                customName = expression.CustomName
            },
            overrideBlink = expression.OverrideBlink,
            blendShapeBindings = expression.BlendShapeBindings
                .Select(binding => new
                {
                    relativePath = binding.RelativePath,
                    index = binding.Index,
                    blendShapeName = binding.BlendShapeName,
                    weight = binding.Weight
                })
                .ToArray()
        };
    }

    /// <summary>
    /// Single binding in the same member layout used inside the override definitions.
    /// </summary>
    private static object ToJsonBinding(VrmExpressionBlendShapeBinding binding)
    {
        return new
        {
            relativePath = binding.RelativePath,
            index = binding.Index,
            blendShapeName = binding.BlendShapeName,
            weight = binding.Weight
        };
    }

    /// <summary>
    /// Every mode other than MoveArmed, ClickThrough included, is sent as "clickThrough".
    /// </summary>
    private static string ToJsonInteractionMode(WindowInteractionMode mode)
    {
        return mode switch
        {
            WindowInteractionMode.MoveArmed => "moveArmed",
            _ => "clickThrough"
        };
    }

    /// <summary>
    /// Any anchor other than Bottom is sent as "center".
    /// </summary>
    private static string ToJsonStageGroundingAnchor(StageGroundingAnchor anchor)
    {
        return anchor switch
        {
            StageGroundingAnchor.Bottom => "bottom",
            _ => "center"
        };
    }

    /// <summary>
    /// Unspecified and None both serialize as "none". Read back through ToProtoOverrideMode that
    /// becomes None, not Unspecified.
    /// </summary>
    private static string ToJsonOverrideMode(ExpressionOverrideMode mode)
    {
        return mode switch
        {
            ExpressionOverrideMode.Block => "block",
            ExpressionOverrideMode.Blend => "blend",
            _ => "none"
        };
    }

    /// <summary>
    /// Unknown strings fall back to ClickThrough, so a bad value never arms window movement.
    /// </summary>
    private static WindowInteractionMode ToProtoInteractionMode(string value)
    {
        return value switch
        {
            "moveArmed" => WindowInteractionMode.MoveArmed,
            _ => WindowInteractionMode.ClickThrough
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Loaded" maps to Unspecified.
    /// </summary>
    private static VrmLoadState ToProtoVrmLoadState(string value)
    {
        return value switch
        {
            "receiving" => VrmLoadState.Receiving,
            "loading" => VrmLoadState.Loading,
            "loaded" => VrmLoadState.Loaded,
            "failed" => VrmLoadState.Failed,
            _ => VrmLoadState.Unspecified
        };
    }

    /// <summary>
    /// Unrecognized states, including differently cased ones, become Unspecified.
    /// </summary>
    private static MotionPlaybackState ToProtoMotionPlaybackState(string value)
    {
        return value switch
        {
            "receiving" => MotionPlaybackState.Receiving,
            "loading" => MotionPlaybackState.Loading,
            "playing" => MotionPlaybackState.Playing,
            "completed" => MotionPlaybackState.Completed,
            "canceled" => MotionPlaybackState.Canceled,
            "failed" => MotionPlaybackState.Failed,
            _ => MotionPlaybackState.Unspecified
        };
    }

    /// <summary>
    /// Returns null rather than a fallback member, so an unknown reason stays distinguishable from
    /// every listed reason.
    /// </summary>
    private static MotionPlaybackFailureReason? ToProtoMotionPlaybackFailureReason(
        string value)
    {
        return value switch
        {
            "assetFailed" => MotionPlaybackFailureReason.AssetFailed,
            "modelUnavailable" => MotionPlaybackFailureReason.ModelUnavailable,
            "invalidPayload" => MotionPlaybackFailureReason.InvalidPayload,
            "rendererError" => MotionPlaybackFailureReason.RendererError,
            _ => null
        };
    }

    /// <summary>
    /// Only playing, completed and failed are recognized; anything else is Unspecified.
    /// </summary>
    private static ExpressionPlaybackState ToProtoExpressionPlaybackState(string value)
    {
        return value switch
        {
            "playing" => ExpressionPlaybackState.Playing,
            "completed" => ExpressionPlaybackState.Completed,
            "failed" => ExpressionPlaybackState.Failed,
            _ => ExpressionPlaybackState.Unspecified
        };
    }

    /// <summary>
    /// Only completed and failed are recognized; anything else is Unspecified.
    /// </summary>
    private static PreviewImageCaptureState ToProtoCaptureState(string value)
    {
        return value switch
        {
            "completed" => PreviewImageCaptureState.Completed,
            "failed" => PreviewImageCaptureState.Failed,
            _ => PreviewImageCaptureState.Unspecified
        };
    }

    /// <summary>
    /// Unlike the outgoing mapper, unknown text maps to Unspecified rather than None.
    /// </summary>
    private static ExpressionOverrideMode ToProtoOverrideMode(string value)
    {
        return value switch
        {
            "block" => ExpressionOverrideMode.Block,
            "blend" => ExpressionOverrideMode.Blend,
            "none" => ExpressionOverrideMode.None,
            _ => ExpressionOverrideMode.Unspecified
        };
    }

    private static bool IsInitializeCommandJson(string json)
    {
        return IsCommandTypeJson(json, "initialize");
    }

    /// <summary>
    /// The stage-grounding command owns the full production-geometry fence,
    /// but a captured initialize generation must update that fence without
    /// also replacing renderer bootstrap state. Keep the contract explicit
    /// instead of exempting an unrelated mutation command by accident.
    /// </summary>
    private static bool IsStageGroundingCommandJson(string json)
    {
        return IsCommandTypeJson(json, "setStageGrounding");
    }

    private static bool IsMotionGroundingOffsetCommandJson(string json)
    {
        return IsCommandTypeJson(json, "setMotionGroundingOffset");
    }

    private static bool IsPointerStateCommandJson(string json)
    {
        return IsCommandTypeJson(json, "setPointerState");
    }

    private static bool IsPreviewPresentationMotionFenceCommandJson(string json)
    {
        return IsCommandTypeJson(json, "setPreviewPresentationMotionFence");
    }

    /// <summary>
    /// A replacement renderer lifecycle starts from its HTML defaults. It
    /// must continue to receive a byte-identical replay when the immutable
    /// coordinator owns a live or staged VRM document. The guard remains
    /// element-scoped so navigation attachment cannot first rewrite the hosted
    /// stage, then replace the generation it attempted to retire.
    /// The bootstrap list does not include viewport geometry. Every live window or
    /// DPI change follows a WebView layout transition, and the existing
    /// signal-suppressed measurement replay recomputes the same
    /// centerline-proportional target and root shift in JavaScript. Passing
    /// the cached absolute floor into a new lifecycle would instead place the
    /// model on the monitor-specific coordinate of its previous window. Once
    /// a frame is closed or an initialize command exists, snapshot restore owns
    /// the complete document/appearance state. Only the genuine no-owner import phase retains the cold HTML defaults.
    /// </summary>
    private static bool IsDurableBootstrapCommandJson(string json)
    {
        // A command is durable bootstrap state when its type is one of these ten.
        return IsInitializeCommandJson(json) ||
            IsStageGroundingCommandJson(json) ||
            IsCommandTypeJson(json, "applyDisplaySettings") ||
            IsCommandTypeJson(json, "setInteractionMode") ||
            IsCommandTypeJson(json, "setAutoBlink") ||
            IsCommandTypeJson(json, "setGazeDebug") ||
            IsCommandTypeJson(json, "setPettingSettings") ||
            IsCommandTypeJson(json, "setPettingCalibrationPreview") ||
            IsCommandTypeJson(json, "setWizardOverlay") ||
            IsCommandTypeJson(json, "preparePreviewPresentation");
    }

    /// <summary>
    /// Lip-sync and expression playback commands count as desktop transients.
    /// </summary>
    private static bool IsDesktopTransientCommandJson(string json)
    {
        return IsCommandTypeJson(json, "setLipSyncTrack") ||
            IsCommandTypeJson(json, "startLipSync") ||
            IsCommandTypeJson(json, "stopLipSync") ||
            IsCommandTypeJson(json, "playExpression");
    }

    /// <summary>
    /// Ordinal substring test for the compact text "type":"name". Whitespace around the colon
    /// defeats it, and a match anywhere, even in a nested object, counts. The closing quote keeps
    /// setAutoBlink from matching a longer type such as setAutoBlinkX.
    /// </summary>
    private static bool IsCommandTypeJson(string json, string type)
    {
        return json.Contains(
            "\"type\":\"" + type + "\"",
            StringComparison.Ordinal);
    }

    private static string ToRendererNormalMotionIssuanceRevision(
        RendererNormalMotionIssuanceToken token)
    {
        // Invariant culture keeps the revision in plain digits, matching what the parser below
        // accepts.
        return token.Revision.ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryGetRendererNormalMotionIssuanceRevision(
        JsonElement root,
        out long revision)
    {
        // A missing property becomes an empty string, which fails to parse and so reports no
        // revision.
        var value = RendererPayloadReader.GetString(root, "normalMotionIssuanceRevision", string.Empty);
        // Accepts only a canonical positive decimal. "42" is accepted. "+42" and " 42" fail
        // NumberStyles.None, "0" fails the positivity check, and "042" parses but fails the
        // round-trip comparison.
        return long.TryParse(
                   value,
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out revision)
               && revision > 0
               && string.Equals(
                   value,
                   revision.ToString(CultureInfo.InvariantCulture),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Any target value outside the three listed is sent as "preview".
    /// </summary>
    private static string ToJsonTarget(CharacterRendererTarget target)
    {
        return target switch
        {
            CharacterRendererTarget.Desktop => "desktop",
            CharacterRendererTarget.Preview => "preview",
            CharacterRendererTarget.Wizard => "wizard",
            _ => "preview"
        };
    }

    private static string ToJsonHostPlatform()
    {
        // Match the host's original target selection so this protocol property
        // cannot broaden the renderer's documented command contract. Linux uses
        // the shipped JavaScript defaults, including its historical native
        // resolution and standard output anti-aliasing.
        if (OperatingSystem.IsMacOS())
        {
            return "macos";
        }

        if (OperatingSystem.IsWindows())
        {
            return "windows";
        }

        // Every operating system other than macOS and Windows reports "other".
        return "other";
    }

    /// <summary>
    /// Unlike the other mappers, an unlisted mode throws instead of falling back to a default
    /// string.
    /// </summary>
    private static string ToJsonGroundingPresentationMode(
        RendererGroundingPresentationMode mode)
    {
        return mode switch
        {
            RendererGroundingPresentationMode.RendererRoot => "rendererRoot",
            RendererGroundingPresentationMode.NativeWindow => "nativeWindow",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
    }

    private sealed partial record StageGroundingState(
        StageGroundingAnchor Anchor,
        double FloorInsetPx,
        bool ShowGuide);
}
