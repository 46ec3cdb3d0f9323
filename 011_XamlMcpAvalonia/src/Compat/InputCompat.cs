using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;

namespace XamlMcp.Avalonia.Compat;

/// <summary>
/// Constructor and event-enum drift shields for input tools. Raw event types are built
/// through <see cref="ConstructorPlan"/> from canonical arguments, and devices are resolved
/// when the handle is built, so the input tools stay probe-gated if the constructors move.
/// </summary>
internal static class InputCompat {
    /// <summary>
    /// <c>TopLevel</c> is an input root directly in 11.x and exposes the same role via the
    /// internal <c>InputRoot</c> property in 12.x.
    /// </summary>
    public static CompatMember<Func<TopLevel, IInputRoot>> ResolveInputRoot() =>
        CompatMember<Func<TopLevel, IInputRoot>>.Probe("inputRoot", () => {
            // On lines where TopLevel is itself an input root, a cast suffices and no reflection
            // is needed.
            if (typeof(IInputRoot).IsAssignableFrom(typeof(TopLevel))) {
                return topLevel => (IInputRoot)topLevel;
            }

            PropertyInfo property = typeof(TopLevel).GetProperty(
                "InputRoot", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMemberException(
                    "TopLevel neither implements IInputRoot (11.x) nor has an InputRoot property (12.x).");
            // The property is read on every call, because a window has no input root until it has
            // been initialized.
            return topLevel =>
                (IInputRoot)(property.GetValue(topLevel)
                    ?? throw new InvalidOperationException("TopLevel.InputRoot is null - window not initialized."));
        });

    /// <summary>
    /// Builds a raw pointer event for the canonical kind. Mouse devices are cached per
    /// input root so all pointer input to one window shares one device instance.
    /// </summary>
    public static CompatMember<Func<IInputRoot, RawPointerKind, Point, RawInputModifiers, ulong,
        RawInputEventArgs>> ResolvePointerEventFactory() =>
        CompatMember<Func<IInputRoot, RawPointerKind, Point, RawInputModifiers, ulong,
            RawInputEventArgs>>.Probe("rawPointerEvent", () => {
                // Argument order here is the canonical order that Invoke below must follow:
                // device, timestamp, root, event type, position, modifiers.
                ConstructorPlan eventPlan = ConstructorPlan.Resolve(typeof(RawPointerEventArgs),
                    typeof(MouseDevice), typeof(ulong), typeof(IInputRoot),
                    typeof(RawPointerEventType), typeof(Point), typeof(RawInputModifiers));
                ConstructorPlan devicePlan = ConstructorPlan.Resolve(typeof(MouseDevice));
                // Canonical kinds are mapped onto Avalonia enum values by name; a kind name
                // missing from the Avalonia enum fails the probe here instead of on first use.
                Dictionary<RawPointerKind, object> eventTypes = MapKinds<RawPointerKind>(typeof(RawPointerEventType));
                // The weak table keeps one device per root without keeping a closed window's root
                // alive.
                ConditionalWeakTable<IInputRoot, object> devices = [];

                return (root, kind, position, modifiers, timestamp) => {
                    // A window's first pointer event creates its device; all later events for that
                    // root reuse it.
                    object device = devices.GetValue(root, _ => devicePlan.Invoke());
                    return (RawInputEventArgs)eventPlan.Invoke(
                        device, timestamp, root, eventTypes[kind], position, modifiers);
                };
            });

    /// <summary>Builds a raw key event for the canonical kind using the current keyboard device.</summary>
    public static CompatMember<Func<IInputRoot, RawKeyKind, Key, RawInputModifiers, PhysicalKey, string, ulong,
        RawInputEventArgs>> ResolveKeyEventFactory() =>
        CompatMember<Func<IInputRoot, RawKeyKind, Key, RawInputModifiers, PhysicalKey, string, ulong,
            RawInputEventArgs>>.Probe("rawKeyEvent", () => {
                ConstructorPlan eventPlan = ConstructorPlan.Resolve(typeof(RawKeyEventArgs),
                    typeof(IKeyboardDevice), typeof(ulong), typeof(IInputRoot),
                    typeof(RawKeyEventType), typeof(Key), typeof(RawInputModifiers),
                    typeof(PhysicalKey), typeof(string));
                Dictionary<RawKeyKind, object> eventTypes = MapKinds<RawKeyKind>(typeof(RawKeyEventType));
                // Resolving the accessor inside the probe makes the whole key factory fail when
                // the locator API is absent.
                Func<IKeyboardDevice> keyboard = ResolveKeyboardDeviceAccessor();

                // An unknown kind value throws KeyNotFoundException from the map lookup.
                return (root, kind, key, modifiers, physicalKey, keySymbol, timestamp)
                    => (RawInputEventArgs)eventPlan.Invoke(keyboard(), timestamp, root, eventTypes[kind],
                        key, modifiers, physicalKey, keySymbol);
            });

    /// <summary>Builds a raw text-input event using the current keyboard device.</summary>
    public static CompatMember<Func<IInputRoot, string, ulong, RawInputEventArgs>> ResolveTextEventFactory() =>
        CompatMember<Func<IInputRoot, string, ulong, RawInputEventArgs>>.Probe("rawTextEvent", () => {
            ConstructorPlan eventPlan = ConstructorPlan.Resolve(typeof(RawTextInputEventArgs),
                typeof(IKeyboardDevice), typeof(ulong), typeof(IInputRoot), typeof(string));
            Func<IKeyboardDevice> keyboard = ResolveKeyboardDeviceAccessor();

            return (root, text, timestamp)
                => (RawInputEventArgs)eventPlan.Invoke(keyboard(), timestamp, root, text);
        });

    /// <summary>
    /// Delivers a raw event into the window through <c>window.PlatformImpl.Input</c>,
    /// resolved by reflection. A window without an input handler surfaces as an
    /// actionable tool failure.
    /// </summary>
    public static CompatMember<Action<TopLevel, RawInputEventArgs>> ResolveSendRawInput() =>
        CompatMember<Action<TopLevel, RawInputEventArgs>>.Probe("sendRawInput", () => {
            PropertyInfo platformImplProperty = typeof(TopLevel).GetProperty("PlatformImpl")
                ?? throw new MissingMemberException("TopLevel.PlatformImpl not found.");
            // The Input property is looked up on the declared PlatformImpl type, so it must be
            // public on that type.
            PropertyInfo inputProperty = CompatReflection.RequireProperty(platformImplProperty.PropertyType, "Input");

            return (topLevel, rawEvent) => {
                object platformImpl = platformImplProperty.GetValue(topLevel)
                    ?? throw new InvalidOperationException("TopLevel has no PlatformImpl - window closed?");
                // The as-cast also turns a handler of another delegate type into the same "no
                // handler" failure.
                Action<RawInputEventArgs> input = inputProperty.GetValue(platformImpl) as Action<RawInputEventArgs>
                    ?? throw new InvalidOperationException(
                        $"{platformImpl.GetType().Name}.Input has no handler - window not initialized or already closed.");
                input(rawEvent);
            };
        });

    /// <summary>
    /// Returns an accessor that looks up the registered <c>IKeyboardDevice</c> through
    /// <c>AvaloniaLocator.Current</c> on every call instead of caching the device.
    /// </summary>
    private static Func<IKeyboardDevice> ResolveKeyboardDeviceAccessor() {
        PropertyInfo currentProperty = CompatReflection.RequireProperty(typeof(AvaloniaLocator), "Current");
        MethodInfo getService = currentProperty.PropertyType.GetMethod("GetService", [typeof(Type)])
            ?? throw new MissingMemberException(currentProperty.PropertyType.Name + ".GetService not found.");

        return () => {
            object current = currentProperty.GetValue(null)
                ?? throw new InvalidOperationException("AvaloniaLocator.Current is null.");
            // A null or non-keyboard service result is reported as an uninitialized app.
            return getService.Invoke(current, [typeof(IKeyboardDevice)]) as IKeyboardDevice
                ?? throw new InvalidOperationException(
                    "No IKeyboardDevice is registered - is the Avalonia app initialized?");
        };
    }

    private static Dictionary<TKind, object> MapKinds<TKind>(Type avaloniaEnum)
        where TKind : struct, Enum {
        Dictionary<TKind, object> map = [];
        foreach (TKind kind in Enum.GetValues<TKind>()) {
            // Parsing by name ties each canonical kind to the Avalonia member with the same
            // spelling; a differing spelling throws ArgumentException.
            map[kind] = Enum.Parse(avaloniaEnum, kind.ToString());
        }

        return map;
    }
}
