/*
 * Holds the fixed vocabulary for desktop product analytics: event names, the common property
 * names, and closed sets of allowed values for specific properties, along with checks that callers
 * run against incoming data. Property values are checked by ordinal lookups in readonly sets; the
 * set is chosen by property name and, for some properties, also by event name. Separate checks
 * cover UUID format, duration range, whether a duration matches its bucket label, and whether a
 * screen fits an authoring mode. The sets are filled once during static initialization and only
 * read afterwards.
 */
using System;
using System.Collections.Generic;

namespace Taldevan.Shared.BackendDesktop.Observability;

public static class DesktopProductAnalyticsContract
{
    public const int SchemaVersion = 2;
    /// <summary>
    /// The event name constants are also matched in IsAllowedPropertyValue and
    /// IsDurationBucketConsistent to choose which vocabulary applies to "result", "reason",
    /// "destination", "action" and "duration_bucket".
    /// </summary>
    public const string ScreenViewed = "screen.viewed";
    public const string CharacterCreationStarted = "character.creation.started";
    public const string CharacterCreationGenerationCompleted = "character.creation.generation.completed";
    public const string CharacterCreationSaveCompleted = "character.creation.save.completed";
    public const string CharacterCreationCanceled = "character.creation.canceled";
    public const string CharacterCreationExitSelected = "character.creation.exit.selected";
    public const string CharacterCreationOfficialVrmCoach = "character.creation.official_vrm_coach";
    public const string CharacterEditStarted = "character.edit.started";
    public const string CharacterEditSaveCompleted = "character.edit.save.completed";
    public const string CharacterEditEnded = "character.edit.ended";
    public const string CharacterDeleteCompleted = "character.delete.completed";
    public const string CharacterDisplayStarted = "character.display.started";
    public const string CharacterDisplayStopped = "character.display.stopped";

    /// <summary>
    /// The last three names are also listed by IsUuidPropertyName, so a caller can require
    /// IsValidUuid for their values.
    /// </summary>
    public static IReadOnlyCollection<string> RequiredCommonPropertyNames { get; } =
    [
        "service",
        "version",
        "release_channel",
        "os",
        "rid",
        "process_arch",
        "host_arch",
        "run_id",
        "session_id",
        "installation_id"
    ];

