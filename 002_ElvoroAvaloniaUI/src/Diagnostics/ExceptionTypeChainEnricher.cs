/*
 * A Serilog enricher that adds the exception chain with stack traces as a string property to
 * events that carry an exception.
 */
using System;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace Elvoro.AvaloniaUI.Diagnostics;

internal sealed class ExceptionTypeChainEnricher : ILogEventEnricher
{
    public const string PropertyName = "SafeException";

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        ArgumentNullException.ThrowIfNull(propertyFactory);
        // Events without an exception are left unchanged.
        if (logEvent.Exception == null)
            return;

        // Attaches the exception chain, with stack traces, as a plain string property.
        var builder = new StringBuilder();
        ExceptionPrivacy.AppendTypeChainWithStackTraces(builder, logEvent.Exception);
        // AddPropertyIfAbsent keeps any existing property of this name, and destructureObjects
        // false stores the text as a plain scalar.
        logEvent.AddPropertyIfAbsent(
            propertyFactory.CreateProperty(PropertyName, builder.ToString(), destructureObjects: false));
    }
}
