/*
 * Declares four retention bands, Steady through Severe, valued 0 to 3.
 */
using System.Collections.Immutable;

namespace Elvoro.Core.Analytics.Reading;

public enum ReadingRetentionBand
{
    Steady,
    Slight,
    Notable,
    Severe
}