    /// <summary>
    /// Every vocabulary uses StringComparer.Ordinal, so matching is case-sensitive: "windows"
    /// passes and "Windows" does not.
    /// </summary>
    private static readonly HashSet<string> ReleaseChannels = new(StringComparer.Ordinal) { "stable", "preview", "dev" };
    private static readonly HashSet<string> OperatingSystems = new(StringComparer.Ordinal) { "windows", "macos", "linux", "unknown" };
    private static readonly HashSet<string> Architectures = new(StringComparer.Ordinal) { "x64", "x86", "arm64", "arm", "wasm", "unknown" };
    /// <summary>
    /// The three crash sets are reached only through IsAllowedCrashKind, IsAllowedCrashMilestone
    /// and IsAllowedCrashDelivery; IsAllowedPropertyValue has no case for them.
    /// </summary>
    private static readonly HashSet<string> CrashKinds = new(StringComparer.Ordinal) { "managed_dispatcher_unhandled", "managed_appdomain_unhandled", "managed_task_unobserved", "managed_fail_fast", "program_main", "app_domain", "avalonia_dispatcher", "managed_unhandled", "native_crash", "unconfirmed_abnormal_exit", "unknown_crash" };
    private static readonly HashSet<string> CrashMilestones = new(StringComparer.Ordinal) { "program_main", "app_initializing", "app_ready", "session_restoring", "auth_pending", "authenticated", "shell_ready", "character_authoring", "character_display", "application_exit", "unknown" };
    private static readonly HashSet<string> CrashDeliveries = new(StringComparer.Ordinal) { "immediate", "retry", "recovered" };
    /// <summary>
    /// The prefix checks in IsAuthoringScreenName and IsScreenCompatibleWithAuthoringMode do not
    /// consult this set, so they accept a name such as "character.create.anything" that this set
    /// would reject.
    /// </summary>
    private static readonly HashSet<string> ScreenNames = new(StringComparer.Ordinal)
    {
        "auth.session_restore", "auth.welcome", "auth.login_pending",
        "character.library", "voice.library", "marketplace.library",
        "settings.home", "settings.vad", "settings.update", "settings.diagnostics",
        "character.create.vrm_selection", "character.create.path_choice", "character.create.preset",
        "character.create.question.world", "character.create.question.race", "character.create.question.ai_nature",
        "character.create.question.modern_role", "character.create.question.gender", "character.create.question.position",
        "character.create.question.distance", "character.create.question.personality_core", "character.create.question.first_person",
        "character.create.question.second_person", "character.create.question.speech_habit",
        "character.create.question.sentence_ending", "character.create.question.formality",
        "character.create.question.ng", "character.create.voice_selection", "character.create.purpose",
        "character.create.worker_engine", "character.create.naming", "character.create.few_shot_calibration",
        "character.create.birth", "character.editor.profile", "character.editor.appearance",
        "character.editor.expression", "character.editor.motion", "character.editor.conversation",
        "character.editor.voice", "character.editor.integration", "work_chat.window", "voice.create.window",
        "conversation.chat_overlay"
    };
    private static readonly HashSet<string> NavigationSources = new(StringComparer.Ordinal)
    {
        "startup", "auth_state", "shell_navigation", "settings_navigation", "wizard_navigation",
        "editor_navigation", "authoring_state", "independent_window"
    };
    private static readonly HashSet<string> AuthoringModes = new(StringComparer.Ordinal) { "create", "edit" };
    private static readonly HashSet<string> CreationRoutes = new(StringComparer.Ordinal) { "preset", "questions", "undecided" };
    private static readonly HashSet<string> GenerationResults = new(StringComparer.Ordinal) { "success", "fallback", "timeout", "failed" };
    private static readonly HashSet<string> SaveResults = new(StringComparer.Ordinal) { "success", "validation_failed", "failed", "interrupted" };
    private static readonly HashSet<string> CreationCancelReasons = new(StringComparer.Ordinal) { "user_canceled", "navigation", "app_closed", "interrupted" };
    private static readonly HashSet<string> ExitDestinations = new(StringComparer.Ordinal) { "display", "editor", "library" };
    private static readonly HashSet<string> OfficialVrmCoachActions = new(StringComparer.Ordinal) { "shown", "clicked" };
    private static readonly HashSet<string> EditEndResults = new(StringComparer.Ordinal) { "saved", "cancel_no_changes", "discarded_changes", "navigation", "app_closed" };
    private static readonly HashSet<string> DeleteResults = new(StringComparer.Ordinal) { "canceled", "success", "failed", "interrupted" };
    private static readonly HashSet<string> DisplayStartReasons = new(StringComparer.Ordinal) { "library", "creation_completed", "character_switched", "restored" };
    private static readonly HashSet<string> DisplayStopReasons = new(StringComparer.Ordinal) { "user_stopped", "character_switched", "authoring_opened", "character_deleted", "logout", "app_exit", "window_closed", "crash", "abnormal_exit" };
    /// <summary>
    /// The two bucket sets contain exactly the labels returned by ResolveInteractionDurationBucket
    /// and ResolveDisplayDurationBucket. If a label changes in one place but not the other, a
    /// bucket can pass IsAllowedPropertyValue and then always fail IsDurationBucketConsistent.
    /// </summary>
    private static readonly HashSet<string> InteractionDurationBuckets = new(StringComparer.Ordinal) { "lt_1s", "1s_5s", "5s_30s", "30s_2m", "2m_10m", "gte_10m" };
    private static readonly HashSet<string> DisplayDurationBuckets = new(StringComparer.Ordinal) { "lt_1m", "1m_5m", "5m_30m", "30m_2h", "2h_8h", "gte_8h" };

