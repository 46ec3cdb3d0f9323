using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Shared;

/// <summary>
/// Mirror-channel guard: the ONLY path from a two-way ListBox selection
/// writeback to a domain command dispatch. Comparator-checked against the
/// mirror; resync-path assignments never dispatch.
///
/// An empty ListBox selection reads as its domain's default/root (not null)
/// when a normalizer is supplied. A distinct non-equal value dispatches.
/// </summary>
/// <typeparam name="T">Selection item type; use a stable primitive key if selections may be recreated.</typeparam>
public sealed class GuardedSelection<T>
{
    private readonly Action<T?> _dispatch;
    private readonly Func<T?, T?>? _normalize;
    private readonly IEqualityComparer<T?> _comparer;
    private T? _current;

    /// <param name="initialDomainValue">Domain value to adopt without dispatch.</param>
    /// <param name="dispatch">Sole domain-dispatch path from user selection changes.</param>
    /// <param name="normalize">Optional empty→domain-default normalization (e.g. null→Root).</param>
    public GuardedSelection(
        T? initialDomainValue,
        Action<T?> dispatch,
        Func<T?, T?>? normalize = null,
        IEqualityComparer<T?>? comparer = null)
    {
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        _normalize = normalize;
        _comparer = comparer ?? EqualityComparer<T?>.Default;
        // The initial value is only adopted, never dispatched, so construction triggers no
        // command.
        _current = Normalize(initialDomainValue);
    }

    public T? Current => _current;

    /// <summary>Call from the ListBox SelectedItem setter (user or resync assignment).</summary>
    public void OnValueChanged(T? value)
    {
        var v = Normalize(value);
        // A value equal to the mirror, such as a resync writing back what the domain already
        // holds, returns here without dispatching.
        if (_comparer.Equals(v, _current))
            return;

        // The mirror is updated before dispatch, so a re-entrant setter call carrying the same
        // value during dispatch is dropped.
        _current = v;
        _dispatch(v);
    }

    /// <summary>Call from an observed domain change: adopts the normalized new value
    /// WITHOUT dispatch.</summary>
    public void SyncFromDomain(T? domainValue) => _current = Normalize(domainValue);

    /// <summary>
    /// With no normalizer the value passes through unchanged, so null stays null.
    /// </summary>
    private T? Normalize(T? value) => _normalize != null ? _normalize(value) : value;
}
