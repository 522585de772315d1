using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal sealed record DiagnosticStackTrace(IReadOnlyList<DiagnosticStackFrame>? Frames, string? Fingerprint)
{
    public static DiagnosticStackTrace Empty { get; } = new(null, null);
}

/// <summary>
/// Keeps only the product's own frames of an exception's stack, as assembly, type and method
/// names, and derives a fingerprint that groups the same crash across runs.
/// </summary>
internal static class DiagnosticStackSanitizer
{
    internal const int MaximumFrames = 32;
    private const int MaximumNameLength = 256;

    internal static DiagnosticStackTrace Create(string kind, Exception? exception)
    {
        if (exception is null)
        {
            return DiagnosticStackTrace.Empty;
        }

        var frames = new List<DiagnosticStackFrame>();
        foreach (var frame in new StackTrace(exception, fNeedFileInfo: false).GetFrames())
        {
            var method = frame.GetMethod();
            var type = method?.DeclaringType;
            var assembly = type?.Assembly.GetName().Name;
            // Frames outside the product's own assemblies are dropped, so library and framework
            // internals never leave the machine.
            if (method is null || type is null || assembly is null
                || !DesktopProductAnalyticsContract.IsDaldalixAssembly(assembly))
            {
                continue;
            }

            frames.Add(new DiagnosticStackFrame(
                Truncate(assembly),
                Truncate(type.FullName ?? type.Name),
                Truncate(method.Name)));
            if (frames.Count == MaximumFrames)
            {
                break;
            }
        }

        return new DiagnosticStackTrace(frames, CreateFingerprint(kind, exception.GetType().FullName, frames));
    }

    /// <summary>
    /// The same kind, exception type and frames always give the same 32 hex characters.
    /// </summary>
    internal static string CreateFingerprint(string kind, string? exceptionType, IReadOnlyList<DiagnosticStackFrame> frames)
    {
        var text = new StringBuilder()
            .Append(kind).Append('\n')
            .Append(exceptionType).Append('\n');
        foreach (var frame in frames)
        {
            text.Append(frame.Assembly).Append('|').Append(frame.Type).Append('|').Append(frame.Method).Append('\n');
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()));
        return Convert.ToHexStringLower(hash.AsSpan(0, 16));
    }

    private static string Truncate(string value)
        => value.Length <= MaximumNameLength ? value : value[..MaximumNameLength];
}
