using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>A tracked identity and its initial value at the branch start.</summary>
/// <typeparam name="TIdentity">The canonical tracked identity.</typeparam>
/// <param name="Identity">The tracked identity.</param>
/// <param name="StartValue">The value before the branch's first filtered event.</param>
public readonly record struct OutcomeSeed<TIdentity>(
    TIdentity Identity,
    int StartValue);

/// <summary>One rendered outcome-matrix row.</summary>
/// <typeparam name="TIdentity">The canonical tracked identity.</typeparam>
/// <param name="Identity">The tracked identity.</param>
/// <param name="Values">Values aligned to the event-column order; cumulative or net.</param>
public sealed record OutcomeMatrixRow<TIdentity>(
    TIdentity Identity,
    ImmutableArray<int> Values);

/// <summary>The value grid shared by every outcome-matrix representation.</summary>
/// <typeparam name="TIdentity">The canonical tracked identity.</typeparam>
/// <param name="Rows">Non-zero rows in the caller-supplied order.</param>
/// <param name="MaximumMagnitude">Largest absolute value in the grid, never below one.</param>
public sealed record OutcomeMatrix<TIdentity>(
    ImmutableArray<OutcomeMatrixRow<TIdentity>> Rows,
    int MaximumMagnitude);

/// <summary>
/// Turns a column-aligned sequence of outcome changes into the row values for each
/// event column. Cumulative mode adds each column's change to the identity's
/// branch-entry value; net mode uses the column's change alone. Rows whose values are
/// all zero are left out; the caller decides what to do with a fully-empty grid.
/// </summary>
public static class OutcomeMatrixCalculator
{
    public static OutcomeMatrix<TIdentity> Calculate<TIdentity>(
        IReadOnlyList<OutcomeSeed<TIdentity>> seeds,
        IReadOnlyList<IReadOnlyDictionary<TIdentity, int>> changesByColumn,
        bool showNetChange)
    {
        ArgumentNullException.ThrowIfNull(seeds);
        ArgumentNullException.ThrowIfNull(changesByColumn);

        var rows = ImmutableArray.CreateBuilder<OutcomeMatrixRow<TIdentity>>(seeds.Count);
        // Starts at one, not zero, so an all-zero or empty grid still gives a non-zero divisor for
        // scaling.
        var maximumMagnitude = 1;

        foreach (var seed in seeds)
        {
            var values = ImmutableArray.CreateBuilder<int>(changesByColumn.Count);
            var anyNonZero = false;
            for (var columnIndex = 0; columnIndex < changesByColumn.Count; columnIndex++)
            {
                // An identity missing from a column's changes counts as a change of zero, not an
                // error.
                var change = changesByColumn[columnIndex].GetValueOrDefault(seed.Identity);
                // Cumulative mode adds each column's change to the start value, not to the
                // previous column, so each column's change is taken as already running from branch
                // entry. Start 3 with change 2 gives 5.
                var value = showNetChange ? change : seed.StartValue + change;
                values.Add(value);
                // A row counts as non-zero if any value is non-zero, so in cumulative mode a
                // non-zero start value alone keeps the row. With no columns every row is dropped.
                anyNonZero |= value != 0;
                // Dropped all-zero rows cannot raise the maximum, so it matches the kept rows.
                maximumMagnitude = Math.Max(maximumMagnitude, Math.Abs(value));
            }

            if (anyNonZero)
            {
                // The builder was sized to the column count and filled exactly, as MoveToImmutable
                // requires.
                rows.Add(new OutcomeMatrixRow<TIdentity>(seed.Identity, values.MoveToImmutable()));
            }
        }

        return new OutcomeMatrix<TIdentity>(rows.ToImmutable(), maximumMagnitude);
    }
}
