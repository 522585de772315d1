using System.Collections.Concurrent;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Shared.BackendDesktop.Updates;

namespace Taldevan.Desktop.Features.Updates.Services;

/// <summary>
/// The update policy one backend has published, shared by every client of that backend. An update
/// is required when the running version is below the policy minimum; while it is required, or while
/// a restart is being prepared, new operations are restricted.
/// </summary>
public sealed class DesktopUpdateContext
{
    private static readonly ConcurrentDictionary<string, DesktopUpdateContext> Contexts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private DesktopUpdatePolicy? _policy;
    private bool _isPreparingRestart;

    private DesktopUpdateContext(Uri backendUri, string currentVersion)
    {
        BackendUri = backendUri;
        CurrentVersion = currentVersion;
    }

    public event Action? Changed;

    public Uri BackendUri { get; }

    public string CurrentVersion { get; }

    public DesktopUpdatePolicy? Policy
    {
        get
        {
            lock (_gate)
            {
                return _policy;
            }
        }
    }

    public string? PolicyVersion => Policy?.MinimumSupportedVersion;

    public bool IsRequired => Policy?.RequiresUpdate(CurrentVersion) == true;

    public bool IsPreparingRestart
    {
        get
        {
            lock (_gate)
            {
                return _isPreparingRestart;
            }
        }
    }

    public bool IsRestricted
    {
        get
        {
            lock (_gate)
            {
                return _isPreparingRestart || _policy?.RequiresUpdate(CurrentVersion) == true;
            }
        }
    }

    /// <summary>
    /// One context per backend root, so a policy learnt by any client reaches all of them.
    /// </summary>
    public static DesktopUpdateContext For(Uri backendUri)
    {
        var normalized = TaldevanAuthOptions.NormalizeBackendBaseUri(backendUri);
        return Contexts.GetOrAdd(
            normalized.AbsoluteUri,
            _ => new DesktopUpdateContext(
                normalized,
                DesktopApplicationVersionResolver.Resolve(typeof(DesktopUpdateContext).Assembly)));
    }

    /// <summary>
    /// An invalid policy, or one older than the policy held, is ignored; a newer revision replaces
    /// it and raises Changed.
    /// </summary>
    public bool ApplyPolicy(DesktopUpdatePolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (!policy.IsValid)
        {
            return false;
        }

        lock (_gate)
        {
            if (_policy is not null && policy.Revision <= _policy.Revision)
            {
                return false;
            }

            _policy = policy;
        }

        Changed?.Invoke();
        return true;
    }

    public void SetPreparingRestart(bool isPreparingRestart)
    {
        lock (_gate)
        {
            if (_isPreparingRestart == isPreparingRestart)
            {
                return;
            }

            _isPreparingRestart = isPreparingRestart;
        }

        Changed?.Invoke();
    }

    public void ThrowIfRestricted()
    {
        if (IsRestricted)
        {
            throw new InvalidOperationException("アップデートが必要なため、この操作は現在利用できません。");
        }
    }
}
