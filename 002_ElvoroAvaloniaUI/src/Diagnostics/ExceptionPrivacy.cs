/*
 * Writes an exception and the links reached through InnerException into a StringBuilder. One form
 * gives a single line of type names, and the other gives an indented block per link with its stack
 * trace.
 */
using System;
using System.Text;

namespace Elvoro.AvaloniaUI.Diagnostics;

internal static class ExceptionPrivacy
{
    public static void AppendTypeChain(StringBuilder builder, Exception exception, bool fullyQualified = false)
    {
        var current = exception;
        while (current != null)
        {
            builder.Append(fullyQualified ? current.GetType().FullName : current.GetType().Name);
            current = current.InnerException;
            // The separator goes only between links, so an A wrapping a B gives "A <- B" with no
            // trailing arrow, and a null exception appends nothing.
            if (current != null)
                builder.Append(" <- ");
        }
    }

    public static void AppendTypeChainWithStackTraces(StringBuilder builder, Exception exception)
    {
        // Each link is written as its type's full name followed by its stack
        // trace, with inner exceptions indented beneath the outer one.
        var current = exception;
        int depth = 0;
        while (current != null)
        {
            // Depth 2, for example, gives four spaces before "↳ caused by ".
            builder.Append(depth == 0 ? "» " : new string(' ', depth * 2) + "↳ caused by ");
            builder.AppendLine(current.GetType().FullName);
            // An exception that was never thrown has no stack trace, so only its type line is
            // written.
            if (!string.IsNullOrEmpty(current.StackTrace))
                builder.AppendLine(current.StackTrace);
            current = current.InnerException;
            depth++;
        }
    }
}
