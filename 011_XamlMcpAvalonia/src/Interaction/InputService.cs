/*
 * Turns an input request into synthetic pointer, key or text input on an Avalonia window, either
 * by raising routed events directly on an element or by submitting raw input events through the
 * compat shim's delegates. InputAsync checks the mechanism, rejects raw wheel input, and flushes
 * layout plus one composition commit for pointer kinds. It then hands off to RoutedInput or
 * RawInput. Both paths share target resolution (a node ref resolved through the registry, else the
 * first root), the modifier, button and key parsing, and the down/up/press dispatch for keys. Each
 * call returns an InputResult naming the mechanism, the kind and the element the input was
 * described against.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Rendering.Composition;
using Avalonia.VisualTree;
using XamlMcp.Avalonia.Compat;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Interaction;

/// <summary>
/// Input-injection behind the <c>intelligence:input</c> surface.
///
/// <para>
/// <c>routed</c> mode raises pointer / key / text events on a named element or at a root-coordinate
/// position, routed like real OS input, via the plain <c>Avalonia.Input</c> event arguments.
/// </para>
///
/// <para>
/// <c>raw</c> mode submits raw input events built through <see cref="AvaloniaCompat"/>.
/// Before any pointer input (in either mode) layout and the composition scene are flushed
/// (<see cref="FlushSceneAsync"/>).
/// </para>
/// </summary>
public sealed class InputService {

    /// <summary>
    /// Upper bound on waiting for one composition commit; if the commit has not completed within
    /// 500 ms, input proceeds against whatever scene exists.
    /// </summary>
    private static readonly TimeSpan SceneFlushTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Maps a request's node ref to a live element; consulted whenever a request names a target.
    /// </summary>
    private readonly NodeRegistry _nodes;
    /// <summary>
    /// Source of top-levels; its first root is the target whenever a request carries no ref.
    /// </summary>
    private readonly IRootsProvider _roots;
    /// <summary>
    /// Exposes capability flags and raw-input delegates; only the raw path and its availability
    /// check use it, and each delegate is fetched with Require() at the point of use.
    /// </summary>
    private readonly AvaloniaCompat _compat;

    public InputService(NodeRegistry nodes, IRootsProvider roots, AvaloniaCompat compat) {
        this._nodes = nodes;
        this._roots = roots;
        this._compat = compat;
    }

    /// <summary>
    /// The mechanism must be exactly "routed" or "raw", compared case-sensitively. Unknown kinds
    /// are not rejected here; they fall through to the default branch of the chosen mechanism,
    /// after any flush.
    /// </summary>
    public async Task<InputResult> InputAsync(InputRequest request) {
        if (request.Mechanism != "routed" && request.Mechanism != "raw") {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                $"Unknown input mechanism '{request.Mechanism}'; expected 'routed' or 'raw'.");
        }

        // Raw-only checks run before the scene flush, so an unsupported raw request fails without
        // running layout.
        if (request.Mechanism == "raw") {
            EnsureRawInputAvailable(this._compat.Capabilities);
            if (request.Kind == "wheel") {
                throw new InspectorRpcException(InspectorErrorCode.UnsupportedCapability,
                    "input-raw does not support wheel: the M2 shim has no raw-wheel constructor. "
                    + "Use mechanism 'routed'.");
            }
        }

        // "key" and "type" skip the flush. The flush target comes from ResolveRawRoot in both
        // mechanisms: the ref's TopLevel, or the first root when there is no ref.
        if (request.Kind is "click" or "move" or "wheel") {
            // Layout and the composition scene must be current before pointer input is raised, or a
            // newly-visible target is hit-tested against a stale scene.
            await FlushSceneAsync(ResolveRawRoot(request));
        }

        // Any value other than "routed" reaching this point is "raw", since the first check
        // rejected everything else.
        return request.Mechanism == "routed" ? RoutedInput(request) : RawInput(request);
    }

    /// <summary>Throws when raw input cannot work.</summary>
    public static void EnsureRawInputAvailable(CompatCapabilities capabilities) {
        // Depends only on the capability flag, so callers can probe raw support without building a
        // request.
        if (!capabilities.RawInput) {
            throw new InspectorRpcException(InspectorErrorCode.UnsupportedCapability,
                "input-raw is unavailable: the compat shim could not resolve raw input on this Avalonia line.");
        }

    }

    /// <summary>
    /// Drives <c>UpdateLayout</c> on the root and awaits one composition commit, bounded by
    /// <see cref="SceneFlushTimeout"/>.
    /// </summary>
    private static async Task FlushSceneAsync(TopLevel root) {
        // Layout runs first so bounds are current before the commit; a root with no composition
        // visual or compositor gets layout only and returns without waiting.
        root.UpdateLayout();
        var visual = ElementComposition.GetElementVisual(root);
        var compositor = visual?.Compositor;
        if (compositor is null) {
            return;
        }

        // The commit task is raced against a delay below rather than awaited, so a stalled
        // compositor cannot block input.
        var commit = compositor.RequestCommitAsync();

        // Observe the commit's exception so a faulted commit is not left unobserved after the timeout.
        _ = commit.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);

        // WhenAny completes on whichever task finishes first and does not rethrow a faulted
        // commit; cancelling afterwards stops the pending delay when the commit won the race.
        using var timeout = new CancellationTokenSource();
        await Task.WhenAny(commit, Task.Delay(SceneFlushTimeout, timeout.Token));
        timeout.Cancel();
    }

    /// <summary>
    /// Modifiers are parsed as KeyModifiers and converted to RawInputModifiers for the shim. Every
    /// raw event is stamped with Environment.TickCount64 cast to ulong.
    /// </summary>
    private InputResult RawInput(InputRequest request) {
        var modifiers = ToRawModifiers(ParseModifiers(request.Modifiers));

        switch (request.Kind) {
            case "click": {
                // Hit-testing is left to the input root; the named element is discarded, so the
                // result describes the TopLevel rather than the ref.
                var (root, point, _) = this.ResolvePointerTarget(request);
                var inputRoot = this._compat.GetInputRoot.Require()(root);

                var button = ParseButton(request.Button);
                // Any button other than Left or Right maps to Middle; ParseButton only yields
                // those three values.
                var (pressed, released) = button switch {
                    MouseButton.Left => (RawPointerKind.LeftButtonDown, RawPointerKind.LeftButtonUp),
                    MouseButton.Right => (RawPointerKind.RightButtonDown, RawPointerKind.RightButtonUp),
                    _ => (RawPointerKind.MiddleButtonDown, RawPointerKind.MiddleButtonUp),
                };

                // Down then up at the same point, sent back to back with fresh timestamps, forms
                // the click.
                this._compat.SendRawInput.Require()(root,
                    this._compat.CreatePointerEvent.Require()(inputRoot, pressed, point, modifiers, (ulong)Environment.TickCount64));
                this._compat.SendRawInput.Require()(root,
                    this._compat.CreatePointerEvent.Require()(inputRoot, released, point, modifiers, (ulong)Environment.TickCount64));

                return Describe("raw", request.Kind, root);
            }
            case "move": {
                var (root, point, _) = this.ResolvePointerTarget(request);
                // A move sends one Move event with no button transition.
                var inputRoot = this._compat.GetInputRoot.Require()(root);
                this._compat.SendRawInput.Require()(root,
                    this._compat.CreatePointerEvent.Require()(inputRoot, RawPointerKind.Move, point, modifiers, (ulong)Environment.TickCount64));
                return Describe("raw", request.Kind, root);
            }
            // Key events go to the root's input root, not to the ref element; a ref only selects
            // which TopLevel receives them.
            case "key": {
                var root = this.ResolveRawRoot(request);
                var inputRoot = this._compat.GetInputRoot.Require()(root);
                var key = ParseKey(request.Key);
                // The result of this parse is not checked; when the name is not a PhysicalKey,
                // physicalKey keeps the enum's default value.
                Enum.TryParse<PhysicalKey>(request.Key, ignoreCase: true, out var physicalKey);

                DispatchKeyDirection(request.Direction,
                    down: () => this._compat.SendRawInput.Require()(root,
                        this._compat.CreateKeyEvent.Require()(inputRoot, RawKeyKind.KeyDown,
                            key, modifiers, physicalKey, null, (ulong)Environment.TickCount64)),
                    up: () => this._compat.SendRawInput.Require()(root,
                        this._compat.CreateKeyEvent.Require()(inputRoot, RawKeyKind.KeyUp,
                            key, modifiers, physicalKey, null, (ulong)Environment.TickCount64)));

                return Describe("raw", request.Kind, root);
            }
            // A null Text is sent as an empty string; the whole text goes out as a single text
            // event.
            case "type": {
                var root = this.ResolveRawRoot(request);
                var inputRoot = this._compat.GetInputRoot.Require()(root);
                this._compat.SendRawInput.Require()(root,
                    this._compat.CreateTextEvent.Require()(inputRoot, request.Text ?? "",
                        (ulong)Environment.TickCount64));
                return Describe("raw", request.Kind, root);
            }
            // Wheel never reaches this branch in raw mode because InputAsync rejects it first, so
            // only unrecognized kinds land here.
            default:
                throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                    $"Unknown input kind '{request.Kind}'; expected click, move, wheel, key or type.");
        }
    }

    /// <summary>
    /// Dispatches the <c>down</c>/<c>up</c>/<c>press</c> semantics shared by both input mechanisms:
    /// <c>down</c> and <c>up</c> each emit exactly one event; <c>press</c> emits both.
    /// </summary>
    private static void DispatchKeyDirection(string direction, Action down, Action up) {
        // The direction is validated before either action runs, so an invalid direction emits
        // nothing; "press" runs down and then up.
        if (direction is not ("down" or "up" or "press")) {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                $"Unknown key direction '{direction}'; expected 'down', 'up' or 'press'.");
        }

        if (direction is "down" or "press") {
            down();
        }
        if (direction is "up" or "press") {
            up();
        }
    }

    /// <summary>
    /// With a ref, the node must be an Interactive attached to a TopLevel; without one, the first
    /// root is used, and an empty root list throws.
    /// </summary>
    private TopLevel ResolveRawRoot(InputRequest request) {
        if (request.Ref is { } nodeRef) {
            var el = this.ResolveInteractive(nodeRef);
            return TopLevel.GetTopLevel(el)
                ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "The target node is not attached to a TopLevel.");
        }

        return this._roots.GetRoots().FirstOrDefault()
            ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "No roots available for input.");
    }

    /// <summary>
    /// Modifiers stay as KeyModifiers for the event args; pointer properties get the raw
    /// conversion.
    /// </summary>
    private InputResult RoutedInput(InputRequest request) {
        var modifiers = ParseModifiers(request.Modifiers);

        switch (request.Kind) {
            case "click": {
                var (root, point, direct) = this.ResolvePointerTarget(request);
                // The event goes to whatever is topmost at the point, not necessarily the named
                // element; a ref only fixes the point. If an overlay covers a named button, the
                // overlay receives the click.
                var target = HitTest(root, point);
                var button = ParseButton(request.Button);

                // A fresh pointer per request, disposed when the case ends; press and release
                // share it.
                using var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, isPrimary: true);
                // Pressed properties combine the held-button flag with the keyboard modifiers: a
                // right click with "shift" gives RightMouseButton|Shift and RightButtonPressed.
                // ClickCount is passed through unchanged.
                var pressed = new PointerPressedEventArgs(target, pointer, root, point, (ulong)Environment.TickCount64,
                    new PointerPointProperties(ToPressedModifier(button) | ToRawModifiers(modifiers), ToPressedKind(button)),
                    modifiers, request.ClickCount);
                target.RaiseEvent(pressed);

                // Release properties carry no button flag, because the button is no longer held.
                var released = new PointerReleasedEventArgs(target, pointer, root, point, (ulong)Environment.TickCount64,
                    new PointerPointProperties(ToRawModifiers(modifiers), ToReleasedKind(button)),
                    modifiers, button);
                target.RaiseEvent(released);

                // The result names the ref element when one was given, otherwise the hit-test
                // target.
                return Describe("routed", request.Kind, direct ?? target);
            }
            case "move": {
                var (root, point, direct) = this.ResolvePointerTarget(request);
                var target = HitTest(root, point);

                using var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, isPrimary: true);
                // A move carries no button flags and reports PointerUpdateKind.Other.
                var moved = new PointerEventArgs(InputElement.PointerMovedEvent, target, pointer, root, point,
                    (ulong)Environment.TickCount64,
                    new PointerPointProperties(ToRawModifiers(modifiers), PointerUpdateKind.Other),
                    modifiers);
                target.RaiseEvent(moved);

                return Describe("routed", request.Kind, direct ?? target);
            }
            case "wheel": {
                var (root, point, direct) = this.ResolvePointerTarget(request);
                var target = HitTest(root, point);

                using var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, isPrimary: true);
                // The wheel delta is taken directly from DeltaX and DeltaY.
                var wheel = new PointerWheelEventArgs(target, pointer, root, point, (ulong)Environment.TickCount64,
                    new PointerPointProperties(ToRawModifiers(modifiers), PointerUpdateKind.Other),
                    modifiers, new Vector(request.DeltaX, request.DeltaY));
                target.RaiseEvent(wheel);

                return Describe("routed", request.Kind, direct ?? target);
            }
            case "key": {
                // Key and text events are not hit-tested: they are raised on the named element or
                // the first root, regardless of keyboard focus.
                var receiver = this.ResolveDirectTarget(request);
                var key = ParseKey(request.Key);

                DispatchKeyDirection(request.Direction,
                    down: () => receiver.RaiseEvent(new KeyEventArgs {
                        RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers,
                    }),
                    up: () => receiver.RaiseEvent(new KeyEventArgs {
                        RoutedEvent = InputElement.KeyUpEvent, Key = key, KeyModifiers = modifiers,
                    }));

                return Describe("routed", request.Kind, receiver);
            }
            case "type": {
                var receiver = this.ResolveDirectTarget(request);
                // A null Text is raised as an empty string in a single text event.
                receiver.RaiseEvent(new TextInputEventArgs {
                    RoutedEvent = InputElement.TextInputEvent,
                    Text = request.Text ?? "",
                });
                return Describe("routed", request.Kind, receiver);
            }
            default:
                throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                    $"Unknown input kind '{request.Kind}'; expected click, move, wheel, key or type.");
        }
    }

    /// <summary>
    /// Resolves a position-based or node-relative pointer target into a <c>TopLevel</c> + root-coordinate
    /// point (the center of the named element when a node ref was given), plus that named element.
    /// </summary>
    private (TopLevel Root, Point Point, Interactive? Direct) ResolvePointerTarget(InputRequest request) {
        if (request.Ref is { } nodeRef) {
            var el = this.ResolveInteractive(nodeRef);
            var root = TopLevel.GetTopLevel(el)
                ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "The target node is not attached to a TopLevel.");
            // The element's center in its own coordinates: a 100x40 element gives (50, 20), which
            // is then translated into TopLevel coordinates.
            var center = new Point(el.Bounds.Width / 2, el.Bounds.Height / 2);
            // TranslatePoint yields null when no transform between the element and the root can be
            // computed.
            var point = el.TranslatePoint(center, root)
                ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "The target node's coordinates cannot be translated to its TopLevel.");
            return (root, point, el);
        }

        // The root is fetched before x and y are checked, so with no roots the "No roots" error is
        // raised even when coordinates are missing.
        var fallbackRoot = this._roots.GetRoots().FirstOrDefault()
            ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "No roots available for position-based input.");

        // Both coordinates are required and are taken as root coordinates without translation.
        if (request.X is not { } x || request.Y is not { } y) {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                "Position-based input requires both x and y (root coordinates).");
        }

        return (fallbackRoot, new Point(x, y), null);
    }

    /// <summary>
    /// Resolves a key/type target: the named node's own element, or the first root when no node is given.
    /// </summary>
    private Interactive ResolveDirectTarget(InputRequest request) {
        if (request.Ref is { } nodeRef) {
            var el = this.ResolveInteractive(nodeRef);
            // Only attachment is checked here; the element itself, not its TopLevel, is returned
            // as the receiver.
            return TopLevel.GetTopLevel(el) is null
                ? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "The target node is not attached to a TopLevel.")
                : el;
        }

        // The first root is returned as an Interactive receiver when no ref is given.
        return this._roots.GetRoots().FirstOrDefault()
            ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "No roots available for input.");
    }

    /// <summary>
    /// Resolves the ref and requires it to be an <see cref="Interactive"/>.
    /// </summary>
    private Interactive ResolveInteractive(NodeRef nodeRef) =>
        this._nodes.Resolve(nodeRef) as Interactive
        ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "The target node is not an interactive element.");

    private static Interactive HitTest(TopLevel root, Point point) {
        // A hit that is not an Interactive counts as nothing hit, so both cases throw.
        var hit = root.InputHitTest(point) as Interactive;
        return hit ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
            $"Nothing hit-testable at ({point.X}, {point.Y}).");
    }

    /// <summary>
    /// The element's runtime type name and its Name go into the result alongside the mechanism and
    /// kind.
    /// </summary>
    private static InputResult Describe(string mechanism, string kind, Interactive element) =>
        new(mechanism, kind, element.GetType().Name, element?.Name);

    /// <summary>
    /// Matching is exact and case-sensitive, so "Left" is rejected.
    /// </summary>
    private static MouseButton ParseButton(string button) => button switch {
        "left" => MouseButton.Left,
        "right" => MouseButton.Right,
        "middle" => MouseButton.Middle,
        _ => throw new InspectorRpcException(InspectorErrorCode.InvalidParams, $"Unknown button '{button}'; expected left, right or middle."),
    };

    private static Key ParseKey(string key) {
        // IsDefined rejects numeric strings such as "9999", which TryParse accepts as undefined
        // enum values.
        if (!Enum.TryParse<Key>(key, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed)) {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                $"Unknown key '{key}' (expected an Avalonia Key name, e.g. 'Enter').");
        }

        return parsed;
    }

    /// <summary>
    /// Comma-separated, trimmed and case-insensitive: "Ctrl, shift" gives Control|Shift, an empty
    /// string gives None, and repeated names are harmless.
    /// </summary>
    private static KeyModifiers ParseModifiers(string modifiers) {
        KeyModifiers result = KeyModifiers.None;
        foreach (var token in modifiers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            var flag = token.ToLowerInvariant() switch {
                "control" or "ctrl" => KeyModifiers.Control,
                "shift" => KeyModifiers.Shift,
                "alt" => KeyModifiers.Alt,
                "meta" => KeyModifiers.Meta,
                _ => throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                    $"Unknown modifier '{token}'; expected control, shift, alt or meta."),
            };
            result |= flag;
        }

        return result;
    }

    /// <summary>
    /// Mapped flag by flag so only the four keyboard modifiers carry over into the raw value.
    /// </summary>
    private static RawInputModifiers ToRawModifiers(KeyModifiers modifiers) {
        RawInputModifiers raw = 0;
        if (modifiers.HasFlag(KeyModifiers.Alt)) {
            raw |= RawInputModifiers.Alt;
        }
        if (modifiers.HasFlag(KeyModifiers.Control)) {
            raw |= RawInputModifiers.Control;
        }
        if (modifiers.HasFlag(KeyModifiers.Shift)) {
            raw |= RawInputModifiers.Shift;
        }
        if (modifiers.HasFlag(KeyModifiers.Meta)) {
            raw |= RawInputModifiers.Meta;
        }

        return raw;
    }

    /// <summary>
    /// Any button other than Left or Right maps to the middle-button flag.
    /// </summary>
    private static RawInputModifiers ToPressedModifier(MouseButton button) => button switch {
        MouseButton.Left => RawInputModifiers.LeftMouseButton,
        MouseButton.Right => RawInputModifiers.RightMouseButton,
        _ => RawInputModifiers.MiddleMouseButton,
    };

    /// <summary>
    /// Any button other than Left or Right maps to MiddleButtonPressed.
    /// </summary>
    private static PointerUpdateKind ToPressedKind(MouseButton button) => button switch {
        MouseButton.Left => PointerUpdateKind.LeftButtonPressed,
        MouseButton.Right => PointerUpdateKind.RightButtonPressed,
        _ => PointerUpdateKind.MiddleButtonPressed,
    };

    /// <summary>
    /// Any button other than Left or Right maps to MiddleButtonReleased.
    /// </summary>
    private static PointerUpdateKind ToReleasedKind(MouseButton button) => button switch {
        MouseButton.Left => PointerUpdateKind.LeftButtonReleased,
        MouseButton.Right => PointerUpdateKind.RightButtonReleased,
        _ => PointerUpdateKind.MiddleButtonReleased,
    };
}
