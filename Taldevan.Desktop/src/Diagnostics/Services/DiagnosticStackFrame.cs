namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// One frame of a crash stack, reduced to names only: no file paths, line numbers or values.
/// </summary>
internal sealed record DiagnosticStackFrame(string Assembly, string Type, string Method);
