using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;

namespace XamlMcp.Avalonia.Compat;

/// <summary>
/// Shields the per-tool code from member-level drift inside one covered Avalonia line:
/// raw-input event constructors, TopLevel input root, raw-input delivery, and the
/// diagnostics applied-style API. Resolves everything once at construction into
/// <see cref="CompatMember{T}"/> handles so every tool checks a single capability surface.
/// </summary>
public sealed class AvaloniaCompat {
    /// <summary>
    /// Every probe runs here exactly once; each handle and the capability snapshot are fixed for
    /// the lifetime of this instance.
    /// </summary>
    private AvaloniaCompat(Version avaloniaVersion) {
        AvaloniaVersion = avaloniaVersion;
        GetInputRoot = InputCompat.ResolveInputRoot();
        CreatePointerEvent = InputCompat.ResolvePointerEventFactory();
        CreateKeyEvent = InputCompat.ResolveKeyEventFactory();
        CreateTextEvent = InputCompat.ResolveTextEventFactory();
        SendRawInput = InputCompat.ResolveSendRawInput();
        GetAppliedStyleFrames = StyleDiagnosticsCompat.ResolveGetAppliedStyleFrames();

        // Only these five decide the RawInput flag; one unresolved member turns raw input off as a
        // whole.
        ICompatMember[] input = [GetInputRoot, CreatePointerEvent, CreateKeyEvent, CreateTextEvent, SendRawInput];
        // Failures cover input and style members alike, each written as "name: reason".
        IEnumerable<ICompatMember> all = input.Append(GetAppliedStyleFrames);
        Capabilities = new CompatCapabilities(
            AvaloniaVersion.ToString(),
            RawInput: input.All(m => m.IsResolved),
            StyleDiagnostics: GetAppliedStyleFrames.IsResolved,
            Failures: all.Where(m => !m.IsResolved).Select(m => $"{m.Name}: {m.FailureReason}").ToList().AsReadOnly());
    }

    /// <summary>Version of the loaded Avalonia.Base assembly (the compat boundary key).</summary>
    public Version AvaloniaVersion { get; }

    /// <summary>Returns the input root a raw-input event is tagged with for a window.</summary>
    public CompatMember<Func<TopLevel, IInputRoot>> GetInputRoot { get; }

    /// <summary>Builds a raw pointer event of the canonical kind for an input root.</summary>
    public CompatMember<Func<IInputRoot, RawPointerKind, Point, RawInputModifiers, ulong, RawInputEventArgs>>
        CreatePointerEvent { get; }

    /// <summary>Builds a raw key event of the canonical kind for an input root.</summary>
    public CompatMember<Func<IInputRoot, RawKeyKind, Key, RawInputModifiers, PhysicalKey, string, ulong,
        RawInputEventArgs>> CreateKeyEvent { get; }

    /// <summary>Builds a raw text-input event for an input root.</summary>
    public CompatMember<Func<IInputRoot, string, ulong, RawInputEventArgs>> CreateTextEvent { get; }

    /// <summary>Delivers a raw input event into a window's raw-input delivery.</summary>
    public CompatMember<Action<TopLevel, RawInputEventArgs>> SendRawInput { get; }

    /// <summary>Reads the applied-style frames for an object.</summary>
    public CompatMember<Func<AvaloniaObject, IReadOnlyList<StyleFrameInfo>>> GetAppliedStyleFrames { get; }

    /// <summary>
    /// Aggregate capability flags. A group flag is <see langword="true"/> only when all its
    /// members resolved; failures are spelled out individually so callers can report
    /// exactly what is unavailable.
    /// </summary>
    public CompatCapabilities Capabilities { get; }

    /// <summary>
    /// Probes the loaded Avalonia and builds the compat layer. Never throws for an
    /// unsupported member — it becomes an actionable capability failure instead.
    /// </summary>
    public static AvaloniaCompat Create() =>
        new(typeof(AvaloniaObject).Assembly.GetName().Version
            ?? throw new InvalidOperationException("Loaded Avalonia.Base has no assembly version."));
}

/// <summary>
/// One immutable compatibility snapshot resolved for the loaded Avalonia line. Every
/// group flag means "all its members probed successfully"; <see cref="Failures"/> names
/// each unavailable member.
/// </summary>
public sealed record CompatCapabilities(
    string AvaloniaVersion,
    bool RawInput,
    bool StyleDiagnostics,
    IReadOnlyList<string> Failures);
