namespace XamlMcp.Protocol;

/// <summary>
/// Parameters for the <c>xaml/action</c> method. Exactly one payload should be set; which fields
/// are required is determined by the resolved pattern.
/// </summary>
public sealed record ActionRequest
{
    /// <summary>Subject node, when the pattern needs one (every pattern except PopupDismiss, whose target is resolved from the popup stack).</summary>
    public NodeRef? Ref { init; get; }

    /// <summary>
    /// A <c>PATTERN_*</c> name. Empty selects the target's default gesture
    /// (activate for buttons, toggle for checks, select for selectors).
    /// </summary>
    public string Pattern { init; get; } = "";

    /// <summary><c>SetValue</c>'s value; <c>SelectItem</c>'s index or item reference; window <c>Move</c>'s coordinates.</summary>
    public ValueDto? Args { init; get; }

    /// <summary><c>InvokeCommand</c>/<c>SetCommand</c>'s property name.</summary>
    public string? CommandProperty { init; get; }

    /// <summary><c>SetCommand</c>'s owner type (<c>window</c>/<c>app</c>).</summary>
    public string? CommandOwner { init; get; }

    /// <summary><c>Scroll</c>'s horizontal percentage (0..100).</summary>
    public double? ScrollHorizontal { init; get; }
    /// <summary><c>Scroll</c>'s vertical percentage (0..100).</summary>
    public double? ScrollVertical { init; get; }

    /// <summary>
    /// When present, capture a <see cref="ObservedSnapshotDto"/> after the gesture so one trip
    /// verifies it.
    /// </summary>
    public ObserveOptionsDto? Observe { init; get; }
}

/// <summary>Result of <c>xaml/action</c>: the post-gesture state and what changed.</summary>
/// <param name="Pattern">The gesture performed, echoed so a caller that left it empty sees it.</param>
/// <param name="State">The affordance's state after the gesture; null for gestures that leave none (invoke, scroll, command).</param>
/// <param name="Digest">What changed (may be empty)</param>
/// <param name="Snapshot">Present when the request asked to observe.</param>
public sealed record ActionResult(
    string Pattern,
    ValueDto? State = null,
    ChangeDigestDto? Digest = null,
    ObservedSnapshotDto? Snapshot = null);

/// <summary><c>xaml/invokable</c>: one command slot the injector will invoke by name.</summary>
public sealed record CommandSlotDto(
    string OwnerType,
    string CommandProperty,
    string ParameterProperty,
    bool CanExecute);
