/*
 * Values passed from native registrars to the service: an edge carries its registration
 * generation, kind and release origin, defaulting to NativeInput; an attempt pairs an optional
 * registration with its result.
 */
using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

internal readonly record struct GlobalPushToTalkShortcutNativeEdge(
    long Generation,
    GlobalPushToTalkShortcutEdgeKind Kind,
    GlobalPushToTalkShortcutReleaseOrigin ReleaseOrigin =
        GlobalPushToTalkShortcutReleaseOrigin.NativeInput);

internal readonly record struct GlobalPushToTalkShortcutNativeRegistrationAttempt(
    IGlobalPushToTalkShortcutNativeRegistration? Registration,
    GlobalPushToTalkShortcutRegistrationResult Result);
