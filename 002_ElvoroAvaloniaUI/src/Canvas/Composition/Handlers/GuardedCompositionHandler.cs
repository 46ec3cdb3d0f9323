/*
 * Base for composition handlers that catches any exception from the message, render or animation
 * callbacks, logs it and suspends the handler so a failing subclass stops being called. Subclasses
 * override the Do hooks, and the sealed public callbacks wrap them. A dispose message is honored
 * even after a fault. After disposal every callback is ignored.
 */
using System;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Microsoft.Extensions.Logging;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Diagnostics;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Handlers;

internal abstract class GuardedCompositionHandler : CompositionCustomVisualHandler
{
    private readonly ILogger _log;
    private bool _faulted;
    private bool _disposed;

    protected GuardedCompositionHandler() : this(AppLogging.CreateLoggerSafe<GuardedCompositionHandler>())
    {
    }

    protected GuardedCompositionHandler(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _log = logger;
    }

    protected bool Faulted => _faulted;

    protected bool Disposed => _disposed;

    public sealed override void OnMessage(object message)
    {
        if (_disposed)
            return;

        if (message is DisposeMsg)
        {
            // Set before DisposeCore runs, so a throwing DisposeCore still leaves the handler
            // disposed and later messages ignored.
            _disposed = true;
            try
            {
                DisposeCore();
            }
            catch (Exception ex)
            {
                Fault(nameof(DisposeCore), ex);
            }

            return;
        }

        // Checked after the dispose branch, so a faulted handler can still release its resources.
        if (_faulted)
            return;

        try
        {
            DoMessage(message);
        }
        catch (Exception ex)
        {
            Fault(nameof(OnMessage), ex);
        }
    }

    public sealed override void OnRender(ImmediateDrawingContext drawingContext)
    {
        // Render and animation callbacks stop for good once either flag is set.
        if (_faulted || _disposed)
            return;

        try
        {
            DoRender(drawingContext);
        }
        catch (Exception ex)
        {
            Fault(nameof(OnRender), ex);
        }
    }

    public sealed override void OnAnimationFrameUpdate()
    {
        if (_faulted || _disposed)
            return;

        try
        {
            DoAnimationFrameUpdate();
        }
        catch (Exception ex)
        {
            Fault(nameof(OnAnimationFrameUpdate), ex);
        }
    }

    protected virtual void DoMessage(object message)
    {
    }

    protected abstract void DoRender(ImmediateDrawingContext drawingContext);

    protected virtual void DoAnimationFrameUpdate()
    {
    }

    protected virtual void DisposeCore()
    {
    }

    private void Fault(string phase, Exception ex)
    {
        _faulted = true;

        // Logging failures are swallowed because Fault runs inside catch blocks and must not throw
        // from there.
        try
        {
            // Only type names are logged, not the exception message or stack.
            _log.LogError(
                "Compositor handler faulted and self-suspended (handler={HandlerType}, phase={Phase}, exception={ExceptionType})",
                GetType().Name, phase, ex.GetType().Name);
        }
        catch
        {
        }
    }
}
