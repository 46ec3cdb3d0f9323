/*
 * Immutable value-type record pairing a calendar date with a word count.
 */
using System;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

public readonly record struct WordCountTrendPoint(DateOnly Date, int WordCount);