    /// <summary>
    /// The null test comes first, so null returns false without reaching the set lookup.
    /// </summary>
    public static bool IsAllowedScreenName(string value) => value is not null && ScreenNames.Contains(value);
    public static bool IsAllowedReleaseChannel(string value) => value is not null && ReleaseChannels.Contains(value);
    public static bool IsAllowedOperatingSystem(string value) => value is not null && OperatingSystems.Contains(value);
    public static bool IsAllowedArchitecture(string value) => value is not null && Architectures.Contains(value);
    public static bool IsAllowedCrashKind(string value) => value is not null && CrashKinds.Contains(value);
    public static bool IsAllowedCrashMilestone(string value) => value is not null && CrashMilestones.Contains(value);
    public static bool IsAllowedCrashDelivery(string value) => value is not null && CrashDeliveries.Contains(value);
    /// <summary>
    /// A value is accepted by either of the two name prefixes, or by exactly "daldalix-desktop".
    /// </summary>
    public static bool IsDaldalixAssembly(string value)
        => value is not null && (value.StartsWith("Taldevan.", StringComparison.Ordinal)
            || value.StartsWith("Daldalix.", StringComparison.Ordinal)
            || string.Equals(value, "daldalix-desktop", StringComparison.Ordinal));

    /// <summary>
    /// Switch arms are tried in order. Guarded arms pick a vocabulary by event, and anything that
    /// matches no arm falls through to the final arm and is accepted. For example,
    /// ("character.edit.ended", "result", "saved") checks EditEndResults and passes, while
    /// ("screen.viewed", "result", "anything") matches no guarded arm and returns true.
    /// </summary>
    public static bool IsAllowedPropertyValue(string eventName, string propertyName, string value)
    {
        // Null is rejected before the switch, so even a property name with no vocabulary fails on
        // a null value.
        if (value is null) return false;
        return propertyName switch
        {
            "service" => string.Equals(value, "daldalix-desktop", StringComparison.Ordinal),
            "release_channel" => ReleaseChannels.Contains(value),
            "os" => OperatingSystems.Contains(value),
            "process_arch" or "host_arch" => Architectures.Contains(value),
            "previous_screen" or "screen_name" or "last_screen" => IsAllowedScreenName(value),
            "navigation_source" => NavigationSources.Contains(value),
            "authoring_mode" => AuthoringModes.Contains(value),
            "creation_route" => CreationRoutes.Contains(value),
            "duration_bucket" when string.Equals(eventName, CharacterDisplayStopped, StringComparison.Ordinal) => DisplayDurationBuckets.Contains(value),
            "duration_bucket" => InteractionDurationBuckets.Contains(value),
            "result" when string.Equals(eventName, CharacterCreationGenerationCompleted, StringComparison.Ordinal) => GenerationResults.Contains(value),
            "result" when string.Equals(eventName, CharacterCreationSaveCompleted, StringComparison.Ordinal) => SaveResults.Contains(value),
            "result" when string.Equals(eventName, CharacterEditSaveCompleted, StringComparison.Ordinal) => SaveResults.Contains(value),
            "result" when string.Equals(eventName, CharacterEditEnded, StringComparison.Ordinal) => EditEndResults.Contains(value),
            "result" when string.Equals(eventName, CharacterDeleteCompleted, StringComparison.Ordinal) => DeleteResults.Contains(value),
            "reason" when string.Equals(eventName, CharacterCreationCanceled, StringComparison.Ordinal) => CreationCancelReasons.Contains(value),
            "destination" when string.Equals(eventName, CharacterCreationExitSelected, StringComparison.Ordinal) => ExitDestinations.Contains(value),
            "action" when string.Equals(eventName, CharacterCreationOfficialVrmCoach, StringComparison.Ordinal) => OfficialVrmCoachActions.Contains(value),
            "start_reason" => DisplayStartReasons.Contains(value),
            "stop_reason" => DisplayStopReasons.Contains(value),
            _ => true
        };
    }

