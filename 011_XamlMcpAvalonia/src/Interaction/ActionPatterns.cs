using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;

namespace XamlMcp.Avalonia.Interaction;

/// <summary>
/// Single seam for automation-pattern presence: maps the providers an
/// AutomationPeer exposes to the action names they support.
/// </summary>
internal static class ActionPatterns
{
    public const string Invoke = "invoke";
    public const string Toggle = "toggle";
    public const string Value = "value";
    public const string RangeValue = "rangeValue";
    public const string Expand = "expand";
    public const string Collapse = "collapse";
    public const string Select = "select";
    public const string AddToSelection = "addToSelection";
    public const string RemoveFromSelection = "removeFromSelection";
    public const string Scroll = "scroll";
    public const string Command = "command";

    /// <summary>
    /// The working IScrollProvider for a peer, shared by the scroll
    /// advertisement and the routing that runs it. A peer without a
    /// provider, and an ItemsControlAutomationPeer acting as its own
    /// provider, both resolve to null.
    /// </summary>
    public static IScrollProvider? ResolveWorkingScrollProvider(AutomationPeer peer)
        => peer.GetProvider<IScrollProvider>() is { } provider and not ItemsControlAutomationPeer
            ? provider
            : null;

    /// <summary>
    /// Each entry pairs a presence test with the actions that follow from it. A peer advertises the
    /// union of the actions from all entries whose test passes, and one provider can yield several
    /// actions, as expand/collapse and the selection-item verbs show.
    /// </summary>
    public static readonly IReadOnlyList<(Func<AutomationPeer, bool> HasPattern, string[] Actions)> ProviderVerbs =
    [
        (peer => peer.GetProvider<IInvokeProvider>() is not null, [Invoke]),
        (peer => peer.GetProvider<IToggleProvider>() is not null, [Toggle]),
        (peer => peer.GetProvider<IValueProvider>() is not null, [Value]),
        (peer => peer.GetProvider<IRangeValueProvider>() is not null, [RangeValue]),
        (peer => peer.GetProvider<IExpandCollapseProvider>() is not null, [Expand, Collapse]),
        (peer => peer.GetProvider<ISelectionItemProvider>() is not null,
         [Select, AddToSelection, RemoveFromSelection]),
        (peer => ResolveWorkingScrollProvider(peer) is not null, [Scroll]),
    ];
}
