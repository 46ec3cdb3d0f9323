/*
 * Carries out a single UI action on a node from the registry and returns the resulting state as an
 * ActionResult. InvokeAction resolves the node and requires it to be a Control. A "command"
 * request then goes to ExecuteCommand, which works on the control's ICommand-typed properties.
 * Every other pattern goes through the control's automation peer, where the matching provider
 * interface performs the change. Each failure is raised as an InspectorRpcException whose error
 * code tells the caller whether the input was bad, the capability is missing or the control
 * refused to act.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Interaction;

/// <summary>
/// Executes <c>ui.action</c> over live objects via the node's automation peer.
/// </summary>
public sealed class ActionService
{
    /// <summary>
    /// Registry used only to turn the request's node reference into a live object; it is the
    /// class's only state.
    /// </summary>
    private readonly NodeRegistry _nodes;

    public ActionService(NodeRegistry nodes)
    {
        _nodes = nodes;
    }

    public ActionResult InvokeAction(ActionRequest request)
    {
        var obj = _nodes.Resolve(request.Ref);
        // Only Control has an automation peer here, so any other node type is rejected as
        // InvalidParams before a peer is created.
        var control = obj as Control
            ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                $"node {obj.GetType().Name} is not a Control");

        // The command path reads command properties straight from the control, so it works even on
        // controls whose peer exposes no pattern at all.
        if (request.Pattern == "command")
        {
            return ExecuteCommand(control, request);
        }

        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        // An empty pattern selects the control's default gesture (ActionRequest.Pattern): toggle
        // for checks, select for selectors, activate otherwise.
        var pattern = request.Pattern.Length > 0 ? request.Pattern : DefaultPattern(peer);

        // Names are matched exactly and case-sensitively, so "Invoke" falls through to the
        // unknown-pattern error.
        return pattern switch
        {
            "invoke" => Invoke(peer, control),
            "toggle" => Toggle(peer, control),
            "value" => SetTextValue(peer, control, request),
            "rangeValue" => SetRangeValue(peer, control, request),
            "expand" => ExpandCollapse(peer, control, expand: true),
            "collapse" => ExpandCollapse(peer, control, expand: false),
            "select" or "addToSelection" or "removeFromSelection" => SelectionItem(peer, control, pattern),
            "scroll" => Scroll(peer, control, request),
            _ => throw new InspectorRpcException(InspectorErrorCode.InvalidParams, $"Unknown action pattern '{request.Pattern}'."),
        };
    }

    private static string DefaultPattern(AutomationPeer peer) =>
        peer.GetProvider<IToggleProvider>() is not null ? ActionPatterns.Toggle
        : peer.GetProvider<ISelectionItemProvider>() is not null ? ActionPatterns.Select
        : ActionPatterns.Invoke;

    private static ActionResult Invoke(AutomationPeer peer, Control control)
    {
        // A missing provider surfaces as UnsupportedCapability from RequireProvider before
        // anything on the control is changed.
        var provider = RequireProvider<IInvokeProvider>(peer, control, "invoke");
        provider.Invoke();
        return new ActionResult("invoke");
    }

    private static ActionResult Toggle(AutomationPeer peer, Control control)
    {
        var provider = RequireProvider<IToggleProvider>(peer, control, "toggle");
        provider.Toggle();
        // ToggleState is read after Toggle, so the result reports the new state: an unchecked
        // CheckBox comes back as On.
        return new ActionResult("toggle", Values.ValueCodec.Encode(provider.ToggleState));
    }

    private static ActionResult SetTextValue(AutomationPeer peer, Control control, ActionRequest request)
    {
        var provider = RequireProvider<IValueProvider>(peer, control, "value");
        if (provider.IsReadOnly)
        {
            throw new InspectorRpcException(InspectorErrorCode.NotSettable,
                $"value is read-only on {control.GetType().Name}");
        }

        // When Args is absent, null is passed to SetValue; what that does is left to the provider.
        provider.SetValue(request.Args?.Text);
        return new ActionResult("value", Values.ValueCodec.Encode(provider.Value));
    }

    private static ActionResult SetRangeValue(AutomationPeer peer, Control control, ActionRequest request)
    {
        var provider = RequireProvider<IRangeValueProvider>(peer, control, "rangeValue");
        // Parsing uses the invariant culture, so "2.5" means two and a half whatever the host
        // locale, and a comma-decimal string fails as InvalidParams.
        if (!double.TryParse(request.Args?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                $"rangeValue requires a numeric Args.Text; got '{request.Args?.Text}'.");
        }

        // The argument is checked before read-only, so a bad number reports InvalidParams even
        // on a read-only control.
        if (provider.IsReadOnly)
        {
            throw new InspectorRpcException(InspectorErrorCode.NotSettable,
                $"rangeValue is read-only on {control.GetType().Name}");
        }

        // The control receives the parsed number as given; any clamping to Minimum or Maximum
        // happens in the provider, and the value read back afterwards shows the outcome.
        provider.SetValue(number);
        return new ActionResult("rangeValue", Values.ValueCodec.Encode(provider.Value));
    }

    private static ActionResult ExpandCollapse(AutomationPeer peer, Control control, bool expand)
    {
        var patternName = expand ? "expand" : "collapse";
        var provider = RequireProvider<IExpandCollapseProvider>(peer, control, patternName);
        if (expand)
        {
            provider.Expand();
        }
        else
        {
            provider.Collapse();
        }

        // The state is read after the call, so a control that ignored the request reports its
        // unchanged state.
        return new ActionResult(patternName, Values.ValueCodec.Encode(provider.ExpandCollapseState));
    }

    private static ActionResult SelectionItem(AutomationPeer peer, Control control, string pattern)
    {
        var provider = RequireProvider<ISelectionItemProvider>(peer, control, pattern);
        switch (pattern)
        {
            case "select": provider.Select(); break;
            case "addToSelection": provider.AddToSelection(); break;
            // Only "select", "addToSelection" and "removeFromSelection" reach this method from
            // InvokeAction, so the default branch handles removal.
            default: provider.RemoveFromSelection(); break;
        }

        // IsSelected is read back after the change; removing an item that was not selected still
        // returns false.
        return new ActionResult(pattern, Values.ValueCodec.Encode(provider.IsSelected));
    }

    private static ActionResult Scroll(AutomationPeer peer, Control control, ActionRequest request)
    {
        // Both percents are checked before any provider lookup, so an out-of-range value is
        // InvalidParams even where scroll is unsupported.
        ValidateScrollPercent(request.ScrollHorizontal, "scrollHorizontal");
        ValidateScrollPercent(request.ScrollVertical, "scrollVertical");
        // A null result here leads to one of two errors, decided below by whether the peer offers
        // a scroll provider at all.
        var provider = ActionPatterns.ResolveWorkingScrollProvider(peer);
        if (provider is null)
        {
            // Distinguish "node has no scroll state" from "scroll permanently
            // broken on this control" with a recovery-oriented reason.
            if (peer.GetProvider<IScrollProvider>() is null)
            {
                throw new InspectorRpcException(InspectorErrorCode.UnsupportedCapability,
                    $"pattern 'scroll' is unsupported on {control.GetType().Name}");
            }

            throw new InspectorRpcException(InspectorErrorCode.CannotExecute,
                $"scroll cannot execute on {control.GetType().Name}: ItemsControlAutomationPeer does not forward "
                + "scroll to its inner ScrollViewer (upstream Avalonia gap); use input wheel instead.");
        }

        try
        {
            // An omitted axis is sent as -1, the automation no-scroll value, so only the supplied
            // axis moves. Vertical 50 with no horizontal value sends (-1, 50).
            provider.SetScrollPercent(
                request.ScrollHorizontal ?? -1.0,
                request.ScrollVertical ?? -1.0);
        }
        catch (System.InvalidOperationException e)
        {
            // Only InvalidOperationException becomes CannotExecute; any other exception from the
            // provider propagates as it is.
            throw new InspectorRpcException(InspectorErrorCode.CannotExecute,
                $"scroll cannot execute on {control.GetType().Name}: {e.GetType().Name}");
        }

        return new ActionResult("scroll");
    }

    private static void ValidateScrollPercent(double? percent, string name)
    {
        // The range is inclusive, and NaN fails both comparisons, so it is rejected. For example,
        // 100 passes, while 100.5 and NaN throw. Null means the axis is not scrolled.
        if (percent is double v && !(v is >= 0 and <= 100))
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                $"{name} must be between 0 and 100 (or omitted for no scroll); got {v}.");
        }
    }

    /// <summary>
    /// Shared lookup for the peer-based actions, so each one reports a missing pattern with the
    /// same code and message shape.
    /// </summary>
    private static T RequireProvider<T>(AutomationPeer peer, Control control, string pattern)
        where T : class
    {
        var provider = peer.GetProvider<T>();
        if (provider is null)
        {
            throw new InspectorRpcException(InspectorErrorCode.UnsupportedCapability,
                $"pattern '{pattern}' is unsupported on {control.GetType().Name}");
        }

        return provider;
    }

    private static ActionResult ExecuteCommand(Control control, ActionRequest request)
    {
        // Each slot pairs an ICommand-typed property with its optional same-owner
        // "<Name>Parameter" sibling.
        var slots = CommandSlots.Discover(control);

        if (request.CommandOwner is { } owner)
        {
            // The owner and property filters combine, and both compare case-sensitively on the
            // short type name. Owner "Button" with property "Command" keeps only Button.Command.
            slots = slots.Where(slot => string.Equals(slot.command.OwnerType.Name, owner, System.StringComparison.Ordinal)).ToList();
        }

        if (request.CommandProperty is { } property)
        {
            slots = slots.Where(slot => string.Equals(slot.command.Name, property, System.StringComparison.Ordinal)).ToList();
        }

        // Zero slots can mean the control has no command properties, or that the filters excluded
        // all of them; both cases report the same error.
        if (slots.Count == 0)
        {
            throw new InspectorRpcException(InspectorErrorCode.UnsupportedCapability, $"no command slot on {control.GetType().Name}");
        }

        // Several matches fail with AmbiguousCommand and list Owner.Name for each, so the caller
        // can retry with CommandOwner or CommandProperty.
        if (slots.Count > 1)
        {
            var names = string.Join(", ", slots.Select(slot => $"{slot.command.OwnerType.Name}.{slot.command.Name}"));
            throw new InspectorRpcException(InspectorErrorCode.AmbiguousCommand, $"several command slots on {control.GetType().Name}: {names}");
        }

        var (property2, parameter) = slots[0];
        // A slot with no assigned command is distinct from having no slot, and is reported as
        // CannotExecute rather than UnsupportedCapability.
        var command = (ICommand?)control.GetValue(property2);
        if (command is null)
        {
            throw new InspectorRpcException(InspectorErrorCode.CannotExecute,
                $"{property2.OwnerType.Name}.{property2.Name} is null on {control.GetType().Name}");
        }

        // Any Args object overrides the bound parameter, even when its Text is null. For example,
        // Args with null Text passes null, while no Args passes the control's current
        // CommandParameter value.
        var arg = request.Args is { } args ? args.Text : (parameter is not null ? control.GetValue(parameter) : null);
        bool ok;
        try
        {
            // An exception thrown by CanExecute is turned into CannotExecute here. Execute is only
            // called after CanExecute returns true, and it runs outside this guard.
            ok = command.CanExecute(arg);
        }
        catch (System.Exception e)
        {
            throw new InspectorRpcException(InspectorErrorCode.CannotExecute,
                $"CanExecute threw for {property2.OwnerType.Name}.{property2.Name}: {e.GetType().Name}");
        }

        if (!ok)
        {
            throw new InspectorRpcException(InspectorErrorCode.CannotExecute,
                $"CanExecute returned false for {property2.OwnerType.Name}.{property2.Name}");
        }

        command.Execute(arg);
        return new ActionResult("command");
    }
}
