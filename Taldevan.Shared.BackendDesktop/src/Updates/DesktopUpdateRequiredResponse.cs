/*
 * Response body pairing the update-required error code with the active policy.
 */
namespace Taldevan.Shared.BackendDesktop.Updates;

public sealed record DesktopUpdateRequiredResponse(string Error, DesktopUpdatePolicy Policy);