    /// <summary>
    /// These are the id-carrying properties whose values are expected to pass IsValidUuid.
    /// </summary>
    public static bool IsUuidPropertyName(string propertyName) => propertyName is "run_id" or "session_id" or "installation_id"
        or "edit_session_id" or "screen_view_id" or "wizard_flow_id" or "display_session_id";
    /// <summary>
    /// The "D" format requires the hyphenated 8-4-4-4-12 hex layout with no braces. A string
    /// without hyphens or wrapped in braces fails, and the empty GUID is also rejected even though
    /// it parses.
    /// </summary>
    public static bool IsValidUuid(string value) => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty;
    /// <summary>
    /// This accepts 0 up to 366 days, which is 31,622,400,000 ms, inclusive. NaN, infinities and
    /// negative values return false.
    /// </summary>
    public static bool IsAllowedDurationMilliseconds(double milliseconds)
        => double.IsFinite(milliseconds) && milliseconds >= 0 && milliseconds <= TimeSpan.FromDays(366).TotalMilliseconds;

    /// <summary>
    /// The bucket is recomputed from the milliseconds and compared ordinally with the supplied
    /// label. For example, 45,000 ms gives "30s_2m" for character.edit.ended but "lt_1m" for
    /// character.display.stopped. An out-of-range duration or a null bucket returns false before
    /// any comparison.
    /// </summary>
    public static bool IsDurationBucketConsistent(string eventName, double durationMilliseconds, string durationBucket)
    {
        if (!IsAllowedDurationMilliseconds(durationMilliseconds) || durationBucket is null) return false;
        var bucket = string.Equals(eventName, CharacterDisplayStopped, StringComparison.Ordinal)
            ? ResolveDisplayDurationBucket(durationMilliseconds)
            : ResolveInteractionDurationBucket(durationMilliseconds);
        return string.Equals(bucket, durationBucket, StringComparison.Ordinal);
    }

    /// <summary>
    /// This is a pure prefix test covering both the creation wizard and the editor screens.
    /// </summary>
    public static bool IsAuthoringScreenName(string screenName)
        => screenName is not null
            && (screenName.StartsWith("character.create.", StringComparison.Ordinal)
                || screenName.StartsWith("character.editor.", StringComparison.Ordinal));

    /// <summary>
    /// Creation mode may visit both create and editor screens, but edit mode only editor screens.
    /// Any other mode, including null, falls to the default arm and returns false.
    /// </summary>
    public static bool IsScreenCompatibleWithAuthoringMode(string screenName, string authoringMode)
        => authoringMode switch
        {
            "create" => screenName is not null
                && (screenName.StartsWith("character.create.", StringComparison.Ordinal)
                    || screenName.StartsWith("character.editor.", StringComparison.Ordinal)),
            "edit" => screenName is not null && screenName.StartsWith("character.editor.", StringComparison.Ordinal),
            _ => false
        };

    /// <summary>
    /// Each range includes its lower bound and excludes its upper bound. For example, 1,000 ms
    /// gives "1s_5s", 599,999 ms gives "2m_10m", and 600,000 ms gives "gte_10m".
    /// </summary>
    private static string ResolveInteractionDurationBucket(double milliseconds)
        => milliseconds < 1_000d ? "lt_1s"
            : milliseconds < 5_000d ? "1s_5s"
            : milliseconds < 30_000d ? "5s_30s"
            : milliseconds < 120_000d ? "30s_2m"
            : milliseconds < 600_000d ? "2m_10m" : "gte_10m";

    /// <summary>
    /// This uses the same lower-inclusive rule on a longer scale. For example, 7,199,999 ms gives
    /// "30m_2h", 7,200,000 ms gives "2h_8h", and 28,800,000 ms gives "gte_8h".
    /// </summary>
    private static string ResolveDisplayDurationBucket(double milliseconds)
        => milliseconds < 60_000d ? "lt_1m"
            : milliseconds < 300_000d ? "1m_5m"
            : milliseconds < 1_800_000d ? "5m_30m"
            : milliseconds < 7_200_000d ? "30m_2h"
            : milliseconds < 28_800_000d ? "2h_8h" : "gte_8h";
}
