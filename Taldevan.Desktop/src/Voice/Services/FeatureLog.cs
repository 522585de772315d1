using System.Diagnostics;
using System.Text;

namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Trace log of the voice features. Messages may hold "{}" placeholders that take the arguments in
/// order; surplus placeholders stay as they are.
/// </summary>
internal static class FeatureLog
{
    public static void Info(string message, params object?[] arguments) =>
        Write("INFO", null, message, arguments);

    public static void Warning(string message, params object?[] arguments) =>
        Write("WARN", null, message, arguments);

    public static void Error(Exception exception, string message, params object?[] arguments) =>
        Write("ERROR", exception, message, arguments);

    /// <summary>
    /// Example: "a {} b {}" with the single argument 1 gives "a 1 b {}". Null arguments print
    /// "null", and arguments beyond the placeholders are dropped.
    /// </summary>
    internal static string Format(string message, IReadOnlyList<object?> arguments)
    {
        if (arguments.Count == 0)
            return message;
        // Reserves 16 characters per argument as a sizing hint only; the builder grows when
        // needed.
        var builder = new StringBuilder(message.Length + 16 * arguments.Count);
        var next = 0;
        var position = 0;
        while (position < message.Length)
        {
            var placeholder = message.IndexOf("{}", position, StringComparison.Ordinal);
            if (placeholder < 0 || next >= arguments.Count)
            {
                builder.Append(message, position, message.Length - position);
                break;
            }

            builder.Append(message, position, placeholder - position);
            builder.Append(arguments[next++]?.ToString() ?? "null");
            position = placeholder + 2;
        }

        return builder.ToString();
    }

    private static void Write(string level, Exception? exception, string message, object?[] arguments)
    {
        var text = $"[voice] {level} {Format(message, arguments)}";
        // The exception text comes from its ToString, so the message and stack trace end up on the
        // same trace line.
        Trace.WriteLine(exception is null ? text : text + " " + exception);
    }
}
