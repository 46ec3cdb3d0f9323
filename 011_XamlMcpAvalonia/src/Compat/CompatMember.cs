namespace XamlMcp.Avalonia.Compat;

/// <summary>
/// The result of probing the loaded Avalonia build: either a verified member handle or a
/// recorded, readable reason why the member is unavailable. A member is resolved by
/// building its handle once and keeping it.
/// </summary>
public sealed class CompatMember<T> : ICompatMember where T : class {
    private readonly T? _value;

    private CompatMember(string name, T? value, string? failureReason) {
        Name = name;
        _value = value;
        FailureReason = failureReason;
    }

    /// <summary>Stable name used in diagnostics.</summary>
    public string Name { get; }

    /// <summary>True when the probe confirmed the member works on this Avalonia build.</summary>
    public bool IsResolved => _value is not null;

    /// <summary>Why the probe failed; <see langword="null"/> for resolved members.</summary>
    public string? FailureReason { get; }

    /// <summary>
    /// Returns the verified handle, or fails with the recorded reason so the caller can
    /// report an actionable "tool unavailable on this Avalonia version" error.
    /// </summary>
    public T Require() {
        // Reading the field once keeps the null check and the returned value consistent.
        T? current = _value;
        if (current is null) {
            throw new InvalidOperationException(
                $"Compat member '{Name}' is unavailable on this Avalonia version: {FailureReason}");
        }

        return current;
    }

    /// <summary>A member confirmed usable on this build, with its verified handle.</summary>
    public static CompatMember<T> Resolved(string name, T value) {
        // A resolved member must carry a handle, because IsResolved is derived solely from the
        // handle being non-null.
        ArgumentNullException.ThrowIfNull(value);
        return new CompatMember<T>(name, value, failureReason: null);
    }

    /// <summary>A member whose probe failed.</summary>
    public static CompatMember<T> Failed(string name, string reason) =>
        new(name, default, reason);

    /// <summary>
    /// Runs <paramref name="factory"/> as the probe: it builds the concrete handle, so any
    /// breakage surfaces here. A thrown exception (including a null handle) becomes a
    /// failed member, never a process fault.
    /// </summary>
    public static CompatMember<T> Probe(string name, Func<T> factory) {
        try {
            // A null handle from the factory throws inside Resolved and is caught below, so it is
            // recorded as a failure like any other probe error.
            return Resolved(name, factory());
        } catch (Exception ex) {
            // The reason keeps the exception type and message, e.g. "MissingMemberException:
            // TopLevel.PlatformImpl not found."
            return Failed(name, $"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
