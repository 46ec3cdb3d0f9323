/*
 * Holds one date's counts for four statuses as an immutable value-type record.
 */
using System;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

public readonly record struct StatusTrendPoint(
    DateOnly Date,
    int Outline,
    int Draft,
    int Revised,
    int Done)
{
    /// <summary>
    /// The sum is recomputed on every read, not stored.
    /// </summary>
    public int Total => Outline + Draft + Revised + Done;
}
